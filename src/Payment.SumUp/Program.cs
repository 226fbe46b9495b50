/*
 * Runs the gateway standalone: traces go to the console, and given both ApiKey and MerchantCode
 * arguments, an active config replaces the stored one before listening.
 */
using System;
using ACL.Sys;

namespace GarreMex.Payment.SumUp
{
	internal class Program
	{
		static void Main( String[] args )
		{
			System.Diagnostics.Trace.Listeners.Add( new System.Diagnostics.ConsoleTraceListener( ) );

			var parameters = new AppArguments( args );

			if ( parameters[nameof( Config.ApiKey )] is { } apiKey
				&& parameters[nameof( Config.MerchantCode )] is { } merchantCode
				)
			{
				Config.Default = new Config { ApiKey = apiKey, MerchantCode = merchantCode, ApiUrl = parameters[nameof( Config.ApiUrl )], Active = true };
			}

			PaymentEngine.TestListen( parameters["listen"], new Gateway( ), null );
		}
	}
}
