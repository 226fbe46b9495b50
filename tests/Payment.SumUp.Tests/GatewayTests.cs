using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using Stubs.SumUp;
using Xunit;

namespace GarreMex.Payment.SumUp.Tests
{
	public class GatewayTests
	{
		const string ApiKey = "test-key";
		const string ApiUrl = "http://127.0.0.1:5190/v0.1/";
		static readonly SumUpApi Api = new( ApiUrl, ApiKey );
		static readonly HttpClient Browser = new( new HttpClientHandler { AllowAutoRedirect = false } );
		static int Port = 5200;

		readonly List<TransactionInfo> Transactions = new( );

		static void Run( ThreadStart start ) => new Thread( start ) { IsBackground = true }.Start( );

		static HttpResponseMessage Get( string url )
		{
			// Retries while the listener thread is still starting: 50 caught failures 100 ms
			// apart, then the 51st propagates.
			for ( var i = 0; ; i++ )
			{
				try
				{
					return Browser.GetAsync( url ).Result;
				}
				catch ( AggregateException ) when ( i < 50 )
				{
					Thread.Sleep( 100 );
				}
			}
		}

		static string Read( HttpResponseMessage response ) => response.Content.ReadAsStringAsync( ).Result;

		/// <summary>
		/// Interlocked gives every listener a distinct port even when tests run in parallel, the
		/// first being 5201.
		/// </summary>
		static string NewListen( ) => $"http://127.0.0.1:{Interlocked.Increment( ref Port )}/";

		string Listen( string apiKey = ApiKey )
		{
			var listen = NewListen( );
			Config.Default = new Config { ApiKey = apiKey, MerchantCode = "MTEST", ApiUrl = ApiUrl, Active = true };
			Run( ( ) => PaymentEngine.TestListen( listen, new Gateway( ), Transactions.Add ) );
			return listen;
		}

		static (string Form, string CheckoutID) Start( string listen, string query )
		{
			var form = Get( listen + query ).Headers.Location.ToString( );
			return (form, HttpUtility.ParseQueryString( new Uri( form ).Query )["checkoutid"]);
		}

		// Pays with the card (none: not paid), then goes where the widget sends the browser.
		static HttpResponseMessage Finish( string form, string checkoutID, string card )
		{
			if ( card != null )
				Browser.Send( new HttpRequestMessage( HttpMethod.Put, ApiUrl + "checkouts/" + checkoutID )
				{
					Headers = { Authorization = new( "Bearer", ApiKey ) },
					Content = new StringContent( $$"""{ "payment_type": "card", "card": { "number": "{{card}}" } }""" ),
				} );
			return Get( form.Split( '?' )[0] + Regex.Unescape( Regex.Match( Read( Get( form ) ), "checkoutUrl = '(.+)'" ).Groups[1].Value ) );
		}

		[Fact]
		public void ArgumentsOrEtcFileMakeTheConfig( )
		{
			var listen = NewListen( );
			Run( ( ) => typeof( Gateway ).Assembly.EntryPoint.Invoke( null, [ new[] { "listen=" + listen, "ApiKey=k", "MerchantCode=M", "ApiUrl=" + ApiUrl } ] ) );
			Assert.Equal( HttpStatusCode.OK, Get( listen ).StatusCode );
			Assert.Equal( ("k", "M", ApiUrl, true), (Config.Default.ApiKey, Config.Default.MerchantCode, Config.Default.ApiUrl, Config.Default.Active) );

			var path = Path.Combine( Path.GetTempPath( ), Guid.NewGuid( ).ToString( ) );
			Environment.SetEnvironmentVariable( "PAYMENT_SUMUP_CONFIG", path );
			// Clearing Default makes the next read load from PAYMENT_SUMUP_CONFIG's path. The
			// missing file is created with defaults, giving a null key and Active false.
			Config.Default = null;
			Assert.Equal( ((string)null, false), (Config.Default.ApiKey, Config.Default.Active) );
			Assert.True( File.Exists( path ) );
			File.WriteAllText( path, """{ "ApiKey": "k2", "Active": true }""" );
			Config.Default = null;
			Assert.Equal( ("k2", true), (Config.Default.ApiKey, Config.Default.Active) );
		}

