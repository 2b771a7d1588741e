/*
 * Translates Oracle Payment Interface (OPI) XML messages from a property management system into
 * gateway POSRequest calls, then turns the gateway replies back into OPI responses. DoIt
 * deserializes the body as an OpiRequest or an OpiTokenRequest and hands it to ProcessOpiRequest
 * or ProcessOpiTokenRequest, and any failure comes back as a serialized FormatError response. For
 * transactions, TranslateToPOSRequest looks up earlier OpiDatabase rows by RRN or sequence number
 * and keeps the row in lastTransactionDataRow, which response translation and DCC handling read
 * later in the same request. Except for inquiries, each reply that carries a request id is stored
 * as a new row, and that row's id becomes the RRN. Token requests either tokenize through the
 * gateway or decrypt tokens with TardisManager. Settings, serializers and an issuer-id map loaded
 * once from an XML file are static and shared by all instances.
 */
using WelsaLor.MPCMapping;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using WelsaLor;
using WelsaLor.ResourceStrings;
using WelsaLor.Utilities;
using MsrLib.Logging;
using System.Xml.Serialization;
using ZENLEVIO.DorneMex.Common;
using OperaServiceLibrary.Data;
using static OperaServiceLibrary.Data.Database;
using OperaServiceLibrary.ReceiptData;
using OperaServiceLibrary.OpiAdapter.OpiEntryModeCalculation;
using System.Linq;
using System.Net;
using TardisLib;

namespace OperaServiceLibrary.OpiAdapter
{
	/// <summary>
	/// Class that represents an Opi Request Message from the PMS
	/// </summary>
	internal class OpiMessage
	{
		#region Nested Classes
		/// <summary>
		/// Comparer for the issuer-id map, so that several entries with the same priority can sit
		/// in one SortedList. A plain comparer would make SortedList.Add throw on the second equal
		/// key.
		/// </summary>
		class DuplicateKeyComparer<TKey> : IComparer<TKey> where TKey : IComparable
		{
			#region IComparer<TKey> Members

			/// <summary>
			/// Never returns 0, so keys that compare equal are kept side by side in sorted order
			/// rather than rejected. For the same reason, lookups by key can never match an entry.
			/// The map is only ever enumerated, never searched by key.
			/// </summary>
			public int Compare(TKey x, TKey y)
			{
				int result = x.CompareTo(y);
				if (result == 0)
				{
					// changing this from -1 to 1 so duplicate priorities are accepted.  
					// this change allows multiple components with the same priority to 
					// use the same weighting.  
					// do not change to greater than or equal to because that will
					// implode the sorted list.
					return 1; 
				}
				return result;
			}

			#endregion
		}
	    #endregion

		/// <summary>
		/// Shared mapper used only when EnableMpcLookup is on. It supplies the store and terminal
		/// for token decryption and is told the decryption reason code afterwards.
		/// </summary>
		private static WelsaLor.MPCMapping.MPCMapper _mpcMapper = new WelsaLor.MPCMapping.MPCMapper();

		#region Static Properties

		/// <summary>
		/// Static settings like this one are read once when the type is initialized, so changing
		/// them needs a restart. The per-instance properties below are re-read for every new
		/// OpiMessage.
		/// </summary>
		private static bool _enableMpcLookup = ConfigurationManagerEx.GetBooleanSetting("EnableMpcLookup", false);

		private static bool _maskPersonallyIdentifiableInfo = ConfigurationManagerEx.GetBooleanSetting("maskPersonallyIdentifiableInfo", true);

		/// <summary>
		/// When on, a refund whose prior transaction for the same folio and token had DCC selected
		/// is sent with UseDCC "A".
		/// </summary>
		private static bool _supportDccRefunds = ConfigurationManagerEx.GetBooleanSetting("opi.supportDccRefunds", false);

		#endregion

		#region Instance properties
		/// <summary>
		/// Wraps the request context. It runs every gateway call (RunRequest) and gives access to
		/// the logger.
		/// </summary>
		InputBase _ib;

		/// <summary>
		/// Prior transaction row found by UpdatePosRequestFromOriginalRequest, or null if no lookup
		/// ran. A later GetRRNFromDatabaseAdd and TranslateToOpiResponse copy its DCC data when the
		/// new reply has none, and a zero-amount release reads its opiTransType.
		/// </summary>
		private OpiDataRow lastTransactionDataRow;

		private WelsaLor.Utilities.HttpRequestContext context { get { return _ib.context; } }

		public string MerchantNameShort
		{
			get; set;
		}

		public string MerchantName
		{
			get; set;
		}

		public string Address1
		{
			get; set;
		}

		public string Address2
		{
			get; set;
		}

		public string Footer
		{
			get; set;
		}

		public string Footer2
		{
			get; set;
		}

		public string LineTerminator
		{
			get; set;
		}

		public string PageTerminator
		{
			get; set;
		}

		public string PageWidth
		{
			get; set;
		}

		public string PageMargin
		{
			get; set;
		}

		public string OpiDccEnabled
		{
			get; set;
		}

		public string OpiTokenType
		{
			get; set;
		}

		public string OpiStoreIdOverride
		{
			get; set;
		}

		public string OpiClientEnvironmentOverride
		{
			get; set;
		}

		public string DisplayEmptyCardInfo
		{
			get; set;
		}

		/// <summary>
		/// Tri-state value: true or false when the setting says so (case-insensitive), null for any
		/// other text. The value is passed to POSRequest.TokenDynExp only when a token request has
		/// no expiry date.
		/// </summary>
		public bool? OpiDynamicTokenExp
		{
			get; set;
		}

		/// <summary>
		/// Room rate sent for hotel requests whose RoomRate is missing, unparseable or zero. It
		/// stays null when the setting is not a valid invariant-culture decimal, which turns the
		/// override off.
		/// </summary>
		private decimal? OpiZeroRoomRateOverride
		{
			get; set;
		}

		public bool OPISupportFakeDetokenization
		{
			get; set;
		}

		public bool OPILookupTokenByFolioNumber
		{
			get; set;
		}
		#endregion

		#region CurrencyHelpers

		/// <summary>
		/// Returns the number of minor-unit digits for a currency: 0 for KRW and ISK, 2 for every
		/// other code. CurrencySupport.GetValue turns that count into the factor used to convert
		/// between OPI integer amounts and decimal gateway amounts.
		/// </summary>
		private int CurrencyMinorUnitValueLookup(CurrencyCode code)
		{
			int minorCurrencyCode = 2;
			switch (code)
			{
				case CurrencyCode.KRW:
					minorCurrencyCode = 0;
					break;
				case CurrencyCode.ISK:
					minorCurrencyCode = 0;
					break;
				default:
					minorCurrencyCode = 2;
					break;
			}
			return minorCurrencyCode;
		}
		#endregion

		#region constructor
		/// <summary>
		/// Set once the issuer-id XML has been read, or reading it has failed. It stops later
		/// instances from reading the file again. It is left false when the setting is empty.
		/// </summary>
		private static bool AlreadyTriedToLoadIssuerIDXML = false;

		/// <summary>
		/// Builds the shared deserializer for incoming messages. It accepts the two built-in OPI
		/// namespaces plus any extra ones listed in OPI.AdditionalNamespaces separated by '|'; for
		/// example "urn:a|urn:b" adds two. Only OpiRequest and OpiTokenRequest root types are
		/// recognized.
		/// </summary>
		static OpiMessage()
		{
			List<string> namespaces = new List<string>(new string[] { SPI_NAMESPACE_v18dot2, SPI_NAMESPACE2_v18dot2 });
			string additionalNamespaces = ConfigurationManager.AppSettings[CONST_AdditionalNameSpaces];
			if (!string.IsNullOrEmpty(additionalNamespaces))
			{
				namespaces.AddRange(additionalNamespaces.Split('|'));
			}
			Mtxs = new MultiTypeXmlSerializer(namespaces.ToArray(), new Type[] { typeof(OpiRequest), typeof(OpiTokenRequest) });
		}

		/// <summary>
		/// Reads receipt, store and DCC settings into instance properties. It then does the
		/// process-wide, one-time setup of the issuer-id flag and the issuer-id map under
		/// lockObject, so concurrent first requests don't race.
		/// </summary>
		internal OpiMessage(HttpRequestContext context)
		{
			_ib = new InputBase(context);

			MerchantNameShort = ConfigurationManager.AppSettings["merchantNameShort"];
			MerchantName = ConfigurationManager.AppSettings["merchantName"];
			Address1 = ConfigurationManager.AppSettings["address1"];
			Address2 = ConfigurationManager.AppSettings["address2"];
			Footer = ConfigurationManager.AppSettings["footer"];
			Footer2 = ConfigurationManager.AppSettings["footer2"];
			LineTerminator = ConfigurationManager.AppSettings["lineTerminator"];
			PageTerminator = ConfigurationManager.AppSettings["pageTerminator"];
			PageWidth = ConfigurationManager.AppSettings["pageWidth"];
			PageMargin = ConfigurationManager.AppSettings["pageMargin"];
			OpiDccEnabled = ConfigurationManager.AppSettings["opiDccEnabled"];
			OpiTokenType = ConfigurationManager.AppSettings["opiTokenType"];
			OpiStoreIdOverride = ConfigurationManager.AppSettings["opiStoreIdOverride"];
			OpiClientEnvironmentOverride = ConfigurationManager.AppSettings["opiClientEnvironmentOverride"];
			DisplayEmptyCardInfo = ConfigurationManager.AppSettings["opiDisplayEmptyCardInfo"];

			// A missing setting counts as "false", so OpiDynamicTokenExp is null only for text
			// that is neither true nor false.
			string dynamicTokenExpValue = ConfigurationManager.AppSettings["Opi.DynamicTokenExp"] ?? "false";
			if (dynamicTokenExpValue.Equals("true", StringComparison.OrdinalIgnoreCase))
				OpiDynamicTokenExp = true;
			else if (dynamicTokenExpValue.Equals("false", StringComparison.OrdinalIgnoreCase))
				OpiDynamicTokenExp = false;

			decimal zeroRoomRateOverrideValue;
			if (decimal.TryParse(ConfigurationManager.AppSettings["OpiZeroRoomRateOverride"], NumberStyles.Any, CultureInfo.InvariantCulture, out zeroRoomRateOverrideValue))
				OpiZeroRoomRateOverride = zeroRoomRateOverrideValue;
			else
				OpiZeroRoomRateOverride = null;

			OPISupportFakeDetokenization = ConfigurationManagerEx.GetBooleanSetting("OPISupportFakeDetokenization", false);

			OPILookupTokenByFolioNumber = ConfigurationManagerEx.GetBooleanSetting("Opi.LookupTokenByFolioNumber", false);

			// OPIIssuerIDSpecified is static on OpiTokenResponseCardInfo and is set only the first
			// time. Unparseable or missing text becomes false.
			if (!OpiTokenResponseCardInfo.OPIIssuerIDSpecified.HasValue)
			{
				lock (lockObject)
				{
					bool parsedValue;
					if (!Boolean.TryParse(ConfigurationManager.AppSettings["OPITokenIssuerIDSpecified"], out parsedValue))
					{
						parsedValue = false;
					}
					OpiTokenResponseCardInfo.OPIIssuerIDSpecified = parsedValue;
				}
			}
			// Checked before taking the lock, and again inside LoadOPIIssuerIDMap, so only the
			// first instance pays for the file read.
			if (!AlreadyTriedToLoadIssuerIDXML)
			{
				lock (lockObject)
				{
					LoadOPIIssuerIDMap();
				}
			}
		}
		#endregion

		#region Static Properties

		private const bool DEFAULT_OPITERMINALISWORKSTATION = false;

		private const string CONFIGKEY_OPITERMINALISWORKSTATION = "Opi.TerminalIsWorkstation";

