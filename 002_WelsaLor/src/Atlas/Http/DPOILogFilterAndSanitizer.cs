/*
 * Masks payment-credential and personal fields in the XML bodies of certain POI requests and
 * responses before they are written to the HTTP debug log. Each method compares the request path
 * exactly (ordinal and case-sensitive) to a known endpoint. On a match it deserializes the body
 * into its message type, overwrites sensitive strings in place, and serializes the object back to
 * XML. Other paths, or a path whose masking is turned off, get the original string back untouched.
 * Two switches read once from configuration decide which groups of request fields are masked.
 */
using System.Text;
using System.Xml.Serialization;
using MsrLib.Logging;
using WelsaLor;
using WelsaLor.GiftCardUtilities.ValueLink;
using WelsaLor.TransFlow;
using WelsaLor.TransFlow.Events;
using WelsaLor.Utilities;

namespace Atlas.Http
{
    /// <summary>
    /// Stateless apart from the two static flags, so its methods can be called from many request
    /// threads at once.
    /// </summary>
    class DPOILogFilterAndSanitizer
    {
        #region Members

        /// <summary>
        /// Gates masking of terminal identifiers and check banking data in beginPayment requests.
        /// </summary>
        private static readonly bool _maskCredentials;
        /// <summary>
        /// Gates masking of billing name, address, licence and phone fields in beginPayment, and
        /// card name and PAN in waitEvent responses.
        /// </summary>
        private static readonly bool _maskPersonallyIdentifiableInfo;

        #endregion

        #region Constructors

