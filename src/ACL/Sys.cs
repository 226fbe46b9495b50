/*
 * Reads name=value command-line arguments into a lookup and loads JSON settings, creating a
 * default file first when none exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ACL.Sys
{
	public class AppArguments
	{
		private readonly Dictionary<string, string> Values = new( );

		public AppArguments( string[] args )
		{
			foreach ( var arg in args )
			{
				// Splits at the first '=' only, so "a=b=c" maps "a" to "b=c"; an argument without
				// '=' gets an empty value, and a repeated name keeps its last value.
				var parts = arg.Split( '=', 2 );
				Values[parts[0]] = parts.Length > 1 ? parts[1] : "";
			}
		}

		public string this[string name] => Values.GetValueOrDefault( name );
	}

	public static class EtcHandler<T> where T : new( )
	{
		public static T LoadOrCreate( string environmentVariable, string path )
		{
			// A set environment variable replaces the given path.
			path = Environment.GetEnvironmentVariable( environmentVariable ) ?? path;
			if ( File.Exists( path ) )
				return JsonConvert.DeserializeObject<T>( File.ReadAllText( path ) );

			var value = new T( );
			Directory.CreateDirectory( Path.GetDirectoryName( Path.GetFullPath( path ) ) );
			File.WriteAllText( path, JsonConvert.SerializeObject( value, Formatting.Indented ) );
			return value;
		}
	}
}