		/// <summary>
		/// When true, TranslateToPOSRequest replaces the fixed TerminalId "1" with the workstation
		/// number after all other fields are set.
		/// </summary>
		private static readonly bool opiTerminalIsWorkstation = ConfigurationManagerEx.GetBooleanSetting(CONFIGKEY_OPITERMINALISWORKSTATION, DEFAULT_OPITERMINALISWORKSTATION);

		
		private const bool DEFAULT_OPIUPDATERRNTOREQUESTID = false;

		private const string CONFIGKEY_OPIUPDATERRNTOREQUESTID = "Opi.UpdateRRNRequestID";

		/// <summary>
		/// When true, GetRRNFromDatabaseAdd also calls OpiDatabase.FixOperaOpiBugForAdjustments for
		/// requests whose OriginalRRN parses as a number.
		/// </summary>
		private static readonly bool opiUpdateRRN = ConfigurationManagerEx.GetBooleanSetting(CONFIGKEY_OPIUPDATERRNTOREQUESTID, DEFAULT_OPIUPDATERRNTOREQUESTID);

		
	
		private const bool DEFAULT_OPIAUTOVOIDAUTHCHAIN = false;

		private const string CONFIGKEY_OPIAUTOVOIDAUTHCHAIN = "opi.autoVoidAuthChain";

		/// <summary>
		/// When true, a zero-amount ReleaseAuthorization whose prior row was an authorization type
		/// sets AutoVoidChain on the void request.
		/// </summary>
		private static readonly bool opiAutoVoidAuthChain = ConfigurationManagerEx.GetBooleanSetting(CONFIGKEY_OPIAUTOVOIDAUTHCHAIN, DEFAULT_OPIAUTOVOIDAUTHCHAIN);
		#endregion

		#region Constants
		/// <summary>
		/// Namespaces the incoming deserializer accepts; the second one is also the default
		/// namespace Serialize writes on responses.
		/// </summary>
		public const string SPI_NAMESPACE_v18dot2
			= "http://oracle.hgbu.com/OraclePaymentInterface";
		public const string SPI_NAMESPACE2_v18dot2
			= "http://fbgbu.oracle.com/OraclePaymentInterface";
		private static readonly object lockObject = new object();
        /// <summary>
        /// Issuer-id rules sorted by ascending priority, or null when there is no file, it is empty
        /// or it failed to load. Null makes SetIssuerId use the built-in TranslateToOpiIssuerId
        /// table instead.
        /// </summary>
        private static SortedList<int, OPIIssuerIDMapElement> opi_issuerId_map = null;
		const string CONST_AdditionalNameSpaces = "OPI.AdditionalNamespaces";
		/// <summary>
		/// Gateway error code for a transaction that is already settled. It maps to AlreadyPaid,
		/// and for a Void it triggers the conversion to a Refund in ProcessOpiRequest.
		/// </summary>
		private const string FreewayResponseCode_TransAlreadySettled = "243";
		#endregion

		/// <summary>
		/// Reads the file named by the OpiIssuerIDXML setting, deserializes it and adds every
		/// Issuer element keyed by its priority. It is an instance method only because failures are
		/// logged through this request's context.
		/// </summary>
		private void LoadOPIIssuerIDMap() {
			if (AlreadyTriedToLoadIssuerIDXML)
				return;
			if (opi_issuerId_map == null) {
				opi_issuerId_map = new SortedList<int, OPIIssuerIDMapElement>(new DuplicateKeyComparer<int>());
            }
            try {
                string issuerIdxml = ConfigurationManagerEx.GetStringSetting("OpiIssuerIDXML", (string)null);
                // An empty setting leaves the built-in table in use. The attempted flag is not set
                // here, so each new instance checks the setting again.
                if (string.IsNullOrEmpty(issuerIdxml)) {
                    opi_issuerId_map = null;
                    return;
                }
                // File.ReadAllText takes the setting as a path, which is relative to the process
                // working directory unless it is absolute.
                OPIIssuerIDMapElements element = OpiXmlSerializer.Deserialize<OPIIssuerIDMapElements>(
                    File.ReadAllText(issuerIdxml)
                );
                foreach (OPIIssuerIDMapElement e in element.Issuer) {
                    opi_issuerId_map.Add(e.priority, e);
                }
                // A file with no Issuer entries counts the same as no file.
                if (opi_issuerId_map.Count == 0)
                    opi_issuerId_map = null;
				AlreadyTriedToLoadIssuerIDXML = true;
			}
			catch (Exception ex) {
				// Any read or parse error also marks loading as attempted and falls back to the
				// built-in table, so a bad file is logged once and not retried.
				AlreadyTriedToLoadIssuerIDXML = true;
				opi_issuerId_map = null;
				context.entry.LogMessage(ex);
            }
		}
	
		/// <summary>
		/// Logs the request as XML, with PAN and TransToken masked to 'X' except for the first 2
		/// and last 4 characters when masking is on. Masking is applied to the result of Clone, so
		/// the request that is being processed keeps its values.
		/// </summary>
		private void LogMaskedOpiMessage(OpiRequest message)
		{
			//If issuer mask is required
			if (_maskPersonallyIdentifiableInfo)
			{
				//Create a new clone and mask the desired data
				var MaskedData = message.Clone();
				if (!string.IsNullOrEmpty(MaskedData.PAN))
					MaskedData.PAN = MaskUtil.GetMaskedPan(MaskedData.PAN, 'X', 2, 4);
				if (!string.IsNullOrEmpty(MaskedData.TransToken))
					MaskedData.TransToken = MaskUtil.GetMaskedPan(MaskedData.TransToken, 'X', 2, 4);
				context.entry.LogMessage("opiRequest", Serialize(MaskedData), false, true);
			}
			else
			{
				context.entry.LogMessage("opiRequest", Serialize(message.Clone()), false, true);
			}
		}

		/// <summary>
		/// Same as the request overload, but for the response, under the "opiResponse" log key.
		/// </summary>
		private void LogMaskedOpiMessage(OpiResponse message)
		{
			//If issuer mask is required
			if (_maskPersonallyIdentifiableInfo)
			{
				//Create a new clone and mask the desired data
				var MaskedData = message.Clone();
				if (!string.IsNullOrEmpty(MaskedData.PAN))
					MaskedData.PAN = MaskUtil.GetMaskedPan(MaskedData.PAN, 'X', 2, 4);
				if (!string.IsNullOrEmpty(MaskedData.TransToken))
					MaskedData.TransToken = MaskUtil.GetMaskedPan(MaskedData.TransToken, 'X', 2, 4);
				context.entry.LogMessage("opiResponse", Serialize(MaskedData), false, true);
			}
			else
			{
				context.entry.LogMessage("opiResponse", Serialize(message.Clone()), false, true);
			}
		}

		/// <summary>
		/// Re-deserializes the raw message text into a separate object, so masking the card entries
		/// in it cannot change the opiTokenRequest being processed.
		/// </summary>
		private void LogMaskedOpiTokenRequest(object message)
		{
			OpiTokenRequest opiTokenRequest = (OpiTokenRequest)Mtxs.DeserializeXml(message.ToString());

			//If masking is required
			if (_maskPersonallyIdentifiableInfo)
			{
				foreach (OpiTokenRequestCardInfo cardInfo in opiTokenRequest.CardInfo)
				{
					if (!string.IsNullOrEmpty(cardInfo.PAN))
						cardInfo.PAN = MaskUtil.GetMaskedPan(cardInfo.PAN, 'X', 2, 4);
					if (!string.IsNullOrEmpty(cardInfo.TransToken))
						cardInfo.TransToken = MaskUtil.GetMaskedPan(cardInfo.TransToken, 'X', 2, 4);
				}
			}
			context.entry.LogMessage("opiTokenRequest", Serialize(opiTokenRequest), false, true);
		}

		/// <summary>
		/// Unlike the other log helpers, this masks the card entries of the given response in
		/// place. Callers must serialize the response for the wire before calling it.
		/// </summary>
		private void LogMaskedOpiTokenResponse(OpiTokenResponse opiTokenResponse)
		{
			//If masking is required
			if (_maskPersonallyIdentifiableInfo)
			{
				foreach (OpiTokenResponseCardInfo cardInfo in opiTokenResponse.CardInfo)
				{
					if (!string.IsNullOrEmpty(cardInfo.PAN))
					{
						cardInfo.PAN = MaskUtil.GetMaskedPan(cardInfo.PAN, 'X', 2, 4);
					}
					if (!string.IsNullOrEmpty(cardInfo.TransToken))
					{
						cardInfo.TransToken = MaskUtil.GetMaskedPan(cardInfo.TransToken, 'X', 2, 4);
					}
				}
			}
			context.entry.LogMessage("opiTokenResponse", Serialize(opiTokenResponse), false, true);
		}

		/// <summary>
		/// Used for refunds that have a folio (GuestNo) but no token, and only when
		/// Opi.LookupTokenByFolioNumber is on. It takes the token from the most recent row for that
		/// folio and logs the fix-up either way.
		/// </summary>
		private void LookupTokenByFolioNumber(OpiRequest opiRequest) {
			if (OPILookupTokenByFolioNumber) {
				// The database row is always wrapped, so this object is never null. An empty token
				// is what shows that nothing usable was found.
				OpiDataRow lastTransactionForGuest = new OpiDataRow(OpiDatabase.GetLastByFolio(opiRequest.GuestNo));
				if (lastTransactionForGuest != null && !string.IsNullOrEmpty(lastTransactionForGuest.token)) {
					opiRequest.TransToken = lastTransactionForGuest.token;
					string mascedToken = _maskPersonallyIdentifiableInfo ?
						MaskUtil.GetMaskedPan(opiRequest.TransToken, 'X', 2, 4) :
						opiRequest.TransToken;
					context.entry.LogMessage("opiRequest", "Fixup: refund request is missing token, using " + mascedToken, false, true);
				}
				else {
					context.entry.LogMessage("opiRequest", "Fixup: refund request is missing token and no token found in database", false, true);
				}
			}
		}

		/// <summary>
		/// Set once in the static constructor. It turns incoming XML into OpiRequest or
		/// OpiTokenRequest according to the root element.
		/// </summary>
		static readonly MultiTypeXmlSerializer Mtxs;
		/// <summary>
		/// Reads back the POSResponse XML that GetRRNFromDatabaseAdd stored in a row, so a
		/// transaction inquiry can be answered without calling the gateway.
		/// </summary>
		static readonly MultiTypeXmlSerializer Mtxs2 = new MultiTypeXmlSerializer(new Type[] { typeof(POSResponse) });

		/// <summary>
		/// StringWriter reports UTF-16 by default, and XmlSerializer writes the writer's encoding
		/// into the XML declaration. Overriding it makes responses declare UTF-8.
		/// </summary>
		public class Utf8StringWriter : StringWriter
		{
			// Use UTF8 encoding but write no BOM to the wire
			public override Encoding Encoding
			{
				get
				{
					return new UTF8Encoding(false);
				}
			}
		}

		/// <summary>
		/// Serializes any object to a UTF-8 XML string with the OPI namespace set as the default.
		/// Every response and log entry in this class goes through it.
		/// </summary>
		private string Serialize<T>(T obj)
		{
			XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
			ns.Add("", "");
			ns.Add("", SPI_NAMESPACE2_v18dot2);
			StringWriter utf8 = new Utf8StringWriter();
			XmlSerializer serializer = new XmlSerializer(obj.GetType());
			serializer.Serialize(utf8, obj, ns);
			return utf8.ToString();
		}

