using Freeway.Clients.SoapWebReference;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Builds one scrubbing serializer per message type once, in the static constructor, so the
    /// scrub lists are fixed for the life of the process and config changes need a restart.
    /// </summary>
    public static class ScrubbingSerializer
    {
        /// <summary>
        /// Read once from the "maskCredentials" setting, default true; when set, store, terminal
        /// and client ids are added to the request scrub lists.
        /// </summary>
        private static readonly bool _maskCredentials;
        /// <summary>
        /// Read once from the "maskPersonallyIdentifiableInfo" setting, default true; when set,
        /// names, addresses and similar fields are added to the scrub lists.
        /// </summary>
        private static readonly bool _maskPersonallyIdentifiableInfo;

        private static readonly LoggingXmlSerializer<CardStorRequest> _cardStorRequestSerializer;
        private static readonly LoggingXmlSerializer<CardStorResponse> _cardStorResponseSerializer;
        private static readonly LoggingXmlSerializer<FosseRequest> _fosseRequestSerializer;
        private static readonly LoggingXmlSerializer<FosseResponse> _fosseResponseSerializer;
        private static readonly LoggingXmlSerializer<FosseTokenRequest> _fosseTokenRequestSerializer;
        private static readonly LoggingXmlSerializer<FosseTokenResponse> _fosseTokenResponseSerializer;
        private static readonly LoggingXmlSerializer<FspmsRequest> _fspmsRequestSerializer;
        private static readonly LoggingXmlSerializer<FspmsResponse> _fspmsResponseSerializer;
        private static readonly LoggingXmlSerializer<FspmsSettlementRequest> _fspmsSettlementRequestSerializer;
        private static readonly LoggingXmlSerializer<FspmsSettlementResponse> _fspmsSettlementResponseSerializer;
        private static readonly LoggingXmlSerializer<POSRequest> _posRequestSerializer;
        private static readonly LoggingXmlSerializer<POSResponse> _posResponseSerializer;
        private static readonly LoggingXmlSerializer<ReplyMessage> _replyMessageSerializer;
        private static readonly LoggingXmlSerializer<RequestMessage> _requestMessageSerializer;        
        private static readonly LoggingXmlSerializer<TransactionRequest> _transactionRequestSerializer;
        private static readonly LoggingXmlSerializer<TransactionResponse> _transactionResponseSerializer;

        /// <summary>
        /// Each list below is a fixed base set plus optional additions per flag; element names are
        /// matched by exact, case-sensitive local name, so the camelCase and PascalCase spellings
        /// are kept as separate lists per message family.
        /// </summary>
        static ScrubbingSerializer()
        {
            // Configuration option so we can start and end masking of things
            ScrubbingSerializer._maskCredentials = ConfigurationManagerEx.GetBooleanSetting("maskCredentials", true);
            ScrubbingSerializer._maskPersonallyIdentifiableInfo = ConfigurationManagerEx.GetBooleanSetting("maskPersonallyIdentifiableInfo", true);

            // Defaults we always want to scrub, can still be append on to using options above
            List<string> scrubbedElements = new List<string>()
            {
                "clientId", "esToken", "tracke", "track1e", "track2e", "track1", "track2", "pinBlock", "cvNumber", "accountNumber", "pass", "driversLicenseNumber", "ssn", "fullMicr", "bankTransitNumber", "checkNumber", "macKey"
            };
            
            // Check Configuration to see if we need to scrub personally identifiable credentials
            if (ScrubbingSerializer._maskCredentials)
            {
                // Added to the fixed list, so with both flags false only the base card, track and
                // account fields are blanked.
                scrubbedElements.AddRange(new string[] { "storeId", "terminalId" });
            }

            // Check Configuration to see if we need to scrub personally identifiable information
            if (ScrubbingSerializer._maskPersonallyIdentifiableInfo)
            {
                // Adding a field here only hides it when the PII flag is on; a field that must
                // always be hidden belongs in the base list above.
                scrubbedElements.AddRange(new string[] { "nameOnCard", "renterName", "country", "postalCode", "state", "city", "street4", "street3", "street2", "street1", "lastName", "middleName", "firstName", "driversLicenseState" });
            }

            // The policy is built from the names in the list at this point, so every AddRange for
            // this type must come before this line.
            ScrubbingSerializer._requestMessageSerializer = new LoggingXmlSerializer<RequestMessage>(
                CreateScrubPolicy(scrubbedElements.ToArray())
            );

            // Used for reply messages only; terminalId and merchantId are always scrubbed here,
            // unlike the request list where terminalId depends on the credentials flag.
            List<string> scrubbedElementsCheck = new List<string>()
            {
                "hostControlData", "macKey", "pinKey", "fieldKey", "terminalId", "merchantId", "responseAccountNumber", "responseCheckNumber", "responseTransitNumber"
            };

            // Check Configuration to see if we need to scrub personally identifiable information
            if (ScrubbingSerializer._maskPersonallyIdentifiableInfo)
            {
                // These names are capitalised and would not match the camelCase fields scrubbed on
                // the request side.
                scrubbedElementsCheck.AddRange(new string[] { "CustomerLastName", "CustomerFirstName" });
            }
            ScrubbingSerializer._replyMessageSerializer = new LoggingXmlSerializer<ReplyMessage>(
                CreateScrubPolicy(scrubbedElementsCheck.ToArray()));

            #region POS data types
            List<string> posRequestScrubList = new List<string>()
            {
                "EsToken", "CvNumber", "CardNumber", "Pos_track2e", "CardDataBlockString", "BillTo_DriversLicenseNumber", "CardPassword", "CheckBankTransitNumber", "CheckAccountNumber", "CheckNumber", "CheckMicr"
            };

            // Check Configuration to see if we need to scrub personally identifiable credentials
            if (ScrubbingSerializer._maskCredentials)
            {
                // ClientId is only blanked when the credentials flag is on, whereas the camelCase
                // request list above always blanks clientId.
                posRequestScrubList.AddRange(new string[] { "ClientId", "StoreId", "TerminalId" });
            }

            // Check Configuration to see if we need to scrub personally identifiable information
            if (ScrubbingSerializer._maskPersonallyIdentifiableInfo)
            {
                // BillTo_DriversLicenseNumber is already in the base list; adding it again is
                // harmless because the policy keys by name.
                posRequestScrubList.AddRange(new string[] { "BillTo_FirstName", "BillTo_LastName", "BillTo_Street1", "BillTo_Street2", "BillTo_City", "BillTo_State", "BillTo_PostalCode", "BillTo_PhoneNumber", "BillTo_DriversLicenseNumber", "BillTo_DriversLicenseIssuer" });
            }

            ScrubbingSerializer._posRequestSerializer =
                new LoggingXmlSerializer<POSRequest>(CreateScrubPolicy(posRequestScrubList.ToArray()));

            // No flag-dependent additions, so these response fields are always blanked regardless
            // of configuration.
            ScrubbingSerializer._posResponseSerializer = new LoggingXmlSerializer<POSResponse>(
                CreateScrubPolicy(new string[] { "NameOnCard", "Track1", "Track1e", "Track1m", "Track2", "Track2e", "Track2m", "Tracke", "ResponseCardData", "CardData", "CheckBankTransitNumber", "CheckAccountNumber", "CheckNumber" }));

            #endregion



            // NameOnCard, FirstName and LastName are always scrubbed here, not only when the PII
            // flag is set.
            List<string> transactionRequestScrubList = new List<string>()
            {
                "EsToken", "CardNumber", "NameOnCard", "FirstName", "LastName", "CvNumber", "DriversLicenseNumber", "CardPassword", "CheckBankTransitNumber", "CheckAccountNumber", "CheckNumber", "CheckMicr"
            };

            // Check Configuration to see if we need to scrub personally identifiable credentials
            if (ScrubbingSerializer._maskCredentials)
            {
                transactionRequestScrubList.AddRange(new string[] { "ClientId", "StoreId", "TerminalId" });
            }

            // Check Configuration to see if we need to scrub personally identifiable information
            if (ScrubbingSerializer._maskPersonallyIdentifiableInfo)
            {
                // DriversLicenseNumber repeats a base entry; duplicates collapse into one policy
                // entry.
                transactionRequestScrubList.AddRange(new string[] { "Street1", "Street2", "City", "State", "PostalCode", "RenterName", "PhoneNumber", "DriversLicenseNumber", "DriversLicenseIssuer" });
            }
            ScrubbingSerializer._transactionRequestSerializer =
                new LoggingXmlSerializer<TransactionRequest>(CreateScrubPolicy(transactionRequestScrubList.ToArray()));

            ScrubbingSerializer._transactionResponseSerializer =
                new LoggingXmlSerializer<TransactionResponse>(CreateScrubPolicy(new string[] { "CardData", "ResponseCardData", "NameOnCard", "Track1", "Track1e", "Track1m", "Track2", "Track2e", "Track2m", "Tracke", "CheckBankTransitNumber", "CheckAccountNumber", "CheckNumber" }));

            List<string> cardstorRequestScrubList = new List<string>()
            {
                "esToken", "tracke", "track1e", "track2e", "track1", "track2", "pinBlock", "cvNumber", "accountNumber", "pass", "driversLicenseNumber", "ssn"
            };

            // Check Configuration to see if we need to scrub personally identifiable credentials
            if (ScrubbingSerializer._maskCredentials)
            {
                cardstorRequestScrubList.AddRange(new string[] { "clientId", "storeId", "terminalId" });
            }

            // Check Configuration to see if we need to scrub personally identifiable information
            if (ScrubbingSerializer._maskPersonallyIdentifiableInfo)
            {
                cardstorRequestScrubList.AddRange(new string[] { "nameOnCard", "driversLicenseIssuer" });
            }
            ScrubbingSerializer._cardStorRequestSerializer = new LoggingXmlSerializer<CardStorRequest>(
                CreateScrubPolicy(cardstorRequestScrubList.ToArray()));

            // An empty policy still routes output through the scrubbing writer but blanks nothing.
            ScrubbingSerializer._cardStorResponseSerializer = new LoggingXmlSerializer<CardStorResponse>(
                CreateScrubPolicy(new string[0]));   // no elements scrubbed in this object 

            #region Fosse

            // ECD and TK are always scrubbed for this message family; Lane and Site only with the
            // credentials flag.
            List<string> fosseRequestScrubList = new List<string>() { "ECD", "TK" };

            // Check Configuration to see if we need to scrub personally identifiable credentials
            if (ScrubbingSerializer._maskCredentials)
            {
                fosseRequestScrubList.AddRange(new string[] { "Lane", "Site" });
            }
            ScrubbingSerializer._fosseRequestSerializer = new LoggingXmlSerializer<FosseRequest>(
                CreateScrubPolicy(fosseRequestScrubList.ToArray()));

            List<string> fosseResponseScrubList = new List<string>() { "ECD", "TK" };

            // Check Configuration to see if we need to scrub personally identifiable credentials
            if (ScrubbingSerializer._maskCredentials)
            {
                fosseResponseScrubList.AddRange(new string[] { "Lane", "Site" });
            }

            // Check Configuration to see if we need to scrub personally identifiable information
            if (ScrubbingSerializer._maskPersonallyIdentifiableInfo)
            {
                fosseResponseScrubList.AddRange(new string[] { "CardholderName" });
            }
            ScrubbingSerializer._fosseResponseSerializer = new LoggingXmlSerializer<FosseResponse>(
                CreateScrubPolicy(fosseResponseScrubList.ToArray()));

            // TK is not in this list, unlike the other Fosse lists.
            List<string> fosseTokenRequestScrubList = new List<string>() { "ECD" };

            // Check Configuration to see if we need to scrub personally identifiable credentials
            if (ScrubbingSerializer._maskCredentials)
            {
                fosseTokenRequestScrubList.AddRange(new string[] { "Lane", "Site" });
            }
            ScrubbingSerializer._fosseTokenRequestSerializer = new LoggingXmlSerializer<FosseTokenRequest>(
                CreateScrubPolicy(fosseTokenRequestScrubList.ToArray()));

            List<string> fosseTokenResponseScrubList = new List<string>() { "ECD", "TK" };

            // Check Configuration to see if we need to scrub personally identifiable credentials
            if (ScrubbingSerializer._maskCredentials)
            {
                fosseTokenResponseScrubList.AddRange(new string[] { "Lane", "Site" });
            }

            // Check Configuration to see if we need to scrub personally identifiable information
            if (ScrubbingSerializer._maskPersonallyIdentifiableInfo)
            {
                fosseTokenResponseScrubList.AddRange(new string[] { "CardholderName" });
            }
            ScrubbingSerializer._fosseTokenResponseSerializer = new LoggingXmlSerializer<FosseTokenResponse>(
                CreateScrubPolicy(fosseTokenResponseScrubList.ToArray()));

            #endregion

            #region FSPMS

            List<string> fspmsRequestScrubList = new List<string>() { "ECD", "TK" };

            // Check Configuration to see if we need to scrub personally identifiable credentials
            if (ScrubbingSerializer._maskCredentials)
            {
                fspmsRequestScrubList.AddRange(new string[] { "Lane", "Site" });
            }

            // Check Configuration to see if we need to scrub personally identifiable information
            if (ScrubbingSerializer._maskPersonallyIdentifiableInfo)
            {
                fspmsRequestScrubList.AddRange(new string[] { "GCSField" });
            }
            ScrubbingSerializer._fspmsRequestSerializer = new LoggingXmlSerializer<FspmsRequest>(
                CreateScrubPolicy(fspmsRequestScrubList.ToArray()));

            // ReqTK is scrubbed here as well as TK, so both the echoed and returned values are
            // hidden.
            List<string> fspmsResponseScrubList = new List<string>() { "ECD", "ReqTK", "TK" };

            // Check Configuration to see if we need to scrub personally identifiable credentials
            if (ScrubbingSerializer._maskCredentials)
            {
                fspmsResponseScrubList.AddRange(new string[] { "Lane", "Site" });
            }
            ScrubbingSerializer._fspmsResponseSerializer = new LoggingXmlSerializer<FspmsResponse>(
                CreateScrubPolicy(fspmsResponseScrubList.ToArray()));

            // Starts empty: with both flags off the settlement request is logged unscrubbed.
            List<string> fspmsSettlementRequestScrubList = new List<string>();

            // Check Configuration to see if we need to scrub personally identifiable credentials
            if (ScrubbingSerializer._maskCredentials)
            {
                fspmsSettlementRequestScrubList.AddRange(new string[] { "Site" });
            }

            // Check Configuration to see if we need to scrub personally identifiable information
            if (ScrubbingSerializer._maskPersonallyIdentifiableInfo)
            {
                fspmsSettlementRequestScrubList.AddRange(new string[] { "GCSField" });
            }
            ScrubbingSerializer._fspmsSettlementRequestSerializer = new LoggingXmlSerializer<FspmsSettlementRequest>(
                CreateScrubPolicy(fspmsSettlementRequestScrubList.ToArray()));

            List<string> fspmsSettlementResponseScrubList = new List<string>();

            // Check Configuration to see if we need to scrub personally identifiable credentials
            if (ScrubbingSerializer._maskCredentials)
            {
                fspmsSettlementResponseScrubList.AddRange(new string[] { "Site" });
            }
            ScrubbingSerializer._fspmsSettlementResponseSerializer = new LoggingXmlSerializer<FspmsSettlementResponse>(
                CreateScrubPolicy(fspmsSettlementResponseScrubList.ToArray()));

            #endregion
        }

        /// <summary>
        /// Entitize writes line breaks inside values as character references, so a value cannot
        /// start a new log line; indentation only in pretty-print mode.
        /// </summary>
        private static XmlWriterSettings GetXmlWriterSettings(ObjectLogMode logMode)
        {
            return new XmlWriterSettings
            {
                CloseOutput = false,
                Indent = (logMode == ObjectLogMode.PrettyPrint),
                NewLineHandling = NewLineHandling.Entitize,
                NewLineOnAttributes = false,
                OmitXmlDeclaration = true,
            };
        }

        public static string SerializeToXml(CardStorRequest msg, ObjectLogMode logMode)
        {
            return Serialize(_cardStorRequestSerializer, msg, logMode);
        }

        public static string SerializeToXml(CardStorResponse msg, ObjectLogMode logMode)
        {
            return Serialize(_cardStorResponseSerializer, msg, logMode);
        }

        public static string SerializeToXml(FosseRequest msg, ObjectLogMode logMode)
        {
            return Serialize(_fosseRequestSerializer, msg, logMode);
        }

        public static string SerializeToXml(FosseResponse msg, ObjectLogMode logMode)
        {
            return Serialize(_fosseResponseSerializer, msg, logMode);
        }

        public static string SerializeToXml(FosseTokenRequest msg, ObjectLogMode logMode)
        {
            return Serialize(_fosseTokenRequestSerializer, msg, logMode);
        }

        public static string SerializeToXml(FosseTokenResponse msg, ObjectLogMode logMode)
        {
            return Serialize(_fosseTokenResponseSerializer, msg, logMode);
        }

        public static string SerializeToXml(FspmsRequest msg, ObjectLogMode logMode)
        {
            return Serialize(_fspmsRequestSerializer, msg, logMode);
        }

        public static string SerializeToXml(FspmsResponse msg, ObjectLogMode logMode)
        {
            return Serialize(_fspmsResponseSerializer, msg, logMode);
        }

        public static string SerializeToXml(FspmsSettlementRequest msg, ObjectLogMode logMode)
        {
            return Serialize(_fspmsSettlementRequestSerializer, msg, logMode);
        }

        public static string SerializeToXml(FspmsSettlementResponse msg, ObjectLogMode logMode)
        {
            return Serialize(_fspmsSettlementResponseSerializer, msg, logMode);
        }

        public static string SerializeToXml(POSRequest msg, ObjectLogMode logMode)
        {
            return Serialize(_posRequestSerializer, msg, logMode);
        }

        public static string SerializeToXml(POSResponse msg, ObjectLogMode logMode)
        {
            return Serialize(_posResponseSerializer, msg, logMode);
        }

        public static string SerializeToXml(ReplyMessage msg, ObjectLogMode logMode)
        {
            return Serialize(_replyMessageSerializer, msg, logMode);
        }

        public static string SerializeToXml(RequestMessage msg, ObjectLogMode logMode)
        {
            return Serialize(_requestMessageSerializer, msg, logMode);
        }

        public static string SerializeToXml(TransactionRequest msg, ObjectLogMode logMode)
        {
            return Serialize(_transactionRequestSerializer, msg, logMode);
        }

        public static string SerializeToXml(TransactionResponse msg, ObjectLogMode logMode)
        {
            return Serialize(_transactionResponseSerializer, msg, logMode);
        }

        /// <summary>
        /// Typed wrapper so each static field fixes its message type at compile time.
        /// </summary>
        public class LoggingXmlSerializer<T> : LoggingXmlSerializer
        {
            public LoggingXmlSerializer(ScrubPolicy policy)
                : base(policy, typeof(T)) { }
        }

        /// <summary>
        /// Pairs one message type with one scrub policy; the underlying XmlSerializer is created
        /// lazily and reused.
        /// </summary>
        public class LoggingXmlSerializer
        {
            private readonly Type _t;

            private readonly ScrubPolicy _scrubPolicy;
            private readonly XmlSerializerNamespaces _ns;
            private readonly string _defns;

            private XmlSerializer _xser;

            public LoggingXmlSerializer(ScrubPolicy policy, Type t)
            {
                _t = t;
                _scrubPolicy = policy;

                // We MUST avoid serializing by default into the schema object's namespace, because requests come into the service
                // WITHOUT any namespace specified, which means that the EsToken element actually get into the null namespace,
                // and if we happen explicitly serialize the schema object namespace, then the elements (esToken, token) will be
                // properly scrubbed when the xml comes into the service.

                var ns = new XmlSerializerNamespaces();
                // Only the first XmlType attribute is used; types without one serialize with no
                // namespace.
                if (t.IsDefined(typeof(XmlTypeAttribute), true))
                {
                    var attrs = (XmlTypeAttribute)t.GetCustomAttributes(typeof(XmlTypeAttribute), true)[0];
                    ns.Add("", attrs.Namespace);    // Clears the default ns of "http://www.w3.org/2001/XMLSchema"
                    _defns = attrs.Namespace;       // String used for XmlSerializer of root node's Xml namespace
                }
                else
                {
                    ns.Add("", "");                 // Clears the default ns of "http://www.w3.org/2001/XMLSchema" with empty namespace
                    _defns = null;                  // Empty no namespace
                }
                _ns = ns;
            }

            /// <summary>
            /// Loads XmlSerializer for type t as needed.
            ///
            /// This will NEVER change the type; only one type can ever be associated with this LoggingXmlSerializer instance, for sanity and caching sake.
            /// </summary>
            private XmlSerializer GetXmlSerializer()
            {
                // Locks on the namespaces object, which is private and never replaced, so
                // concurrent first calls create one XmlSerializer.
                lock (_ns)
                {
                    if (_xser != null)
                        return _xser;

                    // Created once and kept for this instance

                    return _xser = new XmlSerializer(_t, _defns);
                }
            }

            /// <summary>
            /// The XmlWriter built here is handed off and disposed by the scrubbing writer in the
            /// overload below.
            /// </summary>
            public void SerializeTo(Stream s, object obj, ObjectLogMode logMode)
            {
                SerializeTo(XmlWriter.Create(s, ScrubbingSerializer.GetXmlWriterSettings(logMode)), obj);
            }


            public void SerializeTo(TextWriter tw, object obj, ObjectLogMode logMode)
            {
                SerializeTo(XmlWriter.Create(tw, ScrubbingSerializer.GetXmlWriterSettings(logMode)), obj);
            }

            public void SerializeTo(XmlWriter xw, object obj)
            {
                // Disposing the scrubbing writer here flushes its output before the caller reads
                // the buffer.
                using (ScrubbingXmlWriter seaw = new ScrubbingXmlWriter(xw, _scrubPolicy))
                {
                    GetXmlSerializer().Serialize(seaw, obj, _ns);
                }
            }
        }

        /// <summary>
        /// Returns the XML as a string; the StringWriter is read before disposal, so the result is
        /// complete.
        /// </summary>
        public static string Serialize(LoggingXmlSerializer ls, object o, ObjectLogMode logMode)
        {
            using (StringWriter sw = new StringWriter())
            {
                ls.SerializeTo(sw, o, logMode);
                return sw.ToString();
            }
        }

        /// <summary>
        /// Each name becomes an element whose contents are blanked; a null array throws, an empty
        /// one gives a policy that scrubs nothing.
        /// </summary>
        public static ScrubPolicy CreateScrubPolicy(string[] elementNames)
        {
            var pol = new ScrubPolicy();

            foreach (var elementName in elementNames)
            {
                pol.AddElement(elementName);
            }

            return pol;
        }
    }
}
