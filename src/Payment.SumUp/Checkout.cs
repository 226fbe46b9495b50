using System;

namespace GarreMex.Payment.SumUp
{
	// https://api.sumup.com/v0.1/checkouts

	// POST https://api.sumup.com/v0.1/checkouts
	// {
	//	"checkout_reference": "004",
	//	"amount": 25,
	//	"currency": "EUR",
	//	"merchant_code": "MCDZ9JS8",
	//	"description": "Coffee",
	//	"return_url": "https://coffe-shop.com/webhook/sumup",
	//	"redirect_url": "https://coffe-shop.com/orders/123"
	// }

	// {
	//	"id": "6ca99a77-9472-4419-8805-89f278ed05cc",
	//	"amount": 25,
	//	"currency": "EUR",
	//	"checkout_reference": "004",
	//	"date": "2020-04-02T17:58:02.148+00:00",
	//	"description": "Coffee",
	//	"merchant_code": "MCDZ9JS8",
	//	"merchant_country": "DE",
	//	"return_url": "https://coffeeshop.com/webhook/sum-up",
	//	"status": "PENDING",
	//	"valid_until": "2020-01-01T11:00:00.000+00:00",
	//	"redirect_url": "https://coffeeshop.com/orders/123",
	//	"transactions": [
	//		{
	//			"id": "86158413-3ad9-4427-8b45-5412f9d7a6b9",
	//			"transaction_code": "ML6QPA8H9S",
	//			"merchant_code": "MCDZ9JS8",
	//			"amount": 25,
	//			"vat_amount": 0,
	//			"tip_amount": 0,
	//			"currency": "EUR",
	//			"timestamp": "2024-04-02T17:58:19.781+00:00",
	//			"status": "SUCCESSFUL",
	//			"payment_type": "BOLETO",
	//			"entry_mode": "BOLETO",
	//			"installments_count": 0
	//		}
	//	]
	// }

	public class Checkout
	{
		/// <summary>
		/// Field names match the SumUp JSON keys because Newtonsoft serializes them unchanged.
		/// Transactions still binds to "transactions" since deserialization matches names
		/// case-insensitively.
		/// </summary>
		public String id;
		public String status;
		public String message;
		public String error_code;
		public String checkout_reference;
		public decimal amount;
		public String currency;
		public String merchant_code;
		public String description;
		public String redirect_url;
		public String return_url;
		public Transaction[] Transactions;
		/// <summary>
		/// Sent with every create request unless changed. Unset fields are sent as null.
		/// </summary>
		public String purpose = "CHECKOUT";
	}
}