		/// <summary>
		/// Stores one row per gateway reply and returns its database id as a 12-digit RRN. The row
		/// keeps the original RRN, the amount, the token, the gateway request id, the whole
		/// serialized POSResponse and any DCC data. Later requests find it by RRN, sequence number
		/// or folio.
		/// </summary>
		public string GetRRNFromDatabaseAdd(OpiRequest opiRequest, POSRequest posRequest, POSResponse posResponse)
		{
			OpiDataRow opiDataRow = new OpiDataRow()
			{
				originalId        = opiRequest.OriginalRRN != null ? long.Parse(opiRequest.OriginalRRN) : 0,
				sequenceNo        = long.Parse(opiRequest.SequenceNo),
				dateUtc           = DateTime.UtcNow,
				transDateTime     = opiRequest.TransDateTime,
				amount            = (decimal)opiRequest.TransAmount.GetValueOrDefault() / CurrencySupport.GetValue(CurrencyMinorUnitValueLookup(opiRequest.TransCurrency)),
				authorizedAmount  = posResponse.ApprovedAmount,
				opiTransType      = opiRequest.TransType.ToString(),
				opiCheckInDate    = opiRequest.CheckInDate,
				token             = posResponse.Token,
				freewayRequestId  = posResponse.RequestId,
				posResponse       = Serialize(posResponse),
				allowIncrAuth     = false
			};
			// This is the same object as opiDataRow, not a copy; the optional fields are just set
			// on it after it is built.
			OpiDataRow opiDataRowWithOptionalParams = opiDataRow;
			if (opiRequest.IndustryCode == "1" || !string.IsNullOrEmpty(opiRequest.GuestNo)) {
				opiDataRowWithOptionalParams.folioNumber = posRequest.Hotel_FolioNumber;
			}
			if (!string.IsNullOrEmpty(posResponse.ExpiryDate)) {
				opiDataRowWithOptionalParams.expiryDate = FormatExpiryDate(posResponse.ExpiryDate);
			} else if (!string.IsNullOrEmpty(opiRequest.ExpiryDate)) {
				opiDataRowWithOptionalParams.expiryDate = opiRequest.ExpiryDate;
			}
			// Authorization types mark the row as allowing incremental authorization. Sale types
			// record the approved amount as captured, which is what IsRedundantTransaction and
			// release handling later check.
			switch (opiRequest.TransType) {
				case TransType.PreAuthorization:
				case TransType.ManualAuthorization:
				case TransType.TopupAuthorization:
				case TransType.ReleaseAuthorization:
					opiDataRowWithOptionalParams.allowIncrAuth = true;
					break;
				case TransType.Purchase:
				case TransType.SaleAndCash:
				case TransType.SaleAdjustment:
					opiDataRowWithOptionalParams.capturedAmount = posResponse.ApprovedAmount;
					break;
			}
			DCCDataTransalator dccDataTransalator = null;
			// A reply with accepted DCC, or with no prior row, takes its DCC values from the
			// gateway reply (or none when DCC is disabled). Otherwise the follow-on transaction
			// inherits the DCC values of the row it refers to.
			if (posResponse.DCCAccepted || lastTransactionDataRow == null) {
				if (OpiDccEnabled == "true")
					dccDataTransalator = new DCCDataTransalator(posResponse);
				else
					dccDataTransalator = new DCCDataTransalator();
			}
			else {
				dccDataTransalator = new DCCDataTransalator(lastTransactionDataRow);
			}
			opiDataRowWithOptionalParams.dccSelected = dccDataTransalator.DccSelected;
			opiDataRowWithOptionalParams.foreignAmount = dccDataTransalator.ForeignAmount;
			opiDataRowWithOptionalParams.foreignCurrency = dccDataTransalator.ForeignCurrency;
			opiDataRowWithOptionalParams.exchangeRate = dccDataTransalator.ExchangeRate;
			
			// OpiDatabase.Add returns the new row's id, which becomes this transaction's RRN.
			int id = OpiDatabase.Add(opiDataRowWithOptionalParams);

			if (opiUpdateRRN && long.TryParse(opiRequest.OriginalRRN, out long originalRRN)) {
				OpiDatabase.FixOperaOpiBugForAdjustments(originalRRN, posResponse.RequestId, posResponse.ApprovedAmount);
			}

			// Pads to 12 digits: id 42 becomes "000000000042".
			return ToRRN(id);
		}

		private string ToRRN(long id)
		{
			return string.Format("{0:D12}", id);
		}

		/// <summary>
		/// Fills a POSRequest for a follow-on transaction from the row it refers to. The row is
		/// found by OriginalRRN, or for inquiries and reversals by SequenceNo and OriginalTime. The
		/// row is also kept in lastTransactionDataRow. Only fields the request left empty are
		/// filled, apart from RequestId and the adjusted amounts.
		/// </summary>
		public void UpdatePosRequestFromOriginalRequest(POSRequest posRequest, OpiRequest opiRequest)
		{
			OpiDataRow opiDataRow;

			// The row is wrapped even when nothing is found, which is why the check below is on id
			// rather than null.
			if (!string.IsNullOrEmpty(opiRequest.OriginalRRN))
			{
				opiDataRow = new OpiDataRow(OpiDatabase.GetLastByOriginalId(long.Parse(opiRequest.OriginalRRN)));
				lastTransactionDataRow = opiDataRow;
			}
			else if ((opiRequest.TransType == TransType.TransInq || opiRequest.TransType == TransType.Reversal) && !string.IsNullOrEmpty(opiRequest.SequenceNo))
			{
				opiDataRow = new OpiDataRow(OpiDatabase.GetLastBySequenceNo(long.Parse(opiRequest.SequenceNo), opiRequest.OriginalTime));
				lastTransactionDataRow = opiDataRow;
			}
			else
				return;

			if (opiDataRow != null && opiDataRow.id != 0)
			{
				posRequest.RequestId = opiDataRow.freewayRequestId;
				// A request that refers to an existing gateway transaction by RequestId is sent
				// without a token type; the configured token type stays only when there is no
				// RequestId.
				posRequest.TokenType = string.IsNullOrEmpty(posRequest.RequestId) ? posRequest.TokenType : null;

				// "XXXX" counts as a missing expiry. The row stores expiry in OPI order, so
				// FormatExpiryDate swaps the pairs for the gateway, while opiRequest gets the
				// stored value unchanged.
				if (string.IsNullOrEmpty(opiRequest.ExpiryDate) || opiRequest.ExpiryDate == "XXXX")
				{
					posRequest.ExpiryDate = FormatExpiryDate(opiDataRow.expiryDate);
					opiRequest.ExpiryDate = opiDataRow.expiryDate;
				}

				if (string.IsNullOrEmpty(posRequest.Hotel_FolioNumber))
				{
					posRequest.Hotel_FolioNumber = opiDataRow.folioNumber;
				}

				if (string.IsNullOrEmpty(opiRequest.OriginalRRN))
					opiRequest.OriginalRRN = opiDataRow.originalId.ToString();

				if (string.IsNullOrEmpty(opiRequest.TransToken))
				{
					opiRequest.TransToken = opiDataRow.token;
				}

				// Turns the OPI increment into the running total the gateway expects. For a
				// top-up, with 100.00 authorized and a 50.00 top-up, the charge becomes 150.00.
				switch (opiRequest.TransType)
				{
					case TransType.TopupAuthorization:
						posRequest.ChargeAmount = opiDataRow.authorizedAmount + posRequest.ChargeAmount;
						break;
					// When the latest row is a capture, the amount and ids come from the latest
					// non-capture row instead. For a release, with 150.00 authorized and 150.00
					// released, the charge becomes 0.00, which TranslateToPOSRequest then sends as
					// a Void.
					case TransType.ReleaseAuthorization:
						if (opiDataRow.capturedAmount != 0)
						{
							opiDataRow = new OpiDataRow(OpiDatabase.GetLastNonCaptureByOriginalId(long.Parse(opiRequest.OriginalRRN)));
							if (opiDataRow.id != 0)
							{
								posRequest.RequestId = opiDataRow.freewayRequestId;
								posRequest.TokenType = string.IsNullOrEmpty(posRequest.RequestId) ? posRequest.TokenType : null;
								if (string.IsNullOrEmpty(posRequest.Hotel_FolioNumber))
								{
									posRequest.Hotel_FolioNumber = opiDataRow.folioNumber;
								}
								if (string.IsNullOrEmpty(opiRequest.OriginalRRN))
									opiRequest.OriginalRRN = opiDataRow.originalId.ToString();
								if (string.IsNullOrEmpty(opiRequest.TransToken))
								{
									opiRequest.TransToken = opiDataRow.token;
								}
							}
						}
						posRequest.ChargeAmount = opiDataRow.authorizedAmount - posRequest.ChargeAmount;
						break;
				}
			}
		}

		/// <summary>
		/// Voids the gateway transaction given by posRequest.RequestId with the same amounts and
		/// card data, in forced SAF mode. Used when a repeated pre-authorization or completion has
		/// a different amount, so the new one replaces the old.
		/// </summary>
		public void VoidPriorRequest(POSRequest posRequest, OpiRequest opiRequest)
		{
			var voidRequest = new POSRequest()
			{
				RequestId = posRequest.RequestId,
				StoreId = OpiStoreIdOverride ?? posRequest.StoreId,
				TerminalId = posRequest.TerminalId,
				WorkstationId = posRequest.WorkstationId,
				ChargeAmount = posRequest.ChargeAmount,
				TaxAmount = posRequest.TaxAmount,
				ClientEnvironment = OpiClientEnvironmentOverride ?? posRequest.ClientEnvironment,
				MerchantReferenceCode = posRequest.MerchantReferenceCode,
				CardNumber = posRequest.CardNumber,
				AllowPartial = posRequest.AllowPartial,
				ClerkId = posRequest.ClerkId,
				InvoiceNumber = posRequest.InvoiceNumber,
				InvoiceDate = posRequest.InvoiceDate,
				Currency = posRequest.Currency,
				RequestType = POSRequestType.Void,
				SafMode = PosRequestSafMode.Forced
			};


			//Fix the pipe characters in the store ID 
			FilterPipeFromStoreID(posRequest);

			if(!string.IsNullOrEmpty(posRequest.ExpiryDate))
				voidRequest.ExpiryDate = posRequest.ExpiryDate;
			POSResponse posResponse = _ib.RunRequest(voidRequest);
			// Error code "247" also counts as success. Any other result throws, and
			// ProcessOpiRequest turns that into a FormatError response.
			if (!(posResponse.Decision == "A" || posResponse.ErrorCode == "247"))
				throw new Exception(ResourceStrings.Unable_To_Void_Off_Capture);

		}

