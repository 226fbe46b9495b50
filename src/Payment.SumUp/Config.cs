/*
 * Holds SumUp API settings; Default loads them from the SumUp etc path on first read and caches
 * them, unless a caller assigns its own instance first.
 */
using ACL.Sys;

namespace GarreMex.Payment.SumUp
{
	internal class Config
	{
		public string ApiKey;
		public string MerchantCode;
		public string ApiUrl;
		public bool Active;

		private static Config _Default;

		public PaymentMethod[] PaymentMethods => [ PaymentMethod.CreditCard ];

		internal static Config Default
		{
			get => _Default ?? (_Default = EtcHandler<Config>.LoadOrCreate("PAYMENT_SUMUP_CONFIG", Tools.GetFullEtcPath("SumUp")));
			set => _Default = value;
		}
	}
}
