/*
 * Holds the transaction fields read from a checkout's transactions.
 */
namespace GarreMex.Payment.SumUp
{
	public class Transaction
	{
		public decimal amount;
		public string currency;
		public string status;
		public string transaction_code;
	}
}