		/// <summary>
		/// Decides whether a follow-on request repeats what the referenced row already did. It runs
		/// after TranslateToPOSRequest, so ChargeAmount is already the running total: a zero top-up
		/// (100.00 + 0) equals the authorized 100.00 and counts as redundant. Some mismatches void
		/// the prior transaction as a side effect before returning false.
		/// </summary>
		public bool IsRedundantTransaction(POSRequest posRequest, OpiRequest opiRequest)
		{
			if (!string.IsNullOrEmpty(opiRequest.OriginalRRN))
			{
				OpiDataRow opiDataRow = new OpiDataRow(OpiDatabase.GetLastByOriginalId(long.Parse(opiRequest.OriginalRRN)));
				if (opiDataRow.id != 0)
				{
					// Repeat pre-authorization for the same amount with nothing captured:
					// ProcessOpiRequest answers it with a made-up approval and makes no gateway
					// call.
					if (opiRequest.TransType == TransType.PreAuthorization
							&& opiDataRow.capturedAmount == 0m 
						&& opiDataRow.authorizedAmount == posRequest.ChargeAmount)
					{
						return true;
					}
					else if (opiRequest.TransType == TransType.PreAuthorization && opiDataRow.capturedAmount == 0m)
					{
						// The amount differs, so the old authorization is voided. RequestId is
						// cleared so the new request runs as a fresh authorization, not as a
						// follow-on.
						VoidPriorRequest(posRequest, opiRequest);
						posRequest.RequestId = null;
						return false;
                    }
					else if (opiRequest.TransType == TransType.SaleCompletion
							&& opiDataRow.capturedAmount != 0m
							&& opiDataRow.capturedAmount == posRequest.ChargeAmount)
					{
						return true;
					}
					else if (opiRequest.TransType == TransType.SaleCompletion && opiDataRow.capturedAmount != 0m)
					{
						// Completion with a different amount: the earlier capture is voided, and
						// RequestId is taken from the latest non-capture row so the new capture
						// applies to the original authorization.
						VoidPriorRequest(posRequest, opiRequest);
						opiDataRow = new OpiDataRow(OpiDatabase.GetLastNonCaptureByOriginalId(long.Parse(opiRequest.OriginalRRN)));
						if (opiDataRow.id != 0)
						{
							posRequest.RequestId = opiDataRow.freewayRequestId;
							if (string.IsNullOrEmpty(posRequest.Hotel_FolioNumber))
							{
								posRequest.Hotel_FolioNumber = opiDataRow.folioNumber;
							}
							if (string.IsNullOrEmpty(opiRequest.OriginalRRN))
								opiRequest.OriginalRRN = opiDataRow.originalId.ToString();
						}
						return false;
					}
					else if (opiRequest.TransType == TransType.PreAuthorization
						     || opiRequest.TransType == TransType.ManualAuthorization
						     || opiRequest.TransType == TransType.TopupAuthorization
						     || opiRequest.TransType == TransType.ReleaseAuthorization) {
						// Other authorization types are redundant only when the running total
						// already equals the authorized amount. For example, a release of 0
						// against 80.00 authorized leaves 80.00.
						if (posRequest.ChargeAmount == opiDataRow.authorizedAmount)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns null for empty input. Text with a '.' is read as a decimal in major units with
		/// invariant culture. Other text is read as an integer in minor units and divided by the
		/// currency factor.
		/// </summary>
		private decimal? TransalateStringToDecimal(string amount, CurrencyCode code)
		{
			if (string.IsNullOrEmpty(amount)) return null;
			if (amount.Contains("."))
			{
				return decimal.Parse(amount, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
			}
			else
			{
				return (decimal)int.Parse(amount) / CurrencySupport.GetValue(CurrencyMinorUnitValueLookup(code));
			}
		}

		/// <summary>
		/// MOTO maps to MOTO, the two recurring or installment MOTO kinds map to Recurring, and
		/// every other card-present value maps to unspecified.
		/// </summary>
		private CommerceType GetCommerceIndicator(CardPresent cp)
		{
			switch (cp) {
				case CardPresent.MOTO:
					return CommerceType.MOTO;

				case CardPresent.RecurringMOTO:
				case CardPresent.InstallmentMOTO:
					return CommerceType.Recurring;
				default:
					return CommerceType.unspecified;
			}
		}

		/// <summary>
		/// Builds the gateway request from an OPI request. It fills common fields, then hotel
		/// fields, then loads prior-transaction data when the request refers to one. It then picks
		/// the gateway request type by TransType. The lookup runs before the amount checks below,
		/// so follow-on amounts are already totals by then.
		/// </summary>
		private POSRequest TranslateToPOSRequest(OpiRequest opiRequest)
		{
			// Floor limit sent when there is no AuthCode. With an AuthCode, the limit is set just
			// above the charge, e.g. 0.1 above 25.00 gives 25.10.
			int MIN_STORE_FLOOR_LIMIT = -2;

			var posRequest = new POSRequest()
			{
				StoreId = OpiStoreIdOverride ?? opiRequest.SiteId,
				TerminalId = "1",
				WorkstationId = opiRequest.WSNo,
				ChargeAmount = (decimal)opiRequest.TransAmount.GetValueOrDefault() / CurrencySupport.GetValue(CurrencyMinorUnitValueLookup(opiRequest.TransCurrency)),
				TaxAmount = TransalateStringToDecimal(opiRequest.TaxAmount, opiRequest.TransCurrency),
				ClientEnvironment = OpiClientEnvironmentOverride ?? opiRequest.POSInfo,
				MerchantReferenceCode = opiRequest.SequenceNo,
				CardNumber = opiRequest.TransToken,
				CardType = "token",
				CommerceIndicator = GetCommerceIndicator(opiRequest.CardPresent),

				AllowPartial = opiRequest.PartialAuthFlag == "1" ? "Y" : "N",
				ClerkId = opiRequest.WSNo,
				InvoiceNumber = opiRequest.GuestNo,
				InvoiceDate = opiRequest.TransDateTime.ToString("u"),
				Currency = opiRequest.TransCurrency.ToString(),
				TokenType = OpiTokenType,
				ForceLegacyReceipt = true,
				SafMode = PosRequestSafMode.Forced,
				SellingSystemName = opiRequest.POSInfo,
				SellingSystemMiddlewareName = opiRequest.ProxyInfo,
			};
			//Fix the pipe characters in the store ID 
			FilterPipeFromStoreID(posRequest);
			// OPI and gateway expiry dates have their two-character pairs in opposite order, so
			// "2512" becomes "1225".
			if (!string.IsNullOrEmpty(opiRequest.ExpiryDate) && opiRequest.ExpiryDate != "XXXX")
				posRequest.ExpiryDate = opiRequest.ExpiryDate.Substring(2, 2) + opiRequest.ExpiryDate.Substring(0, 2);
			posRequest.DisableDonation = true;

			// Industry code "1" marks a hotel request. The folio (GuestNo) then goes to
			// Hotel_FolioNumber rather than InvoiceNumber, and check-in and check-out dates in
			// yyyyMMdd are re-formatted as current-culture short dates; dates that don't parse are
			// left unset.
			if (opiRequest.IndustryCode == "1")
			{
				opiRequest.IndustryCode = "1";
				posRequest.IndustryType = "hotel";
				posRequest.Hotel_RoomRate = opiRequest.RoomRate;
				// The override replaces the room rate only when the rate text is missing,
				// unparseable or zero.
				if (OpiZeroRoomRateOverride.HasValue && (!decimal.TryParse(opiRequest.RoomRate, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal rateValue) || rateValue == 0m))
					posRequest.Hotel_RoomRate = OpiZeroRoomRateOverride.Value.ToString(CultureInfo.InvariantCulture);
				DateTime tmpDate;
				if (DateTime.TryParseExact(opiRequest.CheckInDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out tmpDate))
					posRequest.Hotel_CheckInDate = tmpDate.ToString("d");
				if (DateTime.TryParseExact(opiRequest.CheckOutDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out tmpDate))
					posRequest.Hotel_CheckOutDate = tmpDate.ToString("d");
				posRequest.Hotel_FolioNumber = opiRequest.GuestNo;
				posRequest.InvoiceNumber = null;
			}

			// Prior-row lookup runs for requests with an RRN, inquiries with a sequence number,
			// requests with both folio and token, token-less refunds with a folio, and reversals
			// without an RRN. UpdatePosRequestFromOriginalRequest itself returns early unless
			// there is an RRN or the request is an inquiry or reversal with a sequence number.
			if (!string.IsNullOrEmpty(opiRequest.OriginalRRN) ||
						(opiRequest.TransType == TransType.TransInq && !string.IsNullOrEmpty(opiRequest.SequenceNo)) ||
						(!string.IsNullOrEmpty(opiRequest.GuestNo) && !string.IsNullOrEmpty(opiRequest.TransToken)) ||
						(opiRequest.TransType == TransType.Refund && !string.IsNullOrEmpty(opiRequest.GuestNo) && string.IsNullOrEmpty(opiRequest.TransToken)) ||
						(opiRequest.TransType == TransType.Reversal && string.IsNullOrEmpty(opiRequest.OriginalRRN)))
			{
				UpdatePosRequestFromOriginalRequest(posRequest, opiRequest);
			}

			if (!string.IsNullOrEmpty(opiRequest.AuthCode)) {
				posRequest.FloorLimit = posRequest.ChargeAmount + 0.1m;
			}
			else {
				posRequest.FloorLimit = MIN_STORE_FLOOR_LIMIT;
			}
			if (opiRequest.OtherAmount != null)
				posRequest.TipAmount = (decimal)opiRequest.OtherAmount.GetValueOrDefault() / CurrencySupport.GetValue(CurrencyMinorUnitValueLookup(opiRequest.TransCurrency));

			// Each OPI transaction type maps to one gateway request type. DCC is offered ("Y") on
			// new authorizations, sales and refunds only when opiDccEnabled is "true". Types not
			// listed keep the defaults set above.
			switch (opiRequest.TransType)
			{
				case TransType.PreAuthorization:
				case TransType.ManualAuthorization:
					posRequest.RequestType = POSRequestType.Authorization;
					posRequest.UseDCC = OpiDccEnabled == "true" ? "Y" : "N";
					break;
				case TransType.TopupAuthorization:
					posRequest.VerbalAuthCode = null;
					posRequest.RequestType = POSRequestType.Authorization;
					posRequest.UseDCC = OpiDccEnabled == "true" ? "Y" : "N";
					break;
				case TransType.ReleaseAuthorization:
					posRequest.VerbalAuthCode = null;
					// A release that brings the running total to zero (see
					// UpdatePosRequestFromOriginalRequest) is sent as a Void. Any other release is
					// sent as a new authorization for the reduced total.
					if (posRequest.ChargeAmount == 0.00m)
					{
						posRequest.RequestType = POSRequestType.Void;
						posRequest.AutoVoidChain = IsAuthTransType(lastTransactionDataRow.opiTransType) && opiAutoVoidAuthChain;
					}
					else
					{
						posRequest.RequestType = POSRequestType.Authorization;
						posRequest.UseDCC = OpiDccEnabled == "true" ? "Y" : "N";
					}
					break;
				case TransType.Purchase:
				case TransType.SaleAndCash:
				case TransType.SaleAdjustment:
					posRequest.RequestType = POSRequestType.AuthCapture;
					posRequest.UseDCC = OpiDccEnabled == "true" ? "Y" : "N";
					break;
				case TransType.SaleCompletion:
					{
						// With opi.performDCCOnSettlement on, a completion whose earlier
						// transaction for the same folio and token did not select DCC is offered
						// DCC at capture.
						if (ConfigurationManagerEx.GetBooleanSetting("opi.performDCCOnSettlement", false) && !string.IsNullOrEmpty(opiRequest.GuestNo) && !string.IsNullOrEmpty(opiRequest.TransToken))
						{
							System.Data.DataRow opiTransactionRow = OpiDatabase.GetLastByValues(opiRequest.GuestNo, opiRequest.TransToken);
							if (opiTransactionRow != null)
							{
								OpiDataRow opiDataRow = new OpiDataRow(opiTransactionRow);
								if (opiDataRow != null)
								{
									if (!opiDataRow.dccSelected.GetValueOrDefault(false))
									{
										posRequest.UseDCC = "Y";
									}
								}
							}
						}
						posRequest.VerbalAuthCode = null;
						posRequest.RequestType = POSRequestType.Capture;
						posRequest.TokenType = null;
					}
					break;
				case TransType.Void:
				case TransType.VoidOfRefund:
				case TransType.Reversal:
					// Only a plain Void may become a refund when the gateway reports the capture
					// as settled; void of refund and reversal may not. Without a folio,
					// InvoiceNumber is set to "1".
					if (opiRequest.TransType == TransType.Void)
					{
						posRequest.ConvertToRefundIfSettled = true;
						posRequest.SafMode = PosRequestSafMode.Forced;
					}
					if (string.IsNullOrEmpty(opiRequest.GuestNo))
					{
						posRequest.InvoiceNumber = "1";
					}
					posRequest.RequestType = POSRequestType.Void;
					break;
				case TransType.Refund:
					{
						posRequest.RequestType = POSRequestType.Refund;
						posRequest.UseDCC = OpiDccEnabled == "true" ? "Y" : "N";
						if (_supportDccRefunds && !string.IsNullOrEmpty(opiRequest.GuestNo) && !string.IsNullOrEmpty(opiRequest.TransToken))
						{
							OpiDataRow opiDataRow = new OpiDataRow(OpiDatabase.GetLastByValues(opiRequest.GuestNo, opiRequest.TransToken));
							if (opiDataRow != null && opiDataRow.dccSelected.HasValue && opiDataRow.dccSelected.Value == true)
								posRequest.UseDCC = "A";
						}
						break;
					}
				case TransType.TransInq:
					posRequest.RequestType = POSRequestType.GetLog;
					posRequest.TokenType = null;
					break;
				case TransType.GetToken:
					posRequest.RequestType = POSRequestType.GetToken;
					break;
				case TransType.GetPAN:
					posRequest.RequestType = POSRequestType.CardQuery;
					break;
				case TransType.Settlement:
					posRequest.RequestType = POSRequestType.Settlement;
					posRequest.eodLevel = ConfigurationManagerEx.GetStringSetting("Opi.EodLevel", "S");
					string eodGroupCodePart1 = ConfigurationManagerEx.GetStringSetting("Opi.EodPrefix", "");
					string eodGroupCodePart2 = ConfigurationManagerEx.GetStringSetting("Opi.EodChainCode", "");
					// EodGroupCode is prefix + chain code + the part of SiteId before the first
					// '|'; prefix "P", chain "C" and SiteId "12|X" give "PC12". A null SiteId adds
					// nothing.
					string eodGroupCodePart3 = opiRequest.SiteId?.Split('|')[0];
					posRequest.EodGroupCode = eodGroupCodePart1 + eodGroupCodePart2 + eodGroupCodePart3;
					posRequest.TokenType = null;
					break;
				case TransType.BalanceInq:
					posRequest.TokenType = null;
					break;
			}

			// Done last so it also overrides the TerminalId of settlement and token requests built
			// here.
			if (opiTerminalIsWorkstation)
			{
				posRequest.TerminalId = posRequest.WorkstationId;
			}
			return posRequest;
		}

		/// <summary>
		/// Looks up the issuer for a card prefix in the shared BIN map. Returns null when there is
		/// no map or no prefix matches.
		/// </summary>
		private string LookupIssuerName(string bin)
		{
			return BinMapManager.GetBinMap(context.Logger)?.LookupPrefix(bin)?.IssuerName;
		}

		private string LookupCardType(string bin)
		{
			return BinMapManager.GetBinMap(context.Logger)?.LookupPrefix(bin)?.CardType;
		}

		/// <summary>
		/// Swaps the first and last character pairs; it needs at least four characters.
		/// </summary>
		private string FormatExpiryDate(string expiryDate)
		{
			//MMYY -> YYMM
			return expiryDate.Substring(2, 2) + expiryDate.Substring(0, 2);
		}

		/// <summary>
		/// Builds the OPI response from the gateway reply. It echoes identifiers and gets the RRN,
		/// either by looking it up (for inquiries) or by storing a new row. On approval it sets
		/// token, entry mode, receipt, issuer and DCC fields; on decline it maps the error code.
		/// The amount goes back to integer minor units with the same currency factor used on the
		/// way in.
		/// </summary>
		private OpiResponse TranslateToOpiResponse(OpiRequest opiRequest, POSRequest posRequest, POSResponse posResponse)
		{

			OpiResponse opiResponse = new OpiResponse()
			{
				SequenceNo = opiRequest.SequenceNo,
				TransType = opiRequest.TransType,
				TransAmount = decimal.ToInt32(posResponse.ApprovedAmount * CurrencySupport.GetValue(CurrencyMinorUnitValueLookup(opiRequest.TransCurrency))),
				PAN = posResponse.MaskedLastFour,
				// Most terminals expect padded 6 char alphanumeric+'-' AuthCode
				AuthCode = posResponse.ApprovalCode?.Trim().PadRight(6,'-'),
				MerchantId = OpiStoreIdOverride ?? opiRequest.SiteId,
				TerminalId = opiRequest.WSNo,
				RespText = posResponse.Decision + "-" + posResponse.ErrorCode + " : " + posResponse.Message,
				OfflineFlag = "N"
			};

			// The gateway expiry is swapped back into OPI order, the reverse of the swap done in
			// TranslateToPOSRequest.
			if (!string.IsNullOrEmpty(posResponse.ExpiryDate))
				opiResponse.ExpiryDate = (posResponse.ExpiryDate).Substring(2, 2) + posResponse.ExpiryDate.Substring(0, 2);

			// An inquiry reuses the RRN of the stored row for that sequence number. When none is
			// found the id defaults to 0 and the RRN is "000000000000". Only other replies with a
			// request id write a new row.
			if (opiRequest.TransType == TransType.TransInq)
			{
				long iRRN = ZENLEVIO.DorneMex.Common.NullableConvert.ToInt64(OpiDatabase.GetLastBySequenceNo(long.Parse(opiRequest.SequenceNo), opiRequest.OriginalTime)?["Id"], 0);
				opiResponse.RRN = ToRRN(iRRN);
			}
			else if (!string.IsNullOrEmpty(posResponse.RequestId))
			{
				opiResponse.RRN = GetRRNFromDatabaseAdd(opiRequest, posRequest, posResponse);
			}

			// Spi.SuppressVoidPAN removes the masked PAN from void and release responses.
			if (opiRequest.TransType == TransType.Void || opiRequest.TransType == TransType.ReleaseAuthorization)
			{
				if (ConfigurationManagerEx.GetBooleanSetting("Spi.SuppressVoidPAN", false))
				{
					opiResponse.PAN = null;
				}
			}

			// A decision of "A" can still carry a non-success code: "3021" is reported as host
			// unavailable with OfflineFlag "Y", and any code other than "100" or "3021" is
			// reported as approved.
			if (posResponse.Decision == "A")
			{
				switch (posResponse.ErrorCode) {
					case "100":
						if (opiRequest.TransType == TransType.Void) {
							opiResponse.RespCode = ResponseCode.TransactionApproved;
							opiResponse.RespText = ResourceStrings.Approved;
						} else if (posRequest.ChargeAmount <= posResponse.ApprovedAmount) {
							opiResponse.RespCode = ResponseCode.TransactionApproved;
							opiResponse.RespText = ResourceStrings.Approved;

							if (posResponse.TipAmount != null)
							{
								// If the approved amount exceeds the requested amount by exactly
								// the tip the gateway reports, the tip is returned as OtherAmount.
								// Otherwise OtherAmount is the approved total minus the requested
								// amount, both in minor units.
								if (posResponse.ApprovedAmount - ((decimal)opiRequest.TransAmount.GetValueOrDefault() / CurrencySupport.GetValue(CurrencyMinorUnitValueLookup(opiRequest.TransCurrency))) == posResponse.TipAmount)
									opiResponse.OtherAmount = (decimal.ToInt32(((decimal)posResponse.TipAmount) * CurrencySupport.GetValue(CurrencyMinorUnitValueLookup(opiRequest.TransCurrency))));
								else
									opiResponse.OtherAmount = decimal.ToInt32(posResponse.ApprovedAmount * CurrencySupport.GetValue(CurrencyMinorUnitValueLookup(opiRequest.TransCurrency))) - opiRequest.TransAmount.GetValueOrDefault();
							}
						} else {
							// The gateway approved less than the charge, so the response reports a
							// partial approval.
							opiResponse.RespCode = ResponseCode.ApprovedForPartialAmount;
							opiResponse.RespText = ResourceStrings.Approved;
						}
						break;
					case "3021":
						opiResponse.RespCode = ResponseCode.HostOrSwitchUnavailable;
						opiResponse.RespText = ResourceStrings.Host_or_Switch_Unavailable;
						opiResponse.OfflineFlag = "Y";
						break;
					default:
						opiResponse.RespCode = ResponseCode.TransactionApproved;
						opiResponse.RespText = ResourceStrings.Approved;
						break;
				}

				//Add token to output if Opi Request is SaleCompletion & TransToken is present
				if (opiRequest.TransType == TransType.SaleCompletion)
				{
					// A completion echoes the token, PAN and issuer from the request, since the
					// capture reply is not used for them. Other types return the gateway's token.
					if (opiRequest.TransToken != null)
					{
						opiResponse.TransToken = opiRequest.TransToken;
						opiResponse.PAN = opiRequest.PAN;
						opiResponse.IssuerId = opiRequest.IssuerId;
					}
				}
				else
				{
					opiResponse.TransToken = posResponse.Token;
				}

				OpiEntryModeCalculator entryModeCalculator = new OpiEntryModeCalculator();

				opiResponse.EntryMode = entryModeCalculator.Calculate(posResponse);

				// For top-up and release the gateway amount is the running total built in
				// UpdatePosRequestFromOriginalRequest, so the response returns the requested
				// increment instead.
				if (opiRequest.TransType == TransType.TopupAuthorization || opiRequest.TransType == TransType.ReleaseAuthorization)
				{
					opiResponse.TransAmount = opiRequest.TransAmount;
				}

				bool generateSuccessReceipt;
				// Receipts are always printed for new authorizations and sales, never for releases
				// or tokenization. Top-ups and all other types print only when their skip setting,
				// which defaults to true, is turned off.
				switch (opiRequest.TransType)
				{
					case TransType.PreAuthorization:
					case TransType.ManualAuthorization:
					case TransType.Purchase:
					case TransType.SaleAndCash:
					case TransType.SaleAdjustment:
						generateSuccessReceipt = true;
						break;
					case TransType.TopupAuthorization:
						generateSuccessReceipt = !ConfigurationManagerEx.GetBooleanSetting("opi.skipPrintDataForTopUpAuthorization", true);
						break;
					case TransType.ReleaseAuthorization:
					case TransType.GetToken:
						generateSuccessReceipt = false;
						break;
					default:
						generateSuccessReceipt = !ConfigurationManagerEx.GetBooleanSetting("opi.skipPrintDataForSaleCompletion", true);
						break;
				}
				if (generateSuccessReceipt)
				{
					OPIPrintData opiprintData = new OPIPrintData(context, null);
					opiResponse.PrintData = opiprintData.ReturnPrintData(opiRequest, opiResponse, posResponse);
				}
				
				// Issuer and card type fall back to a BIN lookup of the masked card number. A card
				// type of "token" is treated as "credit" when choosing the issuer id.
				if (string.IsNullOrEmpty(posResponse.IssuerName))
					posResponse.IssuerName = LookupIssuerName(posResponse.MaskedCardNumber);

				if (string.IsNullOrEmpty(posResponse.CardType))
					posResponse.CardType = LookupCardType(posResponse.MaskedCardNumber);
				else if (posResponse.CardType == "token")
					posResponse.CardType = "credit";
				SetIssuerId(opiResponse, posResponse.IssuerName, posResponse.CardType, posResponse.Network);

				DCCDataTransalator dccDataTransalator = null;
				// Same DCC source rule as GetRRNFromDatabaseAdd, except that here an exchange rate
				// in the reply is what marks new DCC data.
				if (!string.IsNullOrEmpty(posResponse.ExchangeRate) || lastTransactionDataRow == null)
				{
					if (OpiDccEnabled == "true")
						dccDataTransalator = new DCCDataTransalator(posResponse);
					else
						dccDataTransalator = new DCCDataTransalator();
				}
				else
				{
					dccDataTransalator = new DCCDataTransalator(lastTransactionDataRow);
				}
				// DCCIndicator is "1" when DCC was selected and "2" when it was declined; billing
				// amount, currency and rate are sent only when it was selected.
				if (dccDataTransalator.DccSelected.HasValue)
				{
					opiResponse.DCCIndicator = dccDataTransalator.DccSelected.Value ? "1" : "2";
					if (dccDataTransalator.DccSelected.Value)
					{
						opiResponse.BillingAmount = (dccDataTransalator.ForeignAmount ?? 0m).ToString(CultureInfo.InvariantCulture);
						opiResponse.BillingCurrency = dccDataTransalator.ForeignCurrency;
						opiResponse.DCCExchangeRate = GetDccExchangeRate(dccDataTransalator.ExchangeRate);
					}
				}
			}
			else
			{
				// Maps gateway decline and error codes to OPI response codes and texts. Several
				// codes share one result, and any code not listed becomes a generic Error.
				switch (posResponse.ErrorCode)
				{
					case "3120":
						opiResponse.RespCode = ResponseCode.DeviceNotRegistered;
						opiResponse.RespText = ResourceStrings.Device_Not_Registered;
						break;
					case "3003":
						opiResponse.RespCode = ResponseCode.DeviceNotRegistered;
						opiResponse.RespText = ResourceStrings.Device_Not_Registered;
						break;
					case "3029":
						opiResponse.RespCode = ResponseCode.DeviceNotRegistered;
						opiResponse.RespText = ResourceStrings.Device_Not_Registered;
						break;
					case "3022":
					case "3042":
					case "3052":
						opiResponse.RespCode = ResponseCode.HostOrSwitchUnavailable;
						opiResponse.RespText = ResourceStrings.Host_or_Switch_Unavailable;
						break;
					case "3133":
						opiResponse.RespCode = ResponseCode.UserCancel;
						opiResponse.RespText = ResourceStrings.User_Cancel;
						break;
					case "3134":
						opiResponse.RespCode = ResponseCode.ReadCardError;
						opiResponse.RespText = ResourceStrings.Read_Card_Error;
						break;
					case "101":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "102":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "103":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "104":
						opiResponse.RespCode = ResponseCode.DuplicateTransaction;
						opiResponse.RespText = ResourceStrings.Duplicate_Transaction;
						break;
					case "111":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "112":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "150":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "151":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "152":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "153":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "154":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "161":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "201":
						opiResponse.RespCode = ResponseCode.ReferToIssuer;
						opiResponse.RespText = ResourceStrings.Refer_To_Issuer;
						break;
					case "202":
						opiResponse.RespCode = ResponseCode.ExpiredCard;
						opiResponse.RespText = ResourceStrings.Expired_Card;
						break;
					case "203":
						opiResponse.RespCode = ResponseCode.ReferToIssuerSpecial;
						opiResponse.RespText = ResourceStrings.Refer_To_Issuer_Special;
						break;
					case "204":
						opiResponse.RespCode = ResponseCode.InsufficientFunds;
						opiResponse.RespText = ResourceStrings.Insufficient_Funds;
						break;
					case "205":
						opiResponse.RespCode = ResponseCode.LostCard;
						opiResponse.RespText = ResourceStrings.Lost_Card;
						break;
					case "206":
						opiResponse.RespCode = ResponseCode.StolenCard;
						opiResponse.RespText = ResourceStrings.Stolen_Card;
						break;
					case "207":
						opiResponse.RespCode = ResponseCode.HostOrSwitchUnavailable;
						opiResponse.RespText = ResourceStrings.Host_or_Switch_Unavailable;
						break;
					case "208":
						opiResponse.RespCode = ResponseCode.FunctionNotSupported;
						opiResponse.RespText = ResourceStrings.Function_Not_Supported;
						break;
					case "209":
						opiResponse.RespCode = ResponseCode.IncorrectPIN;
						opiResponse.RespText = ResourceStrings.Incorrect_PIN;
						break;
					case "210":
						opiResponse.RespCode = ResponseCode.ExceedsWithdrawalLimit;
						opiResponse.RespText = ResourceStrings.Exceeds_Withdrawal_Limit;
						break;
					case "211":
						opiResponse.RespCode = ResponseCode.CVVValidationError;
						opiResponse.RespText = ResourceStrings.CVV_Validation_Error;
						break;
					case "212":
						opiResponse.RespCode = ResponseCode.IncorrectPIN;
						opiResponse.RespText = ResourceStrings.Incorrect_PIN;
						break;
					case "213":
						opiResponse.RespCode = ResponseCode.InvalidTransaction;
						opiResponse.RespText = ResourceStrings.Invalid_Transaction;
						break;
					case "214":
						opiResponse.RespCode = ResponseCode.InvalidCardNumber;
						opiResponse.RespText = ResourceStrings.Invalid_Card_Number;
						break;
					case "220":
						opiResponse.RespCode = ResponseCode.ReferToIssuer;
						opiResponse.RespText = ResourceStrings.Refer_To_Issuer;
						break;
					case "221":
						opiResponse.RespCode = ResponseCode.ReferToIssuer;
						opiResponse.RespText = ResourceStrings.Refer_To_Issuer;
						break;
					case "222":
						opiResponse.RespCode = ResponseCode.ReferToIssuer;
						opiResponse.RespText = ResourceStrings.Refer_To_Issuer;
						break;
					case "229":
						opiResponse.RespCode = ResponseCode.SystemError;
						opiResponse.RespText = ResourceStrings.System_Error;
						break;
					case "231":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "232":
						opiResponse.RespCode = ResponseCode.SystemError;
						opiResponse.RespText = ResourceStrings.System_Error;
						break;
					case "233":
						opiResponse.RespCode = ResponseCode.InvalidTransaction;
						opiResponse.RespText = ResourceStrings.Invalid_Transaction;
						break;
					case "234":
						opiResponse.RespCode = ResponseCode.SystemError;
						opiResponse.RespText = ResourceStrings.System_Error;
						break;
					case "235":
						opiResponse.RespCode = ResponseCode.ReferToIssuer;
						opiResponse.RespText = ResourceStrings.Refer_To_Issuer;
						break;
					case "236":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "237":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "238":
						opiResponse.RespCode = ResponseCode.AlreadyPaid;
						opiResponse.RespText = ResourceStrings.Already_Paid;
						break;
					case "239":
						opiResponse.RespCode = ResponseCode.ReferToIssuer;
						opiResponse.RespText = ResourceStrings.Refer_To_Issuer;
						break;
					case "241":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "242":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					// The already-settled code is also shown as AlreadyPaid in the response, even
					// when ProcessOpiRequest has already retried it as a refund and got this code
					// again.
					case FreewayResponseCode_TransAlreadySettled:
						opiResponse.RespCode = ResponseCode.AlreadyPaid;
						opiResponse.RespText = ResourceStrings.Already_Paid;
						break;
					case "245":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "246":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "247":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "248":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "250":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "251":
						opiResponse.RespCode = ResponseCode.InvalidTransaction;
						opiResponse.RespText = ResourceStrings.Invalid_Transaction;
						break;
					case "252":
						opiResponse.RespCode = ResponseCode.HostOrSwitchUnavailable;
						opiResponse.RespText = ResourceStrings.Host_or_Switch_Unavailable;
						break;
					case "253":
						opiResponse.RespCode = ResponseCode.InvalidTransaction;
						opiResponse.RespText = ResourceStrings.Invalid_Transaction;
						break;
					case "254":
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
					case "3035":
						opiResponse.RespCode = ResponseCode.FunctionNotSupported;
						opiResponse.RespText = ResourceStrings.Function_Not_Supported;
						break;
					default:
						opiResponse.RespCode = ResponseCode.Error;
						opiResponse.RespText = ResourceStrings.Error;
						break;
				}
			}

			// This setting defaults to true. When it is false, top-up and completion responses
			// drop PAN and expiry, and their issuer is set to Unknown.
			if (!ConfigurationManagerEx.GetBooleanSetting("opi.returnExtraFollowOnResponseFields", true))
			{
				if (opiRequest.TransType == TransType.TopupAuthorization || opiRequest.TransType == TransType.SaleCompletion)
				{
					opiResponse.PAN = null;
					opiResponse.ExpiryDate = null;
					opiResponse.IssuerId = IssuerId.Unknown;
				}
			}

			return opiResponse;
		}

		/// <summary>
		/// Converts a decimal rate string into its decimal-place count followed by the digits,
		/// cutting the string to 10 characters first. For example "1.2345" gives 4 then "12345", so
		/// "412345".
		/// </summary>
		private string GetDccExchangeRate(string exchangeRate)
		{
			if (string.IsNullOrEmpty(exchangeRate)) return exchangeRate;
			if (exchangeRate.Length > 10)
			{
				exchangeRate = exchangeRate.Substring(0, 10);
			}
			int decimalPos = exchangeRate.IndexOf('.');
			return (exchangeRate.Length - decimalPos - 1) + exchangeRate.Substring(0, decimalPos) + exchangeRate.Substring(decimalPos + 1);
		}

		/// <summary>
		/// Bit flags built up across the cards of one token request. TranslateToOpiResponse reads
		/// the combination to choose the overall response code.
		/// </summary>
		[Flags]
		private enum TokenFailureState
		{
			NoTransactionsRan = 0,
			TransactionIsOk = 1,
			OfflineFailure = 2,
			OtherError = 4
		}
		/// <summary>
		/// Result of one detokenization: the card entry to return, plus whether the failure came
		/// from a network error.
		/// </summary>
		public class OpiTokenResponseContainer
		{
			public OpiTokenResponseCardInfo TokenResponse;
			public bool offline = false;
		}
		/// <summary>
		/// Either a stored gateway reply to translate, or a finished OPI response to send back as
		/// it is; the other field stays null.
		/// </summary>
		public class OpiResponseContainer
		{
			public POSResponse posResponse;
			public OpiResponse opiResponse;
		}

		/// <summary>
		/// Decrypts one card entry's token to a PAN and expiry through TardisManager, and sets the
		/// issuer from a BIN lookup of the PAN. An entry without a token comes back with only its
		/// Record set, which ProcessOpiTokenRequest counts as a failure.
		/// </summary>
		internal OpiTokenResponseContainer RunTardisRequest(OpiTokenRequest opiTokenRequest, OpiTokenRequestCardInfo opiTokenRequestCardInfo)
		{
			OpiTokenResponseCardInfo tokenResponse = new OpiTokenResponseCardInfo();
			tokenResponse.Record = opiTokenRequestCardInfo.Record;

			OpiTokenResponseContainer orc = new OpiTokenResponseContainer();
			orc.TokenResponse = tokenResponse;
			if (!string.IsNullOrEmpty(opiTokenRequestCardInfo.TransToken))
			{
				var tardisRequest = new TardisDecryptRequest
				{
					ClientId = "",
					StoreId = OpiStoreIdOverride ?? opiTokenRequest.SiteId,
					TerminalId = "1",
					Token = opiTokenRequestCardInfo.TransToken,
					ReferenceId = opiTokenRequest.SequenceNo
				};

				IMarshaStateInfo stateInfo = null;
				// When MPC lookup is on, store and terminal come from the mapping for the site,
				// replacing the override and the fixed "1".
				if (_enableMpcLookup)
				{
					stateInfo = _mpcMapper.GetMPCMapping(context.Logger, null, opiTokenRequest.SiteId, null, null);
					tardisRequest.StoreId = stateInfo.StoreId;
					tardisRequest.TerminalId = stateInfo.TerminalId;
				}

				// Only the part of StoreId before the first '|' is kept: "123|ABC" becomes "123".
				if (tardisRequest.StoreId != null)
				{
					//Filter in case we get a pipe character 
					int pipeIndex = tardisRequest.StoreId.IndexOf("|");
					if (pipeIndex >= 0)
					{
						tardisRequest.StoreId = tardisRequest.StoreId.Substring(0, pipeIndex);
					}
				}

				try
				{
					TardisManager tardisManager = new TardisManager(new TardisServiceParameters()
					{
						ServiceUrl = ConfigurationManagerEx.GetStringSetting("decryptionServiceUrl", ""),
						KeyContainerName = "FCCTardisKey",
						ValidationPassword = "Encypted Value"
					});
					TardisResponse tardisResponse = tardisManager.DecryptToken(tardisRequest);
					if (_enableMpcLookup)
						_mpcMapper.HandleResponse(tardisResponse.reasonCode, stateInfo);
					// Any reason code other than "100" is turned into an exception, so the general
					// handler below logs it.
					if (tardisResponse.reasonCode != "100")
						throw new Exception(string.Format("Token decryption failure: F{0}: {1}", tardisResponse.reasonCode, tardisResponse.responseMessage));
					TardisResponseData tardisReponseData = tardisResponse.responseData;
					tokenResponse.PAN = tardisReponseData.accountNumber;
					// The OPI expiry is YYMM built from the decrypted year and month: year 2027
					// and month 3 give "2703".
					tokenResponse.ExpiryDate = (tardisReponseData.expYear % 100).ToString("00") + tardisReponseData.expMonth.ToString("00");
					var issuerName = LookupIssuerName(tokenResponse.PAN);
					var cardType = LookupCardType(tokenResponse.PAN);
					SetIssuerId(tokenResponse, issuerName, cardType, null);
				}
				catch (System.Net.WebException webException)
				{
					// A network failure is marked offline, so the caller reports host unavailable
					// rather than an invalid transaction.
					orc.offline = true;
					context.entry.LogMessage(webException);
				}
				catch (Exception ex)
				{
					// With OPISupportFakeDetokenization on, any non-network failure still returns
					// fixed placeholder card data with an expiry one year from now and the VISA
					// issuer. The caller then counts the entry as a success.
					if (OPISupportFakeDetokenization)
					{
						orc.TokenResponse.PAN = "4444333322221111";
						orc.TokenResponse.ExpiryDate = DateTime.Now.AddYears(1).ToString("yyMM");
						orc.TokenResponse.IssuerId = IssuerId.VISA;
					}

					context.entry.LogMessage(ex);
				}
			}
			return orc;
		}

		/// <summary>
		/// Builds a gateway GetToken request for one card entry, using the PAN if present and
		/// otherwise the existing token. The request's TokenType, when given, takes precedence over
		/// the configured one.
		/// </summary>
		private POSRequest TranslateToPOSRequest(OpiTokenRequest opiTokenRequest, OpiTokenRequestCardInfo opiTokenRequestCardInfo)
		{
			POSRequest posRequest = new POSRequest()
			{
				StoreId = OpiStoreIdOverride ?? opiTokenRequest.SiteId,
				TerminalId = "1",
				ClientEnvironment = OpiClientEnvironmentOverride ?? opiTokenRequest.POSInfo,
				CardNumber = opiTokenRequestCardInfo.PAN ?? opiTokenRequestCardInfo.TransToken,
				RequestType = POSRequestType.GetToken,
				TokenType = opiTokenRequest.TokenType != null ? opiTokenRequest.TokenType : OpiTokenType,
				SellingSystemName = opiTokenRequest.ProxyInfo,
				SellingSystemMiddlewareName = opiTokenRequest.POSInfo
			};

			posRequest.CardType = opiTokenRequest.PANType;

			//Fix the pipe characters in the store ID 
			FilterPipeFromStoreID(posRequest);

			// A given expiry is swapped into gateway order. Without one, the dynamic-expiry
			// setting is sent instead, and it may be null.
			if (!string.IsNullOrEmpty(opiTokenRequestCardInfo.ExpiryDate))
				posRequest.ExpiryDate = (opiTokenRequestCardInfo.ExpiryDate).Substring(2, 2) + opiTokenRequestCardInfo.ExpiryDate.Substring(0, 2);
			else
				posRequest.TokenDynExp = OpiDynamicTokenExp;

			return posRequest;
		}

		/// <summary>
		/// Answers a transaction inquiry from the stored row for its sequence number. A found row
		/// gives back its saved gateway reply. With no row and nothing in flight the result is
		/// decision "E", which maps to an error response. A request still in flight gets an
		/// in-progress response.
		/// </summary>
		private OpiResponseContainer GetPosResponseFromOpiTableForTransInq(OpiRequest opiRequest)
		{
			OpiResponseContainer orc = new OpiResponseContainer();
			if (opiRequest.TransType == TransType.TransInq && !string.IsNullOrEmpty(opiRequest.SequenceNo))
			{
				OpiDataRow opiRow = new OpiDataRow(OpiDatabase.GetLastBySequenceNo(long.Parse(opiRequest.SequenceNo), opiRequest.OriginalTime));
				if (opiRow.id != 0)
				{
					orc.posResponse = (POSResponse)Mtxs2.DeserializeXml(opiRow.posResponse);
				}
				else if (!OpiDatabase.CheckRequestInFlight(long.Parse(opiRequest.SequenceNo)))
				{
					// Decision "E" with no error code falls through to the default Error mapping
					// in TranslateToOpiResponse.
					orc.posResponse = new POSResponse() { Decision = "E" };
				}
				else
				{
					orc.opiResponse = new OpiResponse();
					orc.opiResponse.RespCode = ResponseCode.RequestInProgress;
					orc.opiResponse.RespText = ResourceStrings.Request_In_Progress;
					orc.opiResponse.TransType = TransType.TransInq;
					orc.opiResponse.SequenceNo = opiRequest.SequenceNo;
				}
			}
			return orc;
		}

        /// <summary>
        /// Built-in issuer table used when no issuer-id map is loaded. The issuer name decides,
        /// with "debit" choosing the debit variant for Mastercard, Visa and UnionPay. The network
        /// is used only when the issuer name is empty, and anything unmatched is Unknown.
        /// </summary>
        private static IssuerId TranslateToOpiIssuerId(string IssuerName, string CardType, string Network) {
            if (!string.IsNullOrEmpty(IssuerName))
            {
                switch (IssuerName)
                {
                    case "DINERSCLUB":
                        return IssuerId.DinersClub;
                    case "MASTERCARD":
                        if (CardType == "debit")
                        {
                            return IssuerId.MasterCardDebit;
                        }
                        else
                        {
                            return IssuerId.MasterCard;
                        }
                    case "AMEX":
                        return IssuerId.AmericanExpress;
                    case "JCB":
                        return IssuerId.JCB;
                    case "VISA":
                        if (CardType == "debit")
                        {
                            return IssuerId.VISADebit;
                        }
                        else
                        {
                            return IssuerId.VISA;
                        }
                    case "DISCOVER":
                        return IssuerId.Discover;
                    case "CHINAUNIONPAY":
                    case "UNIONPAY":
                        if (CardType == "debit")
                        {
                            return IssuerId.CUPDebit;
                        }
                        else
                        {
                            return IssuerId.CUP;
                        }
                    default:
                        return IssuerId.Unknown;
                }
            }
            else if (!string.IsNullOrEmpty(Network))
            {
                switch (Network)
                {
                    case "WECHAT":
                        return IssuerId.WeChatPay;
                    case "PAYPAL":
                        return IssuerId.PayPal;
                    case "ALIPAY":
                        return IssuerId.AliPay;
                    default:
                        return IssuerId.Unknown;
                }
            }
            return IssuerId.Unknown;
        }

        /// <summary>
        /// Walks the configured rules in ascending priority and returns the ID of the first match,
        /// or Unknown if none match. An empty field in a rule matches any value, and filled fields
        /// must match exactly, case-sensitively.
        /// </summary>
        private static IssuerId GetOpiIssuerIDbasedonMap(string IssuerName, string cardType, string Network) {
            IssuerId issued_id = IssuerId.Unknown;
            if (opi_issuerId_map != null) {
                foreach (KeyValuePair<int, OPIIssuerIDMapElement> entry in opi_issuerId_map) {
                    if (!string.IsNullOrEmpty(entry.Value.IssuerName) && !entry.Value.IssuerName.Equals(IssuerName))
                        continue;
                    if (!string.IsNullOrEmpty(entry.Value.Network) && !entry.Value.Network.Equals(Network))
                        continue;
                    if (!string.IsNullOrEmpty(entry.Value.CardType) && !entry.Value.CardType.Equals(cardType))
                        continue;
                    issued_id = entry.Value.ID;
                    break;
                }
            }
            return issued_id;
        }

        /// <summary>
        /// Picks the issuer id from the configured map when one is loaded, otherwise from the
        /// built-in table. Unknown is written only when returnUnknownIssuer is on, so by default an
        /// unmatched issuer leaves the field as it was. Returns whether the field was written.
        /// </summary>
        private static bool SetIssuerId(IOpiIssuerId response, string IssuerName, string CardType, string Network) {
            IssuerId issued_id = IssuerId.Unknown;
            if (opi_issuerId_map == null) {
                issued_id = TranslateToOpiIssuerId(IssuerName, CardType, Network);
            } else {
                issued_id = GetOpiIssuerIDbasedonMap(IssuerName, CardType, Network);
            }
            if (issued_id != IssuerId.Unknown || ConfigurationManagerEx.GetBooleanSetting("returnUnknownIssuer", false))
            {
                response.IssuerId = issued_id;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the overall token response around all collected card entries and chooses the code
        /// from the flags. With no card processed the request is invalid; only successes give
        /// Approved; successes plus any failure give partial approval; with no success, OtherError
        /// gives invalid and OfflineFailure alone gives host unavailable.
        /// </summary>
        private OpiTokenResponse TranslateToOpiResponse(OpiTokenRequest opiTokenRequest, List<OpiTokenResponseCardInfo> opiTokenResponseCardInfo, TokenFailureState tokenResponse)
		{
			OpiTokenResponse OpiTokenResponse = new OpiTokenResponse()
			{
				SequenceNo = opiTokenRequest.SequenceNo,
				TransType = opiTokenRequest.TransType,
				CardInfo = opiTokenResponseCardInfo.ToArray()
			};

			if (tokenResponse == TokenFailureState.NoTransactionsRan)
			{
				OpiTokenResponse.RespCode = ResponseCode.InvalidTransaction;
				OpiTokenResponse.RespText = ResourceStrings.Invalid_Transaction;
			}
			else if ((tokenResponse & TokenFailureState.TransactionIsOk) == TokenFailureState.TransactionIsOk)
			{
				// Equality, not the mask test, decides full approval. For example, TransactionIsOk
				// | OfflineFailure (value 3) is reported as partial.
				if (tokenResponse == TokenFailureState.TransactionIsOk)
				{
					OpiTokenResponse.RespCode = ResponseCode.TransactionApproved;
					OpiTokenResponse.RespText = ResourceStrings.Approved;
				}
				else
				{
					OpiTokenResponse.RespCode = ResponseCode.ApprovedForPartialAmount;
					OpiTokenResponse.RespText = ResourceStrings.Approved_For_Partial_Amount;
				}
			}
			else if ((tokenResponse & TokenFailureState.OtherError) == TokenFailureState.OtherError)
			{
				OpiTokenResponse.RespCode = ResponseCode.InvalidTransaction;
				OpiTokenResponse.RespText = ResourceStrings.Invalid_Transaction;
			}
			else
			{
				OpiTokenResponse.RespCode = ResponseCode.HostOrSwitchUnavailable;
				OpiTokenResponse.RespText = ResourceStrings.Host_or_Switch_Unavailable;
			}
			return OpiTokenResponse;
		}

		/// <summary>
		/// True for pre-, manual and top-up authorization only; release is not included. Enum.Parse
		/// needs the stored name of a TransType value.
		/// </summary>
		private static bool IsAuthTransType(string transTypeString)
		{
			TransType transtype = (TransType)Enum.Parse(typeof(TransType), transTypeString);

			switch (transtype)
			{
				case TransType.PreAuthorization:
				case TransType.ManualAuthorization:
				case TransType.TopupAuthorization:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Builds the response entry for one tokenized card from the gateway reply. It keeps the
		/// request's Record, uses the same issuer fallbacks as TranslateToOpiResponse and sets
		/// IssuerIdOverride from returnUnknownIssuer.
		/// </summary>
		private OpiTokenResponseCardInfo TranslateToOpiTokenResponseCardInfo(OpiTokenRequestCardInfo opiTokenRequestCardInfo, POSResponse posResponse)
		{
			OpiTokenResponseCardInfo opiTokenResponseCardInfo = new OpiTokenResponseCardInfo
			{
                IssuerIdOverride = ConfigurationManagerEx.GetBooleanSetting("returnUnknownIssuer", false)
            };
			// The masked number is upper-cased, so any letters in it are returned in capitals.
			opiTokenResponseCardInfo.PAN = posResponse.MaskedLastFour?.ToUpper();
			opiTokenResponseCardInfo.Record = opiTokenRequestCardInfo.Record;
			opiTokenResponseCardInfo.TransToken = posResponse.Token;
			if (string.IsNullOrEmpty(posResponse.IssuerName))
				posResponse.IssuerName = LookupIssuerName(posResponse.MaskedCardNumber);

			if (string.IsNullOrEmpty(posResponse.CardType))
				posResponse.CardType = LookupCardType(posResponse.MaskedCardNumber);
			else if (posResponse.CardType == "token")
				posResponse.CardType = "credit";
			SetIssuerId(opiTokenResponseCardInfo, posResponse.IssuerName, posResponse.CardType, posResponse.Network);
			return opiTokenResponseCardInfo;
		}

		/// <summary>
		/// Process an Opi Token Request
		/// </summary>
		/// <param name="opiTokenRequest">The deserialized token request from the PMS.</param>
		/// <param name="message">The XML body of the SOAP request from the PMS.</param>
		/// <returns>An XML string representing the response to the PMS.</returns>
		internal string ProcessOpiTokenRequest(OpiTokenRequest opiTokenRequest, object message)
		{
			// Each card entry is processed in turn, and its outcome is OR-ed into a single flag
			// set. A request type other than bulk tokenization or PAN lookup stops at the first
			// entry with a FormatError response. Any exception becomes a FormatError response
			// carrying the exception message.
			try
			{
				LogMaskedOpiTokenRequest(message);

				List<OpiTokenResponseCardInfo> opiTokenResponseCardInfo = new List<OpiTokenResponseCardInfo>();

				POSResponse posResponse = new POSResponse();
				// Stays NoTransactionsRan when CardInfo is empty, which gives an
				// invalid-transaction response.
				TokenFailureState tokenResponse = TokenFailureState.NoTransactionsRan;
				foreach (OpiTokenRequestCardInfo opiTokenRequestCardInfo in opiTokenRequest.CardInfo)
				{
					if (opiTokenRequest.TransType == TransType.GetTokenBulk)
					{
						POSRequest posRequest = TranslateToPOSRequest(opiTokenRequest, opiTokenRequestCardInfo);

						posResponse = _ib.RunRequest(posRequest);
						if (posResponse.Decision == "A")
						{
							opiTokenResponseCardInfo.Add(TranslateToOpiTokenResponseCardInfo(opiTokenRequestCardInfo, posResponse));
							tokenResponse |= TokenFailureState.TransactionIsOk;
						}
						else
						{
							if (DisplayEmptyCardInfo == "true")
								opiTokenResponseCardInfo.Add(TranslateToOpiTokenResponseCardInfo(opiTokenRequestCardInfo, posResponse));

							// For bulk tokenization, a failure is recorded only while no failure
							// has been recorded yet. A failure after an approval is still
							// recorded. Error code 3027 counts as offline, and every
							// other code counts as an error.
							if ((tokenResponse & (TokenFailureState.OfflineFailure | TokenFailureState.OtherError)) == TokenFailureState.NoTransactionsRan) { 
								if (posResponse.ErrorCode == "3027") {
									tokenResponse |= TokenFailureState.OfflineFailure;
								}
								else {
									tokenResponse |= TokenFailureState.OtherError;
								}
							}
						}
					}
					else if (opiTokenRequest.TransType == TransType.GetPAN)
					{
						// Unlike the bulk branch, every PAN-lookup failure adds its flag, so a mix
						// of offline and other failures can be recorded, and OtherError takes
						// precedence over offline in the result.
						OpiTokenResponseContainer orc = RunTardisRequest(opiTokenRequest, opiTokenRequestCardInfo);


						if (!string.IsNullOrEmpty(orc.TokenResponse.PAN))
						{
							opiTokenResponseCardInfo.Add(orc.TokenResponse);
							tokenResponse |= TokenFailureState.TransactionIsOk;
						}
						else
						{
							if (DisplayEmptyCardInfo == "true")
								opiTokenResponseCardInfo.Add(orc.TokenResponse);
							if (orc.offline == true) {
								tokenResponse |= TokenFailureState.OfflineFailure;
							}
							else {
								tokenResponse |= TokenFailureState.OtherError;
							}
						}
					}
					else
					{
						return OpiTokenResponseLogAndReturnFormatError(null);
					}
				}

				OpiTokenResponse OpiTokenResponse = TranslateToOpiResponse(opiTokenRequest, opiTokenResponseCardInfo, tokenResponse);

				// Serialized before logging because LogMaskedOpiTokenResponse masks the card
				// entries in place. Swapping these two calls would send masked PANs and tokens
				// back.
				var result = Serialize(OpiTokenResponse);

				LogMaskedOpiTokenResponse(OpiTokenResponse);

				return result;
			}
			catch (Exception fe)
			{
				try
				{
					context.entry.LogMessage(fe);
				}
				catch (Exception)
				{ }

				return OpiTokenResponseLogAndReturnFormatError(fe.Message);
			}
		}

		/// <summary>
		/// Process an Opi Request
		/// </summary>
		/// <param name="opiRequest">The deserialized request from the PMS.</param>
		/// <returns>An XML string representing the response to the PMS.</returns>
		internal string ProcessOpiRequest(OpiRequest opiRequest)
		{
			// Logs the request, marks it in flight, fills a missing refund token, builds the
			// gateway request, and then gets a reply: made up for redundant requests, read from
			// the database for inquiries, or from the gateway. A Void rejected as already settled
			// is retried as a refund before the reply is translated and serialized.
			try
			{
				LogMaskedOpiMessage(opiRequest);
				// Inquiries and voids are not registered with BeginRequest, so only other requests
				// appear in flight when GetPosResponseFromOpiTableForTransInq checks
				// CheckRequestInFlight.
				if (opiRequest.TransType != TransType.TransInq && opiRequest.TransType != TransType.Void)
				{
					OpiDatabase.BeginRequest(long.Parse(opiRequest.SequenceNo));
				}
				// Must come before TranslateToPOSRequest, which copies TransToken into CardNumber.
				if (opiRequest.TransType == TransType.Refund && string.IsNullOrEmpty(opiRequest.TransToken) && !string.IsNullOrEmpty(opiRequest.GuestNo))
				{
					LookupTokenByFolioNumber(opiRequest);
				}

				POSRequest posRequest = TranslateToPOSRequest(opiRequest);

				POSResponse posResponse;
				// A redundant request gets a made-up approval for the current charge, with no
				// gateway call. TranslateToOpiResponse still stores a row only when the reply has
				// a RequestId, and this one has none.
				if (IsRedundantTransaction(posRequest, opiRequest))
				{
					posResponse = new POSResponse()
					{
						Decision = "A",
						ErrorCode = "100",
						Message = ResourceStrings.Redundant_Transaction,
						ApprovalCode = "99999",
						ApprovedAmount = posRequest.ChargeAmount ?? 0.00m
					};
				}
				else if (opiRequest.TransType == TransType.TransInq)
				{
					// When the inquiry finds the request still in flight, the prepared in-progress
					// response is returned directly and skips translation.
					OpiResponseContainer orc = GetPosResponseFromOpiTableForTransInq(opiRequest);

					if (orc.posResponse != null)
					{
						posResponse = orc.posResponse;
					}
					else
					{
						var r = Serialize(orc.opiResponse);
						LogMaskedOpiMessage(orc.opiResponse);
						return r;
					}
				}
				else
				{
					posResponse = _ib.RunRequest(posRequest);
				}

				// ConvertToRefundIfSettled is set only for Void, so only voids are retried. The
				// request is rebuilt as a Refund, including a new prior-row lookup, and sent
				// again.
				if (posResponse.ErrorCode == FreewayResponseCode_TransAlreadySettled && posRequest.ConvertToRefundIfSettled)
				{
					context.entry.LogMessage("fixup", "Converting Void(08) for settled capture to Refund(03)", false, true);
					TransType beforeConversion = opiRequest.TransType;
					opiRequest.TransType = TransType.Refund;
					posRequest = TranslateToPOSRequest(opiRequest);
					posResponse = _ib.RunRequest(posRequest);
					// TransType is restored so the response still echoes the Void the system sent,
					// while amounts and RRN come from the refund.
					opiRequest.TransType = beforeConversion;
				}

				var opiResponse = TranslateToOpiResponse(opiRequest, posRequest, posResponse);

				var result = Serialize(opiResponse);

				LogMaskedOpiMessage(opiResponse);

				return result;
			}
			catch (Exception fe)
			{
				try
				{
					context.entry.LogMessage(fe);
				}
				catch (Exception)
				{ }

				return OpiResponseLogAndReturnFormatError(opiRequest, fe.Message);
			}
		}

		/// <summary>
		/// Returns and logs a token response with only FormatError and the given text. SequenceNo
		/// and card entries are left unset.
		/// </summary>
		internal string OpiTokenResponseLogAndReturnFormatError(string RespText)
		{
			var opiTokenResponse = new OpiTokenResponse
			{
				RespCode = ResponseCode.FormatError,
				RespText = RespText
			};
			var t = Serialize(opiTokenResponse);
			context.entry.LogMessage("opiTokenResponse", t, false, true);
			return t;
		}

		/// <summary>
		/// Returns a FormatError OPI response with the given text; the request argument is not used
		/// in building it.
		/// </summary>
		internal string OpiResponseLogAndReturnFormatError(object request, string RespText)
		{
			var opiResponse = new OpiResponse
			{
				RespCode = ResponseCode.FormatError,
				RespText = RespText
			};
			var r = Serialize(opiResponse);
			LogMaskedOpiMessage(opiResponse);
			return r;
		}

		/// <summary>
		/// Business Rules Implementation for handling an Opi Request.
		/// </summary>
		/// <param name="message">The XML body of the SOAP request from the PMS.</param>
		/// <returns>An XML string representing the response to the PMS.</returns>
		internal string DoIt(object message)
		{
			// input stays null if deserialization throws, and the error response is then built
			// without it.
			object input = null;
			try
			{
				input = Mtxs.DeserializeXml(message.ToString());

				// Exact type checks on the deserialized root select the handler. Any other type
				// from the serializer gets a FormatError with no text.
				if (input.GetType() == typeof(OpiRequest))
				{
					return (ProcessOpiRequest((OpiRequest)input));
				}
				if (input.GetType() == typeof(OpiTokenRequest))
				{
					return (ProcessOpiTokenRequest((OpiTokenRequest)input, message));
				}

				return OpiResponseLogAndReturnFormatError(input, null);
			}
			catch (Exception fe)
			{
				// Logging failures are ignored so that a serialized error response is still
				// returned.
				try
				{
					context.entry.LogMessage(fe);
				}
				catch (Exception)
				{
				}
				return OpiResponseLogAndReturnFormatError(input, fe.Message);
			}
		}

		/// <summary>
		/// Keeps only the part of StoreId before the first '|', changing the request in place and
		/// returning it. "123|ABC" becomes "123", and a null or pipe-free StoreId is left
		/// unchanged.
		/// </summary>
		private POSRequest FilterPipeFromStoreID(POSRequest req)
		{
			//Filter out pipe case (VAN-2186)
			if (req.StoreId != null)
			{
				int pipe_index = req.StoreId.IndexOf("|");
				if (pipe_index >= 0)
				{
					req.StoreId = req.StoreId.Substring(0, pipe_index);
				}
			}
			return req;
		}

	}
}
