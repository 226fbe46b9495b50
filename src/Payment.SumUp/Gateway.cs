/*
 * Runs a SumUp card payment in two visits to this gateway's callback. StartPayment creates a
 * checkout through the API, then forwards the client to the callback URL with the checkout id, an
 * encoded return URL, a locale and the payment method. HandleCallback answers that visit with a
 * page that mounts SumUp's card widget. Other requests fetch the checkout, map it to a
 * TransactionInfo, pass it to OnTransaction and forward to the return URL. All API calls share one
 * HttpClient and read their credentials from Config.Default.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using ACL.Net;
using Newtonsoft.Json;

using static System.Net.WebUtility;

namespace GarreMex.Payment.SumUp
{
	public class Gateway: IGateway
	{
		public override string ToString( ) => this.Name;

		#region IGateway

		public bool Active => Config.Default.Active;
		public PaymentMethod[] PaymentMethods => Config.Default.PaymentMethods;
		public string Name => "SumUp";
		public string ProviderCode => "SumUp";
		/// <summary>
		/// Receives one TransactionInfo for each checkout that HandleCallback manages to retrieve;
		/// only this class reads it.
		/// </summary>
		public Action<TransactionInfo> OnTransaction { private get; set; }

		public TransactionResult StartPayment( StartPaymentRequest request )
		{
			// The result is discarded: the switch only rejects any method other than CreditCard,
			// before a checkout is created.
			_ = request.Info.PaymentMethod switch
			{
				PaymentMethod.CreditCard => "creditcard",
				_ => throw new NotImplementedException(),
			};

			request.Forward( GetPaymentFormUrl( request ) );
			// The checkout was already created inside GetPaymentFormUrl, and its outcome arrives
			// later through HandleCallback, so no result is known yet.
			return new TransactionDelegated( null );
		}

		/// <summary>
		/// Maps to a widget locale; languages not listed fall back to en-GB.
		/// </summary>
		private static string GetLanguageString( Languages language ) =>
			language switch
			{
				Languages.de => "de-DE",
				Languages.en => "en-GB",
				Languages.nl => "nl-NL",
				Languages.fr => "fr-FR",
				Languages.es => "es-ES",
				Languages.it => "it-IT",
				Languages.pt => "pt-PT",
				Languages.cs => "cs-CZ",
				Languages.sk => "sk-SK",
				_ => "en-GB",
			};

		public String Currency = "EUR";
		private static readonly HttpClient TheClient = new( );

		/// <summary>
		/// GetPaymentFormUrl writes these names and HandleCallback reads them, so renaming one side
		/// breaks the handoff.
		/// </summary>
		const String CheckoutIDParam = "checkoutid";
		const String ReturnUrlParam = "returnurl";
		const String LanguageParam = "lang";

		private static string GetPaymentFormUrl( StartPaymentRequest request )
		{
			var checkoutID = GetCheckoutID( request );

			// Encoded so that the return URL's own ? and & do not split the outer query.
			var returnUrl = UrlEncode( Tools.GetCallbackUrlWithBase64ReturnUrlParameter( request ) );

			var language = GetLanguageString( request.Info.Language );

			// For example: callback?checkoutid=abc&returnurl=…&lang=de-DE&pm=CreditCard, where pm
			// is the enum's name.
			return request.CallbackUrl + '?' + CheckoutIDParam + '=' + checkoutID
				+ '&' + ReturnUrlParam + '=' + returnUrl
				+ '&' + LanguageParam + '=' + language
				+ '&' + "pm" + '=' + request.Info.PaymentMethod
				;
		}

		private static string GetCheckoutID( StartPaymentRequest request )
		{
			// Blocks on the async call; it throws if SumUp does not answer Created.
			return CreateCheckout( request.IdPayment, request.Info.Amount ).GetAwaiter().GetResult();
		}

		private static string GetPaymentForm( string checkoutID, string returnUrl, string lang )
		{
			// Keeps only the query of returnUrl, so the widget navigates back to the current
			// callback path. For example, a return URL ending in ?url=X yields
			// ?url=X&checkoutid=abc. returnUrl must be absolute, or the Uri constructor throws.
			var submitUrl = new Uri( returnUrl ).Query + $"&{CheckoutIDParam}=" + checkoutID;

			System.Diagnostics.Trace.WriteLine( $"sumup getpaymentform {checkoutID} {submitUrl} {lang}" );

			// In the $$ raw string, {{ }} interpolates and single braces stay literal JavaScript.
			// Values are JS-encoded because they sit inside quoted literals. Success, error and
			// fail all redirect; the real outcome is read on the server.
			var form = $$"""
				<div id="sumup-card"></div>
				<script
				  type="text/javascript"
				  src="https://gateway.sumup.com/gateway/ecom/card/v2/sdk.js"
				></script>
				<script type="text/javascript">
				  SumUpCard.mount({
				    id: 'sumup-card',
				    locale: '{{HttpUtility.JavaScriptStringEncode(String.IsNullOrEmpty(lang) ? GetLanguageString( Languages.en ) : lang)}}',
				    checkoutId: '{{HttpUtility.JavaScriptStringEncode( checkoutID )}}',
				    onResponse: function (type, body) {
				      console.log('Type', type);
				      console.log('Body', body);
				      if ( type === 'success' || type ==='error' || type ==='fail' ) {
				        var checkoutUrl = '{{HttpUtility.JavaScriptStringEncode( submitUrl )}}';
				        console.log( 'goto ' + checkoutUrl );
				        window.location.href = checkoutUrl;
				      }
				    },
				  });
				</script>
				""";

			return Tools.GetFormPage( form );
		}

		public HttpResponse HandleCallback( HttpRequest request )
		{
			var checkoutIDStr = request[CheckoutIDParam];
			// A checkout id without a url parameter marks the first visit, which only needs the
			// widget page.
			if ( request["url"] == null && checkoutIDStr != null )
			{
				var paymentForm = GetPaymentForm( checkoutIDStr, request[ReturnUrlParam], request[LanguageParam] );
				return new HttpResponse( paymentForm );
			}

			// The status is fetched from the API rather than taken from the request.
			var checkout = RetrieveCheckout( checkoutIDStr ).GetAwaiter().GetResult();
			if ( checkout != null )
			{
				var orderReference = checkout.checkout_reference;
				// Only the first transaction is reported.
				var transaction = checkout.Transactions?.FirstOrDefault( );

				var info = new TransactionInfo
				{
					ID = orderReference,
					TransactionID = transaction?.transaction_code,
					ProviderCode = this.ProviderCode,
					State = checkout.status switch
					{
						"PAID" => TransactionState.Paid,
						"PENDING" => TransactionState.Pending,
						"FAILED" => TransactionState.Failed,
						_ => TransactionState.Unknown,
					},
				};

				// Amount, currency and timestamp are set only when Paid; the timestamp is the time
				// of receipt here, not SumUp's time.
				if ( info.State == TransactionState.Paid )
				{
					info.Amount = checkout.amount;
					info.Currency = checkout.currency;
					info.Timestamp = DateTimeOffset.UtcNow;
				}

				OnTransaction( info );
			}

			// Without a return URL parameter, it replies with a plain "ok".
			var back = Tools.ForwardToBase64ReturnUrlParameter( request );
			return back ?? new HttpResponse( "ok" );
		}

		#endregion

		#region Calls to SumUp

		public static async Task<String> CreateCheckout( String idPayment, decimal amount )
		{
			// Fields left unset, plus purpose "CHECKOUT", are serialized too, as Json.NET includes
			// nulls by default.
			var checkout = new Checkout
			{
				checkout_reference = idPayment,
				amount = amount,
				currency = "EUR",
				merchant_code = Config.Default.MerchantCode,
			};

			var request = GetAuthorizedRequest( "checkouts", HttpMethod.Post );
			var json = JsonConvert.SerializeObject( checkout );
			System.Diagnostics.Trace.WriteLine( json );
			request.Content = new StringContent( json, Encoding.UTF8, "application/json" );

			var response = await TheClient.SendAsync( request );
			if ( response.StatusCode == HttpStatusCode.Created )
			{
				var result = await response.Content.ReadAsStringAsync( );
				System.Diagnostics.Trace.WriteLine( result );
				return JsonConvert.DeserializeObject<Checkout>( result ).id;
			}

			var error = $"sumup create checkout failed: {response.StatusCode} {response.ReasonPhrase}";
			System.Diagnostics.Trace.WriteLine( error );
			throw new Exception( error );
		}

		private static async Task<Checkout> RetrieveCheckout( String id )
		{
			var request = GetAuthorizedRequest( "checkouts/" + id, HttpMethod.Get );
			var response = await TheClient.SendAsync( request );
			System.Diagnostics.Trace.WriteLine( $"sumup checkout result {id} {response.StatusCode}" );
			var result = await response.Content.ReadAsStringAsync( );
			System.Diagnostics.Trace.WriteLine( result );

			// Any other status yields null, so HandleCallback skips OnTransaction and only
			// forwards.
			if ( response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Accepted )
				return JsonConvert.DeserializeObject<Checkout>( result );

			System.Diagnostics.Trace.WriteLine( $"sumup error pulling checkout {id}: {response.StatusCode} {response.ReasonPhrase}" );
			return null;
		}

		/// <summary>
		/// path is appended directly, so a configured ApiUrl needs a trailing slash; a null ApiUrl
		/// falls back to the public v0.1 API.
		/// </summary>
		private static HttpRequestMessage GetAuthorizedRequest( string path, HttpMethod method ) =>
			new( method, ( Config.Default.ApiUrl ?? "https://api.sumup.com/v0.1/" ) + path )
				{ Headers = { Authorization = new AuthenticationHeaderValue( "Bearer", Config.Default.ApiKey ) } };

		#endregion
	}
}
