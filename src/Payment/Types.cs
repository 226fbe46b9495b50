/*
 * Contracts between the payment engine and its gateways. A gateway starts a payment from a
 * request, to which it may give a forward URL for the browser. It later turns callbacks into
 * transaction reports through its OnTransaction setter.
 */
using System;
using ACL.Net;

namespace GarreMex.Payment
{
	public enum PaymentMethod { CreditCard }

	public enum Languages { de, en, nl, fr, es, it, pt, cs, sk }

	public enum TransactionState { Unknown, Pending, Paid, Failed }

	public interface IGateway
	{
		bool Active { get; }
		PaymentMethod[] PaymentMethods { get; }
		string Name { get; }
		string ProviderCode { get; }
		Action<TransactionInfo> OnTransaction { set; }

		TransactionResult StartPayment( StartPaymentRequest request );
		HttpResponse HandleCallback( HttpRequest request );
	}

	public class PaymentInfo
	{
		public decimal Amount;
		public PaymentMethod PaymentMethod;
		public Languages Language;
	}

	public class StartPaymentRequest
	{
		public string IdPayment;
		public PaymentInfo Info = new( );
		public string CallbackUrl;
		public string ReturnUrl;
		public string ForwardUrl;

		/// <summary>
		/// Only stores the URL. A gateway that never calls this leaves ForwardUrl null, and the
		/// test loop then sends no redirect.
		/// </summary>
		public void Forward( string url ) => ForwardUrl = url;
	}

	public class TransactionInfo
	{
		public string ID;
		public string TransactionID;
		public string ProviderCode;
		public TransactionState State;
		public decimal Amount;
		public string Currency;
		public DateTimeOffset Timestamp;
	}

	public class TransactionResult
	{
	}

	public class TransactionDelegated( string transactionID ) : TransactionResult
	{
		public string TransactionID = transactionID;
	}
}
