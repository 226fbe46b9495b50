// Stand-in for SumUp's checkout API (api.sumup.com/v0.1), which can't be reached from here.
// Its PUT checkouts/{id} does the payment step of SumUp's card widget.
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.SumUp
{
	public class SumUpApi
	{
		public const string DeclinedCard = "4000000000000002";

		public readonly Dictionary<string, JObject> Checkouts = new( );
		private readonly HttpListener Listener = new( );
		private readonly string Path;
		private readonly string ApiKey;

		public SumUpApi( string prefix, string apiKey )
		{
			Path = new Uri( prefix ).AbsolutePath;
			ApiKey = apiKey;
			Listener.Prefixes.Add( prefix );
			Listener.Start( );
			new Thread( Serve ) { IsBackground = true }.Start( );
		}

		static void Main( string[] args )
		{
			var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5100/v0.1/";
			new SumUpApi( prefix, args.Length > 1 ? args[1] : "test-key" );
			Console.WriteLine( $"SumUp stand-in listening on {prefix}" );
			Thread.Sleep( Timeout.Infinite );
		}

		private void Serve( )
		{
			while ( true )
			{
				var context = Listener.GetContext( );
				var (status, answer) = Answer( context.Request );
				context.Response.StatusCode = status;
				context.Response.ContentType = "application/json";
				context.Response.OutputStream.Write( Encoding.UTF8.GetBytes( answer.ToString( ) ) );
				context.Response.Close( );
			}
		}

		private static (int, JObject) Error( int status, string code, string message ) =>
			(status, new JObject { ["error_code"] = code, ["message"] = message });

		private (int, JObject) Answer( HttpListenerRequest request )
		{
			if ( request.Headers["Authorization"] != "Bearer " + ApiKey )
				return Error( 401, "NOT_AUTHORIZED", "Invalid API key" );

			var body = request.HasEntityBody ? JObject.Load( new JsonTextReader( new StreamReader( request.InputStream ) ) { FloatParseHandling = FloatParseHandling.Decimal } ) : new JObject( );
			var parts = request.Url.AbsolutePath[Path.Length..].Split( '/' );
			if ( parts[0] != "checkouts" )
				return Error( 404, "NOT_FOUND", "Unknown resource" );

			if ( parts.Length == 1 && request.HttpMethod == "POST" )
			{
				string[] fields = [ "checkout_reference", "amount", "currency", "merchant_code" ];
				if ( fields.FirstOrDefault( field => String.IsNullOrEmpty( (string)body[field] ) ) is { } missing )
					return Error( 400, "MISSING", $"Validation error: {missing} is required" );

				var created = new JObject { ["id"] = Guid.NewGuid( ).ToString( ), ["status"] = "PENDING", ["transactions"] = new JArray( ) };
				foreach ( var field in fields )
					created[field] = body[field];
				Checkouts[(string)created["id"]] = created;
				return (201, created);
			}

			if ( parts.Length != 2 || !Checkouts.TryGetValue( parts[1], out var checkout ) )
				return Error( 404, "NOT_FOUND", "Resource not found" );

			if ( request.HttpMethod == "PUT" )
			{
				// Any number except DeclinedCard pays, and no other card field is read. The real
				// API validates the card details it is sent.
				var paid = (string)body["card"]?["number"] != DeclinedCard;
				checkout["status"] = paid ? "PAID" : "FAILED";
				((JArray)checkout["transactions"]).Add( new JObject
				{
					["id"] = Guid.NewGuid( ).ToString( ),
					["transaction_code"] = Guid.NewGuid( ).ToString( "N" )[..10].ToUpperInvariant( ),
					["amount"] = checkout["amount"],
					["currency"] = checkout["currency"],
					["status"] = paid ? "SUCCESSFUL" : "FAILED",
					["timestamp"] = DateTimeOffset.UtcNow,
				} );
			}
			return (200, checkout);
		}
	}
}
