/*
 * Wraps an incoming query string and an outgoing page or redirect, so gateways handle HTTP without
 * touching the listener.
 */
using System.Collections.Specialized;

namespace ACL.Net
{
	public class HttpRequest( NameValueCollection query )
	{
		public string this[string name] => query[name];
	}

	public class HttpResponse( string content )
	{
		public string Content = content;
		public string RedirectUrl;

		public static HttpResponse Redirect( string url ) => new( null ) { RedirectUrl = url };
	}
}
