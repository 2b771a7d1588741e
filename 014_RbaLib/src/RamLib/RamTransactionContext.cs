using System.Collections.Generic;
using MsrLib;
using RbaLib.Ram;

namespace RamLib
{
	/// <summary>
	/// The state of one payment or card read on the terminal: the options it runs with, the
	/// payment state given back to the kernel, and the card data gathered for its events.
	/// </summary>
	internal class RamTransactionContext
	{
		/// <summary>
		/// The card data of the running transaction, with the BIN options the terminal looked up.
		/// </summary>
		internal class RamCardData : MsrOperationEventFields
		{
			public BinIndexOptions BinOptions;
		}

		public PaymentOptions PaymentOptions;

		/// <summary>
		/// The options as first passed; PaymentOptions is replaced on restarts.
		/// </summary>
		public PaymentOptions OriginalPaymentOptions;

		public PaymentState PaymentState;

		public RamCardData CardData = new RamCardData();

		/// <summary>
		/// The tags the EMV transaction was started with.
		/// </summary>
		public ChipData EmvStartChipData;

		public bool CardInserted;

		public bool CardReadFailed;

		public bool FallbackTriggered;

		public string Mac;

		public string MacKey;

		public bool ChipMode
		{
			get { return CardData.ChipMode; }
			set { CardData.ChipMode = value; }
		}

		public FallbackMode FallbackReason
		{
			get { return CardData.FallbackReason; }
			set { CardData.FallbackReason = value; }
		}

		/// <summary>
		/// The account the cardholder chose; it goes into the payment state and the card data.
		/// </summary>
		public AccountType AccountType
		{
			get { return CardData.AccountType; }
			set
			{
				CardData.AccountType = value;
				if (PaymentState != null)
					PaymentState.AccountType = value;
			}
		}

		/// <summary>
		/// The accounts the card's BIN allows, keyed 0, 1, ... in menu order; empty when the BIN
		/// was not found.
		/// </summary>
		public Dictionary<int, AccountTypes> GetAccountSelectionOptions()
		{
			var options = new Dictionary<int, AccountTypes>();
			if (FlagHelpers.HasFlag(CardData.BinOptions, BinIndexOptions.Checking))
				options.Add(options.Count, AccountTypes.Checking);
			if (FlagHelpers.HasFlag(CardData.BinOptions, BinIndexOptions.Savings))
				options.Add(options.Count, AccountTypes.Savings);
			if (FlagHelpers.HasFlag(CardData.BinOptions, BinIndexOptions.Credit))
				options.Add(options.Count, AccountTypes.Credit);
			if (FlagHelpers.HasFlag(CardData.BinOptions, BinIndexOptions.Debit))
				options.Add(options.Count, AccountTypes.Debit);
			return options;
		}
	}
}
