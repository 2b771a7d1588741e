/*
 * Turns raw UPP message bytes into typed message objects through an ordered registry. The static
 * constructor fills the registry once, before first use, with one entry per message kind; each
 * entry pairs a message id with a filter predicate and a factory. ParseMessage tests the bytes
 * against each filter in registration order and returns what the factory of the first accepting
 * entry builds. Registration order therefore sets priority: several ids, such as HealthStatus and
 * EmvAuthorizationResponse, are registered twice, and their earlier entry wins whenever both
 * filters would accept the same bytes.
 */
using System;
using System.Text;
using System.Collections.Generic;
using MsrLib.Logging;

namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Class UppMessageParser
	/// </summary>
	internal static class UppMessageParser
    {

		/// <summary>
		/// Initializes the <see cref="UppMessageParser"/> class.
		/// </summary>
		///
		static UppMessageParser()
		{
			// The list has to be created before any RegisterMessage call below, because
			// RegisterMessage appends to it and would otherwise hit a null reference.
			_parsers = new List<ParserEntry>();

			//Basic command messages
			RegisterMessage(UppMessageId.Offline, OfflineResponse.Filter, OfflineResponse.Parse);
			RegisterMessage(UppMessageId.SetSessionKey, SetSessionKeyResponse.Filter, SetSessionKeyResponse.Parse);
			RegisterMessage(UppMessageId.SetPaymentType, SetPaymentTypeResponse.Filter, SetPaymentTypeResponse.Parse);
			RegisterMessage(UppMessageId.UnitDataRequest, UnitDataResponse.Filter, UnitDataResponse.Parse);
			RegisterMessage(UppMessageId.HealthStatus, HealthStatusResponse.Filter, HealthStatusResponse.Parse);
			// Second entry for the same id: ParseMessage reaches this battery variant only when
			// the HealthStatusResponse filter above has rejected the bytes, so swapping these two
			// lines changes which type is produced for bytes both filters accept.
			RegisterMessage(UppMessageId.HealthStatus, HealthStatusBatteryResponse.Filter, HealthStatusBatteryResponse.Parse);
			RegisterMessage(UppMessageId.CardStatus, CardStatusResponse.Filter, CardStatusResponse.Parse);
			RegisterMessage(UppMessageId.HardReset, HardResetResponse.Filter, HardResetResponse.Parse);
			RegisterMessage(UppMessageId.StatusMessage, StatusResponse.Filter, StatusResponse.Parse);
			RegisterMessage(UppMessageId.ContactlessMode, ContactlessModeRequest.Filter, ContactlessModeRequest.Parse);
			RegisterMessage(UppMessageId.MerchantDataReadWrite, MerchantDataWriteResponse.Filter, MerchantDataWriteResponse.Parse);
			RegisterMessage(UppMessageId.DynamicManualEntryFlow, DynamicManualEntryFlowRequest.Filter, DynamicManualEntryFlowRequest.Parse);

			//UI commands
			RegisterMessage(UppMessageId.Signature, SignatureResponse.Filter, SignatureResponse.Parse);
			RegisterMessage(UppMessageId.NumericInputRequest, NumericInputResponse.Filter, NumericInputResponse.Parse);
			RegisterMessage(UppMessageId.CardReadRequest, CardReadResponse.Filter, CardReadResponse.Parse);
			RegisterMessage(UppMessageId.FormEntryRequest, FormEntryResponse.Filter, FormEntryResponse.Parse);
			RegisterMessage(UppMessageId.TermsAndConditionsRequest, TermsAndConditionsResponse.Filter, TermsAndConditionsResponse.Parse);
			RegisterMessage(UppMessageId.AlphaInputRequest, AlphaInputResponse.Filter, AlphaInputResponse.Parse);
			RegisterMessage(UppMessageId.SetVariableRequest, SetVariableResponse.Filter, SetVariableResponse.Parse);
			RegisterMessage(UppMessageId.GetVariableRequest, GetVariableResponse.Filter, GetVariableResponse.Parse);
			RegisterMessage(UppMessageId.PinEntry, PinEntryResponse.Filter, PinEntryResponse.Parse);
			RegisterMessage(UppMessageId.Menu, MenuResponse.Filter, MenuResponse.Parse);
			RegisterMessage(UppMessageId.Beep, BeepResponse.Filter, BeepResponse.Parse);

			//System commands
			RegisterMessage(UppMessageId.ConfigurationWrite, ConfigurationWriteResponse.Filter, ConfigurationWriteResponse.Parse);
			RegisterMessage(UppMessageId.ConfigurationRead, ConfigurationReadResponse.Filter, ConfigurationReadResponse.Parse);
			RegisterMessage(UppMessageId.FileWrite, FileWriteResponse.Filter, FileWriteResponse.Parse);
			RegisterMessage(UppMessageId.FindFile, FindFileResponse.Filter, FindFileResponse.Parse);
			RegisterMessage(UppMessageId.DeleteFile, DeleteFileResponse.Filter, DeleteFileResponse.Parse);

			RegisterMessage(UppMessageId.AudioPlay, AudioPlayResponse.Filter, AudioPlayResponse.Parse);

			RegisterMessage(UppMessageId.MacCalculation, MacCalculationResponse.Filter, MacCalculationResponse.Parse);

			RegisterMessage(UppMessageId.Print, PrintResponse.Filter, PrintResponse.Parse);

			RegisterMessage(UppMessageId.EmvStartTransaction, EmvStartTransactionResponse.Filter, EmvStartTransactionResponse.Parse);
			RegisterMessage(UppMessageId.EmvStatus, EmvStatusResponse.Filter, EmvStatusResponse.Parse);
			RegisterMessage(UppMessageId.EmvTrack2Equivalent, EmvTrack2Equivalent.Filter, EmvTrack2Equivalent.Parse);
			RegisterMessage(UppMessageId.EmvAuthorizationRequest, EmvAuthorizationRequest.Filter, EmvAuthorizationRequest.Parse);
			RegisterMessage(UppMessageId.EmvAuthorizationResponse, EmvAuthorizationErrorResponse.Filter, EmvAuthorizationErrorResponse.Parse);
			// As with HealthStatus, the error variant is tested before the confirmation variant
			// for this id; the confirmation parser only sees bytes the error filter declined.
			RegisterMessage(UppMessageId.EmvAuthorizationResponse, EmvAuthorizationConfirmationResponse.Filter, EmvAuthorizationConfirmationResponse.Parse);
			RegisterMessage(UppMessageId.EmvSetTagData, EmvSetTagDataResponse.Filter, EmvSetTagDataResponse.Parse);
			RegisterMessage(UppMessageId.EmvGetTagData, EmvGetTagDataResponse.Filter, EmvGetTagDataResponse.Parse);
			RegisterMessage(UppMessageId.EmvExternalAidSelectionNotification, EmvExternalAidSelectionNotification.Filter, EmvExternalAidSelectionNotification.Parse);
			RegisterMessage(UppMessageId.EmvExternalAidSelection, EmvExternalAidSelectionResponse.Filter, EmvExternalAidSelectionResponse.Parse);

			RegisterMessage(UppMessageId.BarcodeReaderSetPower, BarcodeReaderSetPowerResponse.Filter, BarcodeReaderSetPowerResponse.Parse);
			RegisterMessage(UppMessageId.BarcodeReaderStartScan, BarcodeReaderStartScanResponse.Filter, BarcodeReaderStartScanResponse.Parse);
			RegisterMessage(UppMessageId.BarcodeReaderSetScanMode, BarcodeReaderSetScanModeResponse.Filter, BarcodeReaderSetScanModeResponse.Parse);
			RegisterMessage(UppMessageId.BarcodeReaderGetPower, BarcodeReaderGetPowerResponse.Filter, BarcodeReaderGetPowerResponse.Parse);
			RegisterMessage(UppMessageId.BarcodeReaderGetScanStatus, BarcodeReaderGetScanStatusResponse.Filter, BarcodeReaderGetScanStatusResponse.Parse);
			RegisterMessage(UppMessageId.BarcodeReaderScanData, BarcodeReaderScanDataResponse.Filter, BarcodeReaderScanDataResponse.Parse);
			RegisterMessage(UppMessageId.BarcodeReaderGetScanMode, BarcodeReaderGetScanModeResponse.Filter, BarcodeReaderGetScanModeResponse.Parse);

		}

		/// <summary>
		/// One registration: the filter decides whether this entry handles a message, and the
		/// creator builds the message from the encoding, the raw bytes and the logger. ParseMessage
		/// picks an entry by calling Filter alone.
		/// </summary>
		private class ParserEntry
		{
			public readonly UppMessageId Id;
			public readonly Predicate<byte[]> Filter;
			public readonly Func<Encoding, byte[], IMsrLogger, UppMessage> Creator;

			public ParserEntry(UppMessageId id, Predicate<byte[]> filter, Func<Encoding, byte[], IMsrLogger, UppMessage> creator)
			{
				Id = id;
				Filter = filter;
				Creator = creator;
			}
		}

		/// <summary>
		/// Shared, append-only registry whose index order is the matching priority used by
		/// ParseMessage.
		/// </summary>
		private static readonly List<ParserEntry> _parsers;

		/// <summary>
		/// Registers a UPP message type to be used by the parser.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <param name="filter">The filter.</param>
		/// <param name="creator">The factory method for creating the uppMessage.</param>
		/// <exception cref="System.ArgumentNullException">
		/// filter
		/// or
		/// creator
		/// </exception>
		public static void RegisterMessage(UppMessageId id, Predicate<byte[]> filter, Func<Encoding, byte[], IMsrLogger, UppMessage> creator)
		{
			// Both delegates are checked here so that ParseMessage can call Filter and Creator on
			// any entry without a null check.
			if (filter == null)
				throw new ArgumentNullException("filter");
			if (creator == null)
				throw new ArgumentNullException("creator");

			// Appending puts the new entry last, so it is tried only after every entry registered
			// earlier; a repeated id is accepted and simply adds another candidate.
			_parsers.Add(new ParserEntry(id, filter, creator));
		}

		/// <summary>
		/// Parses the message. Never returns null. IF a message parser is not configured to recognize the 
		/// supplied raw message bytes, then an IndexOutOfRangeException is thrown.
		/// </summary>
		/// <param name="messageEncoding">The message encoding for the message.</param>
		/// <param name="data">The raw message data.</param>
		/// <param name="logger">The message logger.</param>
		/// <returns>The validated UPP response</returns>
		public static UppMessage ParseMessage(Encoding messageEncoding, byte[] data, IMsrLogger logger)
		{
			// The arguments are checked before any filter runs, so every filter is guaranteed a
			// non-null, non-empty array.
			if (messageEncoding == null)
				throw new ArgumentNullException("messageEncoding");
			if (data == null)
				throw new ArgumentNullException("data");
			if (data.Length == 0)
				throw new ArgumentException("data is 0 bytes");

			// Linear scan in registration order that stops at the first filter returning true.
			// Exceptions thrown by a filter or a creator are not caught and reach the caller. For
			// example, HealthStatus bytes that both health filters would accept are always built
			// as HealthStatusResponse.
			foreach (var parser in _parsers)
				if (parser.Filter(data))
					return parser.Creator(messageEncoding, data, logger);

			// An IndexOutOfRangeException here means no registered filter accepted the bytes.
			throw new IndexOutOfRangeException("No parser configured for the message");
		}
	}
}