		[Fact]
		public void StartCreatesCheckoutAndForwardsToForm( )
		{
			var (form, id) = Start( Listen( ), "?amount=25.50&lang=de" );
			Assert.Matches( $"callback\\?checkoutid={id}&returnurl=.+&lang=de-DE&pm=CreditCard$", form );
			var checkout = Api.Checkouts[id];
			Assert.Equal( (25.50m, "EUR", "MTEST"), ((decimal)checkout["amount"], (string)checkout["currency"], (string)checkout["merchant_code"]) );
			Assert.NotEmpty( (string)checkout["checkout_reference"] );
		}

		[Fact]
		public void FormMountsWidgetForCheckout( )
		{
			var listen = Listen( );
			var (form, id) = Start( listen, "?amount=10&lang=fr" );
			var page = Read( Get( form ) );
			Assert.Contains( $"checkoutId: '{id}'", page );
			Assert.Contains( "locale: 'fr-FR'", page );
			Assert.Matches( $"checkoutUrl = '\\?url=[^\\\\']+\\\\u0026checkoutid={id}'", page );

			page = Read( Get( listen + "callback?checkoutid=%27&lang=%27&returnurl=https://evil.example/%3Furl=x" ) );
			Assert.DoesNotContain( "''", page );
			Assert.Contains( "checkoutUrl = '?url=x\\u0026checkoutid=\\u0027'", page );
		}

		[Fact]
		public void PaidCheckoutIsReportedAndBrowserReturns( )
		{
			var listen = Listen( );
			var (form, id) = Start( listen, "?amount=25.50&lang=de" );
			var back = Finish( form, id, "4111111111111111" );
			// The callback forwards the browser to the ReturnUrl that the test loop set, listen +
			// "return".
			Assert.Equal( listen + "return", back.Headers.Location.ToString( ) );
			var info = Assert.Single( Transactions );
			var checkout = Api.Checkouts[id];
			Assert.Equal( ((string)checkout["checkout_reference"], TransactionState.Paid, 25.50m, "EUR", (string)checkout["transactions"][0]["transaction_code"]),
				(info.ID, info.State, info.Amount, info.Currency, info.TransactionID) );
		}

		[Theory]
		[InlineData( null, TransactionState.Pending )]
		[InlineData( SumUpApi.DeclinedCard, TransactionState.Failed )]
		public void UnpaidCheckoutIsReportedWithoutAmount( string card, TransactionState state )
		{
			// A null card skips payment and leaves the checkout PENDING, while the declined number
			// makes it FAILED. Either way, the report carries no amount or currency.
			var (form, id) = Start( Listen( ), "?amount=5" );
			Finish( form, id, card );
			var info = Assert.Single( Transactions );
			Assert.Equal( (state, 0m, (string)null), (info.State, info.Amount, info.Currency) );
		}

		[Fact]
		public void WrongApiKeyAnswersSumUpsRefusal( )
		{
			var response = Get( Listen( "wrong" ) + "?amount=5" );
			Assert.Equal( HttpStatusCode.InternalServerError, response.StatusCode );
			Assert.Contains( "Unauthorized", Read( response ) );
		}

		[Fact]
		public void RequestsWithoutAmountOrReturnUrlStartAndReportNothing( )
		{
			var listen = Listen( );
			var checkouts = Api.Checkouts.Count;
			Assert.Equal( HttpStatusCode.OK, Get( listen + "?lang=de" ).StatusCode );
			Assert.Equal( "ok", Read( Get( listen + "callback" ) ) );
			Assert.Equal( checkouts, Api.Checkouts.Count );
			Assert.Empty( Transactions );
		}
	}
}
