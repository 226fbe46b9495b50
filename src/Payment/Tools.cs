/*
 * Helpers that gateways share: an etc path beside the binary, a return URL carried through the
 * callback as a Base64 query parameter, and an HTML page around a form.
 */
using System;
using System.IO;
using System.Text;
using ACL.Net;

using static System.Net.WebUtility;

namespace GarreMex.Payment
{
	public static class Tools
	{
		public static string GetFullEtcPath( string name ) => Path.Combine( AppContext.BaseDirectory, "etc", name );

		public static string GetCallbackUrlWithBase64ReturnUrlParameter( StartPaymentRequest request ) =>
			request.CallbackUrl + "?url=" + UrlEncode( Convert.ToBase64String( Encoding.UTF8.GetBytes( request.ReturnUrl ) ) );

		/// <summary>
		/// Gives null when url is absent; malformed Base64 throws.
		/// </summary>
		public static HttpResponse ForwardToBase64ReturnUrlParameter( HttpRequest request ) =>
			request["url"] is { } url ? HttpResponse.Redirect( Encoding.UTF8.GetString( Convert.FromBase64String( url ) ) ) : null;

		public static string GetFormPage( string form ) =>
			$"<!DOCTYPE html>\n<html>\n<head><meta charset=\"utf-8\"></head>\n<body>\n{form}\n</body>\n</html>\n";
	}
}
