/*
 * Runs a blocking HTTP test loop for one gateway, handling one request at a time. A path ending in
 * /callback goes to the gateway's callback handler. A request with an amount starts a payment and
 * redirects the browser to the forward URL the gateway set. Any other request gets a plain text
 * page. Exceptions become a 500 page carrying the message. Transactions the gateway reports go to
 * the given handler, or to the trace when none is given.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using ACL.Net;

namespace GarreMex.Payment
{
	public static class PaymentEngine
	{
		public static void TestListen( string listen, IGateway gateway, Action<TransactionInfo> onTransaction )
		{
			gateway.OnTransaction = onTransaction ?? ( info => Trace.WriteLine(
				$"transaction {info.ProviderCode} {info.ID} {info.TransactionID} {info.State} {info.Amount} {info.Currency} {info.Timestamp:O}" ) );

			var listener = new HttpListener( );
			listener.Prefixes.Add( listen );
			listener.Start( );
			Trace.WriteLine( $"{gateway} listening on {listen}" );

			while ( true )
			{
				var context = listener.GetContext( );
				var query = context.Request.QueryString;
				HttpResponse response;
				try
				{
					if ( context.Request.Url.AbsolutePath.EndsWith( "/callback" ) )
						response = gateway.HandleCallback( new HttpRequest( query ) );
					else if ( query["amount"] is { } amount )
					{
						// The amount is parsed with the invariant culture, so "25.50" means 25.5
						// on any locale. A missing lang gives English, and a bad value throws into
						// the 500 path.
						var request = new StartPaymentRequest
						{
							IdPayment = Guid.NewGuid( ).ToString( "N" ),
							Info =
							{
								Amount = decimal.Parse( amount, CultureInfo.InvariantCulture ),
								PaymentMethod = gateway.PaymentMethods[0],
								Language = Enum.Parse<Languages>( query["lang"] ?? nameof( Languages.en ) ),
							},
							CallbackUrl = listen + "callback",
							ReturnUrl = listen + "return",
						};
						gateway.StartPayment( request );
						response = HttpResponse.Redirect( request.ForwardUrl );
					}
					else
						response = new HttpResponse( $"{gateway} test: {context.Request.Url}" );
				}
				catch ( Exception e )
				{
					Trace.WriteLine( e );
					context.Response.StatusCode = 500;
					response = new HttpResponse( e.Message );
				}

				if ( response.RedirectUrl != null )
					context.Response.Redirect( response.RedirectUrl );
				context.Response.ContentType = "text/html; charset=utf-8";
				var body = Encoding.UTF8.GetBytes( response.Content ?? "" );
				context.Response.OutputStream.Write( body );
				context.Response.Close( );
			}
		}
	}
}