        /// <summary>
        /// Runs once, before the first call to either method, so a change to these settings takes
        /// effect only after a restart.
        /// </summary>
        static DPOILogFilterAndSanitizer()
        {
            _maskCredentials = ConfigurationManagerEx.GetBooleanSetting("maskCredentials", true);
            _maskPersonallyIdentifiableInfo = ConfigurationManagerEx.GetBooleanSetting("maskPersonallyIdentifiableInfo", true);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the XML unchanged unless the path is exactly "/poi/beginPayment" and at least
        /// one flag is on. A body that is not a valid BeginPaymentRequest makes Deserialize throw,
        /// and that exception reaches the caller.
        /// </summary>
        public static string SantizedUnknownXML(string requestURI, string xmlString)
        {
            if ((_maskCredentials || _maskPersonallyIdentifiableInfo) && requestURI == "/poi/beginPayment")
            {
                var serializer = new XmlSerializer(typeof(BeginPaymentRequest));
                // The string is encoded as UTF-32 bytes so that XmlSerializer can read it from a
                // stream.
                var request = (BeginPaymentRequest)serializer.Deserialize(new System.IO.MemoryStream(Encoding.UTF32.GetBytes(xmlString)));
                if (_maskCredentials)
                {
                    // A null Template or POSRequest makes the whole chain null, and null > 0 is
                    // false, so missing parts are skipped rather than throwing. Empty strings are
                    // also left alone.
                    if (request.Template?.POSRequest?.ClientId?.Length > 0)
                    {
                        // Keeps the original length, so "12345" becomes "XXXXX" and the log still
                        // shows how long the value was.
                        request.Template.POSRequest.ClientId = new string('X', request.Template.POSRequest.ClientId.Length);
                    }
                    if (request.Template?.POSRequest?.StoreId?.Length > 0)
                    {
                        request.Template.POSRequest.StoreId = new string('X', request.Template.POSRequest.StoreId.Length);
                    }
                    if (request.Template?.POSRequest?.TerminalId?.Length > 0)
                    {
                        request.Template.POSRequest.TerminalId = new string('X', request.Template.POSRequest.TerminalId.Length);
                    }
                    if (request.Template?.POSRequest?.CheckBankTransitNumber?.Length > 0)
                    {
                        request.Template.POSRequest.CheckBankTransitNumber = new string('X', request.Template.POSRequest.CheckBankTransitNumber.Length);
                    }
                    if (request.Template?.POSRequest?.CheckAccountNumber?.Length > 0)
                    {
                        request.Template.POSRequest.CheckAccountNumber = new string('X', request.Template.POSRequest.CheckAccountNumber.Length);
                    }
                    if (request.Template?.POSRequest?.CheckMicr?.Length > 0)
                    {
                        request.Template.POSRequest.CheckMicr = new string('X', request.Template.POSRequest.CheckMicr.Length);
                    }
                    if (request.Template?.POSRequest?.CheckNumber?.Length > 0)
                    {
                        request.Template.POSRequest.CheckNumber = new string('X', request.Template.POSRequest.CheckNumber.Length);
                    }
                }
                if (_maskPersonallyIdentifiableInfo)
                {
                    if (request.Template?.POSRequest?.BillTo_FirstName?.Length > 0)
                    {
                        request.Template.POSRequest.BillTo_FirstName = new string('X', request.Template.POSRequest.BillTo_FirstName.Length);
                    }
                    if (request.Template?.POSRequest?.BillTo_LastName?.Length > 0)
                    {
                        request.Template.POSRequest.BillTo_LastName = new string('X', request.Template.POSRequest.BillTo_LastName.Length);
                    }
                    if (request.Template?.POSRequest?.BillTo_Street1?.Length > 0)
                    {
                        request.Template.POSRequest.BillTo_Street1 = new string('X', request.Template.POSRequest.BillTo_Street1.Length);
                    }
                    if (request.Template?.POSRequest?.BillTo_Street2?.Length > 0)
                    {
                        request.Template.POSRequest.BillTo_Street2 = new string('X', request.Template.POSRequest.BillTo_Street2.Length);
                    }
                    if (request.Template?.POSRequest?.BillTo_City?.Length > 0)
                    {
                        request.Template.POSRequest.BillTo_City = new string('X', request.Template.POSRequest.BillTo_City.Length);
                    }
                    if (request.Template?.POSRequest?.BillTo_State?.Length > 0)
                    {
                        request.Template.POSRequest.BillTo_State = new string('X', request.Template.POSRequest.BillTo_State.Length);
                    }
                    if (request.Template?.POSRequest?.BillTo_PostalCode?.Length > 0)
                    {
                        request.Template.POSRequest.BillTo_PostalCode = new string('X', request.Template.POSRequest.BillTo_PostalCode.Length);
                    }
                    if (request.Template?.POSRequest?.BillTo_DriversLicenseIssuer?.Length > 0)
                    {
                        request.Template.POSRequest.BillTo_DriversLicenseIssuer = new string('X', request.Template.POSRequest.BillTo_DriversLicenseIssuer.Length);
                    }
                    if (request.Template?.POSRequest?.BillTo_DriversLicenseNumber?.Length > 0)
                    {
                        request.Template.POSRequest.BillTo_DriversLicenseNumber = new string('X', request.Template.POSRequest.BillTo_DriversLicenseNumber.Length);
                    }
                    if (request.Template?.POSRequest?.BillTo_PhoneNumber?.Length > 0)
                    {
                        request.Template.POSRequest.BillTo_PhoneNumber = new string('X', request.Template.POSRequest.BillTo_PhoneNumber.Length);
                    }
                }
                // The returned text is freshly serialized, so its formatting, namespaces and XML
                // declaration can differ from the received body.
                var stringWriter = new System.IO.StringWriter();
                serializer.Serialize(stringWriter, request);
                return stringWriter.ToString();
            }
            return xmlString;
        }

        /// <summary>
        /// Handles two response paths. Any other path, waitEvent with the personal-info flag off,
        /// or formEntry without mask mode returns the response text unchanged.
        /// </summary>
        public static string SantizedUnknownResponseXML(string requestURI, string rspXmlString, string reqXmlString)
        {
            if (requestURI == "/poi/waitEvent")
            {
                // Only the personal-info flag applies to waitEvent; the credentials flag has no
                // effect on responses.
                if (_maskPersonallyIdentifiableInfo)
                {
                    var serializer = new XmlSerializer(typeof(WaitEventResponse));
                    var response = (WaitEventResponse)serializer.Deserialize(new System.IO.MemoryStream(Encoding.UTF32.GetBytes(rspXmlString)));
                    // NameOnCard and PanMasked are replaced entirely with X characters of the same
                    // length.
                    if (response.EventData?.Card?.NameOnCard?.Length > 0)
                    {
                        response.EventData.Card.NameOnCard = new string('X', response.EventData.Card.NameOnCard.Length);
                    }
                    if (response.EventData?.Card?.PanMasked?.Length > 0)
                    {
                        response.EventData.Card.PanMasked = new string('X', response.EventData.Card.PanMasked.Length);
                    }
                    // The explicit cast yields null when any link in the chain is null, so the
                    // ValueLink check is skipped for events without a server response.
                    var posResponse = (POSResponse)response.EventData?.PaymentResponse?.ServerResponse?.ResponseObject;
                    // The PAN is re-masked only for ValueLink networks while
                    // ValueLinkMasker.ReturnUnencryptedPAN is set. MaskUtil.GetMaskedPan is called
                    // with 'X' and the arguments 4 and 4.
                    if (posResponse != null && ValueLinkUtilities.IsValueLinkNetwork(posResponse.Network) && ValueLinkMasker.ReturnUnencryptedPAN)
                    {
                        posResponse.MaskedCardNumber = MaskUtil.GetMaskedPan(posResponse.MaskedCardNumber, 'X', 4, 4);
                    }
                    var stringWriter = new System.IO.StringWriter();
                    serializer.Serialize(stringWriter, response);
                    return stringWriter.ToString();
                }
            }
            else if (requestURI == "/poi/formEntry")
            {
                // For formEntry the decision comes from the original request's securityMode, not
                // from the configuration flags, so the request XML must be parsed first.
                var serializer = new XmlSerializer(typeof(FormEntryRequest));
                var request = (FormEntryRequest)serializer.Deserialize(new System.IO.MemoryStream(Encoding.UTF32.GetBytes(reqXmlString)));
                if (request.securityMode == FormSecurityMode.mask)
                {
                    // The serializer is reassigned to the response type here, and the later
                    // Serialize call depends on this.
                    serializer = new XmlSerializer(typeof(FormEntryResponse));
                    var response = (FormEntryResponse)serializer.Deserialize(new System.IO.MemoryStream(Encoding.UTF32.GetBytes(rspXmlString)));
                    if (!string.IsNullOrEmpty(response.data))
                    {
                        // The single-value answer and each multidata value are masked separately;
                        // null or empty values stay as they are.
                        response.data = new string('X', response.data.Length);
                    }
                    if (response.multidata != null)
                    {
                        // Entries are changed in place on the deserialized objects, so the loop
                        // needs no copy of the collection.
                        foreach (var entry in response.multidata)
                        {
                            if (!string.IsNullOrEmpty(entry.value))
                            {
                                entry.value = new string('X', entry.value.Length);
                            }
                        }
                    }
                    var stringWriter = new System.IO.StringWriter();
                    serializer.Serialize(stringWriter, response);
                    return stringWriter.ToString();
                }
            }
            return rspXmlString;
        }

        #endregion
    }
}
