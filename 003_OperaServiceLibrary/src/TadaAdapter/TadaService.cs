/*
 * Serves an XML-over-HTTP endpoint with three routes: a GET health check, and POST calls for token
 * create and token decrypt. ProcessRequest picks the route from the HTTP method and the exact raw
 * URL, and for POSTs also from the runtime type of the deserialized body, then hands off to a
 * handler that returns response XML. Create requests are validated and sent to the CardStor SOAP
 * client, and decrypt requests go to a TardisManager. Each downstream reply is mapped onto this
 * adapter's own response type. The token handlers log scrubbed copies of their input and output,
 * while the caller receives the unmasked XML. Failures end as a non-200 status with an empty body.
 */
namespace OperaServiceLibrary.TadaAdapter
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Mime;
    using System.Text;
    using System.Web.Services;
    using System.Xml;
    using System.Xml.Serialization;
    using global::Freeway.Clients.SoapWebReference;
    using OperaServiceLibrary.Http;
    using TardisLib;
    using Atlas.Http;
    using WelsaLor.Utilities;

    class TadaService : FigaroHttpEndpointBase
    {
        /// <summary>
        /// DecisionReject is used only by the reference-token check. The two code constants below
        /// are the literal response codes for failures detected locally, and they are sent as text.
        /// </summary>
        private const string TadaServiceName = "TADA";
        private const string DecisionAccept = "ACCEPT";
        private const string DecisionError = "ERROR";
        private const string DecisionReject = "REJECT";
        private const string ReferenceTokenTypeMissing = "3036";
        private const string MissingFieldCode = "101";
        private const string HttpMethodGet = "GET";
        private const string HttpMethodPost = "POST";
        private const string TokenCreateRawUrl = "/TADA/TokenCreate/";
        private const string TokenDecryptRawUrl = "/TADA/TokenDecrypt/";
        private const string HealthCheckRawUrl = "/TADA/HealthCheck/";

        /// <summary>
        /// After the switch and catches, this always writes a status and ends the response, but a
        /// body and content type are attached only when the final status is 200. Status outcomes:
        /// an unknown GET URL gives 404, a URL/body mismatch gives 400, any other verb gives 405, a
        /// downstream WebException relays that call's HTTP status, and any other exception gives
        /// 400.
        /// </summary>
        protected override void ProcessRequest(SimpleHttpContext simpleContext, HttpRequestContext requestContext)
        {
            string responseXml = null;
            // The context.entry inside InputBase is the log entry that every handler and
            // LogException write to.
            var input = new InputBase(requestContext);
            var responseCode = HttpStatusCode.OK;

            try
            {
                // Determine endpoint to which the HTTP/XML request was sent.
                switch (simpleContext.Request.HttpMethod)
                {
                    case HttpMethodGet:
                        // Exact, case-sensitive string equality, so "/TADA/HealthCheck" without
                        // the trailing slash does not match and yields 404.
                        if (simpleContext.Request.RawUrl == HealthCheckRawUrl)
                        {
                            responseXml = ProcessHealthCheckRequest(input);
                        }
                        else
                        {
                            // Invalid GET request. Assume the URL has been mistyped.
                            responseCode = HttpStatusCode.NotFound;
                        }
                        break;

                    // The body is decoded as ASCII, so each byte above 127 becomes '?' before
                    // deserializing. If DeserializeXml throws, or returns null so that GetType
                    // throws, the generic catch answers 400.
                    case HttpMethodPost:
                        // Convert request from HTTP transport layer encoding to text
                        var xml = Encoding.ASCII.GetString(simpleContext.Request.Body);

                        // Deserialize the XML request
                        var request = _multiTypeXmlSerializer.DeserializeXml(xml);

                        // Determine type of request using HTTP raw URL and deserialized request object.
                        if (simpleContext.Request.RawUrl == TokenCreateRawUrl &&
                            request.GetType() == typeof(TokenCreateRequest))
                        {
                            // Both conditions must hold. A TokenDecryptRequest body posted to the
                            // create URL falls through to 400 rather than reaching the other
                            // handler.
                            responseXml = ProcessTokenCreateRequest((TokenCreateRequest)request, input);
                        }
                        else if (simpleContext.Request.RawUrl == TokenDecryptRawUrl &&
                                 request.GetType() == typeof(TokenDecryptRequest))
                        {
                            responseXml = ProcessTokenDecryptRequest((TokenDecryptRequest)request, input);
                        }
                        else
                        {
                            // Well formed HTTP request containing a badly formed request.
                            responseCode = HttpStatusCode.BadRequest;
                        }
                        break;

                    default:
                        // Unsupported HTTP verb.
                        responseCode = HttpStatusCode.MethodNotAllowed;
                        break;
                }
            }
            catch (WebException webException)
            {
                // This catch comes before the general one so that a downstream HTTP failure keeps
                // its status: a 503 from CardStor becomes 503 here. A WebException with no
                // response, such as a connection failure, gives 400.
                LogException(input, webException);

                // An exception occurred when calling the downstream dependency.
                responseCode = (HttpStatusCode?)((HttpWebResponse)webException.Response)?.StatusCode ?? 
                    HttpStatusCode.BadRequest;
            }
            catch (Exception genericException)
            {
                // Logging goes through LogException, so an error while logging cannot escape this
                // catch and stop the status being set.
                LogException(input, genericException);

                // An internal exception occurred.
                responseCode = HttpStatusCode.BadRequest;
            }

            // Write response to HTTP response
            if (responseCode == HttpStatusCode.OK)
            {
                // Encode upstream response for HTTP transport
                simpleContext.Response.ContentType = new ContentType("text/xml; charset=UTF-8");
                // UTF-8 bytes match the encoding="utf-8" declaration that Serialize writes.
                // ContentLength is taken from the byte count, not the string length, so multibyte
                // characters are counted correctly.
                simpleContext.Response.ResponseBody = Encoding.UTF8.GetBytes(responseXml ?? string.Empty);
                simpleContext.Response.ContentLength = simpleContext.Response.ResponseBody.Length;
            }
        
            // send http response 
            simpleContext.Response.WriteHeaders(((int)responseCode).ToString(), null, null);
            // The status is written as its numeric text; for example, HttpStatusCode.NotFound
            // becomes "404".
            simpleContext.Response.End();
        }
        /// <summary>
        /// Order of steps: log the scrubbed request, return ERROR/101 if required fields are
        /// missing, return REJECT/3036 for a reference token without its type, then call CardStor
        /// and map its reply. Each exit logs a scrubbed copy of the response and returns the
        /// unmasked XML.
        /// </summary>
        private string ProcessTokenCreateRequest(TokenCreateRequest tokenCreateRequest, InputBase inputBase)
        {
            inputBase.context.entry.LogMessage("TokenCreateRequest", TadaScrubbingSerializer.SerializeToXml(tokenCreateRequest), false, true);

            // Validate TokenCreateRequest
            if (!ValidateTokenCreateRequest(tokenCreateRequest))
            {
                // Missing or invalid required field(s)
                var error = new TokenCreateResponse
                {
                    Decision = DecisionError,
                    ResponseCode = MissingFieldCode
                };

                inputBase.context.entry.LogMessage("TokenCreateResponse", 
                    TadaScrubbingSerializer.SerializeToXml(error), false, true);

                return Serialize(error);
            }

            // Validate transformer reference token type
            if (!string.IsNullOrWhiteSpace(tokenCreateRequest.ReferenceToken) &&
                string.IsNullOrWhiteSpace(tokenCreateRequest.ReferenceTokenType))
            {
                // A type without a token passes this check; only a token without a type is
                // rejected.
                var transformerError = new TokenCreateResponse
                {
                    Decision = DecisionReject,
                    ResponseCode = ReferenceTokenTypeMissing
                };

                inputBase.context.entry.LogMessage("TokenCreateResponse", TadaScrubbingSerializer.SerializeToXml(transformerError), false, true);

                return Serialize(transformerError);
            }
            
            // All elements of a well formed TokenCreateRequest are set and valid
            var cardStorRequest = new CardStorRequest
            {
                storeId = tokenCreateRequest.StoreId,
                terminalId = tokenCreateRequest.TerminalId,
                type = tokenCreateRequest.TokenType,
                
                // TADA takes in a string Y/N field, but via programming can use a boolean value.
                dynExp = tokenCreateRequest.DynamicExpiration == true ? "Y" : "N",
                
                // When TADA is using this service, all requests are of a 'create' nature.
                operation = "create",
                card = new Card
                {
                    accountNumber = tokenCreateRequest.AccountNumber,
                    expirationMonth = tokenCreateRequest.ExpirationMonth,
                    expirationYear = tokenCreateRequest.ExpirationYear
                },
                referenceTokenType = tokenCreateRequest.ReferenceTokenType,
                referenceToken = tokenCreateRequest.ReferenceToken,
                clientMetadata = new global::Freeway.Clients.SoapWebReference.ClientMetadata
                {
                    // Validation has already required ClientMetadata with a non-blank name, so
                    // these null-conditionals never yield null on this path just because the
                    // metadata object is missing.
                    applicationName = tokenCreateRequest.ClientMetadata?.ApplicationName,
                    applicationVersion = tokenCreateRequest.ClientMetadata?.ApplicationVersion,
                    applicationUser = tokenCreateRequest.ClientMetadata?.ApplicationUser,
                    environment = tokenCreateRequest.ClientMetadata?.Environment,
                    library = tokenCreateRequest.ClientMetadata?.Library,
                    libraryVersion = tokenCreateRequest.ClientMetadata?.LibraryVersion,
                    securityLibrary = tokenCreateRequest.ClientMetadata?.SecurityLibrary,
                    securityLibraryVersion = tokenCreateRequest.ClientMetadata?.SecurityLibraryVersion
                }
            };

            // The URL is chosen per call: the cardStorUrl setting when it is non-empty, otherwise
            // freewayServer plus "/CardStor/CardStorService.asmx". The client is disposed when the
            // using block ends, after the response has been serialized.
            using (var cardStorClient = new CardStorService { Url = !string.IsNullOrEmpty(_cardStorUrl) 
                ? _cardStorUrl : _defaultCardStorUrl })
            {
                // A WebException thrown here is not caught locally; it propagates to
                // ProcessRequest, which relays the downstream status.
                var cardStorResponse = cardStorClient.Submit(cardStorRequest);

                // Set the fields from the CardStor's response which should be passed onto the upstream host.
                var tokenCreateResponse = new TokenCreateResponse
                {
                    Decision = cardStorResponse.decision,
                    ResponseCode = cardStorResponse.reasonCode,
                    RequestId = cardStorResponse.requestId
                };

                // If request is valid, but was rejected then then corresponding fields are left empty.
                if (tokenCreateResponse.Decision == DecisionAccept)
                {
                    // If tokenInformation is null, all these fields stay null and XmlSerializer
                    // omits their elements. Issuer name and brand both come from the BIN map
                    // lookup on the masked card number.
                    tokenCreateResponse.Token = cardStorResponse.tokenInformation?.token;
                    tokenCreateResponse.TokenExpirationDate = cardStorResponse.tokenInformation?.tokenExpiration;
                    tokenCreateResponse.MaskedCard = cardStorResponse.tokenInformation?.accountNumberMasked;
                    tokenCreateResponse.CardExpirationMonth = cardStorResponse.tokenInformation?.cardExpirationMonth;
                    tokenCreateResponse.CardExpirationYear = cardStorResponse.tokenInformation?.cardExpirationYear;
                    tokenCreateResponse.CardIssuerName = LookupIssuerName(cardStorResponse.tokenInformation?.accountNumberMasked);
                    tokenCreateResponse.CardBrand = LookupBrand(cardStorResponse.tokenInformation?.accountNumberMasked);
                }

                inputBase.context.entry.LogMessage("TokenCreateResponse",
                    TadaScrubbingSerializer.SerializeToXml(tokenCreateResponse), false, true);

                return Serialize(tokenCreateResponse);
            }
        }

        /// <summary>
        /// Follows the same pattern as token create but without the reference-token check: log,
        /// validate (ERROR/101), call Tardis, then map the reply. The referenceId is echoed back
        /// whatever the outcome.
        /// </summary>
        private string ProcessTokenDecryptRequest(TokenDecryptRequest tokenDecryptRequest, InputBase inputBase)
        {
            inputBase.context.entry.LogMessage("TokenDecryptRequest",
                TadaScrubbingSerializer.SerializeToXml(tokenDecryptRequest), false, true);

            // Validate TokenDecryptRequest
            if (!ValidateTokenDecryptRequest(tokenDecryptRequest))
            {
                // Missing or invalid required field(s)
                var error = new TokenDecryptResponse
                {
                    Decision = DecisionError,
                    ResponseCode = MissingFieldCode
                };

                inputBase.context.entry.LogMessage("TokenDecryptResponse",
                    TadaScrubbingSerializer.SerializeToXml(error), false, true);

                return Serialize(error);
            }

            // All elements of a well formed TokenDecryptRequest are set and valid
            var tardisRequest = new TardisDecryptRequest
            {
                StoreId = tokenDecryptRequest.StoreId,
                TerminalId = tokenDecryptRequest.TerminalId,
                Token = tokenDecryptRequest.Token,
                ReferenceId = tokenDecryptRequest.ReferenceId
            };

            // A new TardisManager is built on every call. decryptionServiceUrl is used when it is
            // non-empty, otherwise freewayServer plus "/Tardis/tardis.asmx".
            var tardisResponse = new TardisManager(new TardisServiceParameters
            {
                ServiceUrl = !string.IsNullOrEmpty(_decryptionServiceUrl) ? _decryptionServiceUrl : 
                    _defaultDecryptionServiceUrl,
                KeyContainerName = "FCCTardisKey",

                // Not relevant to TADA so filled with filler
                ValidationPassword = "Encypted Value",
            }).DecryptToken(tardisRequest);
            
            // Set the fields from the Tardis' response which should be passed onto the upstream host.
            var tokenDecryptResponse = new TokenDecryptResponse
            {
                Decision = tardisResponse.reasonCode == "100" ? 
                    DecisionAccept : DecisionError,
                ResponseCode = tardisResponse.reasonCode,
                ReferenceId = tokenDecryptRequest.ReferenceId
            };

            // If request is valid, but was rejected then then corresponding fields are left empty.
            if (tokenDecryptResponse.Decision == DecisionAccept)
            {
                // This block is reached only when reasonCode was exactly "100". Every other code,
                // including a rejection, is reported as ERROR with that code in responseCode, so
                // REJECT never appears in decrypt responses.
                tokenDecryptResponse.AccountNumber = tardisResponse.responseData?.accountNumber;
                
                // EMV:  Month is 2 digits with leading 0 and year is last 2 digits
                tokenDecryptResponse.ExpirationMonth = tardisResponse.responseData?.expMonth.ToString(
                    "00", CultureInfo.InvariantCulture);
                // Worked example: expMonth 7 gives "07"; expYear 2027 gives 2027 % 100 = 27,
                // written as "27", and 2005 gives 5, written as "05". A null responseData leaves
                // both values null.
                tokenDecryptResponse.ExpirationYear = (tardisResponse.responseData?.expYear % 100)?.ToString(
                    "00", CultureInfo.InvariantCulture);
                // The brand lookup uses the full account number here; unlike token create, no
                // issuer name is returned.
                tokenDecryptResponse.CardBrand = LookupBrand(tardisResponse.responseData?.accountNumber);
            }

            inputBase.context.entry.LogMessage("TokenDecryptResponse",
                TadaScrubbingSerializer.SerializeToXml(tokenDecryptResponse), false, true);

            return Serialize(tokenDecryptResponse);
        }

        /// <summary>
        /// Answers without contacting CardStor or Tardis. ServerTime uses the round-trip "o" format
        /// from a UTC DateTime, so it ends in "Z".
        /// </summary>
        private string ProcessHealthCheckRequest(InputBase inputBase)
        {
            var healthResult = new HealthCheckResult
            {
                ServerTime = DateTime.UtcNow.ToString("o"),
                ServiceName = TadaServiceName
            };

            var response = Serialize(healthResult);

            // Logged without scrubbing, since it holds only the server time and the service name.
            inputBase.context.entry.LogMessage("HealthCheckResult", response, false, true);
            return response;
        }

        /// <summary>
        /// Returns true when the request is usable. The whole || chain forms the condition of ?:
        /// because || binds tighter, so any blank field yields false. For example,
        /// DynamicExpiration true with no month or year passes, while null or false with either one
        /// missing fails. TokenType, ReferenceToken and CustomerId are not required.
        /// </summary>
        private bool ValidateTokenCreateRequest(TokenCreateRequest tokenCreateRequest)
        {
            // Check all required fields are set
            // All requests require a ClientMetadata object with an application name and version specified.
            return string.IsNullOrWhiteSpace(tokenCreateRequest.ClientMetadata?.ApplicationName) ||
                   string.IsNullOrWhiteSpace(tokenCreateRequest.ClientMetadata?.ApplicationVersion) ||
                   string.IsNullOrWhiteSpace(tokenCreateRequest.StoreId) ||
                   string.IsNullOrWhiteSpace(tokenCreateRequest.TerminalId) ||
                   string.IsNullOrWhiteSpace(tokenCreateRequest.EsKey) ||
                   string.IsNullOrWhiteSpace(tokenCreateRequest.AccountNumber) ||

                   // When honoring dynamic expiration set to true then no month or year is required. 
                   // When set to false (or defaults to false) then a month and year is required.
                   (tokenCreateRequest.DynamicExpiration != true &&
                        (string.IsNullOrWhiteSpace(tokenCreateRequest.ExpirationMonth) ||
                         string.IsNullOrWhiteSpace(tokenCreateRequest.ExpirationYear))) ? false : true;
        }

        /// <summary>
        /// esKey and token must be non-blank, along with the metadata name and version, storeId and
        /// terminalId; referenceId is optional.
        /// </summary>
        private bool ValidateTokenDecryptRequest(TokenDecryptRequest tokenDecryptRequest)
        {
            // Check all required fields are set
            return string.IsNullOrWhiteSpace(tokenDecryptRequest.ClientMetadata?.ApplicationName) ||
                   string.IsNullOrWhiteSpace(tokenDecryptRequest.ClientMetadata?.ApplicationVersion) ||
                   string.IsNullOrWhiteSpace(tokenDecryptRequest.StoreId) ||
                   string.IsNullOrWhiteSpace(tokenDecryptRequest.TerminalId) ||
                   string.IsNullOrWhiteSpace(tokenDecryptRequest.EsKey) ||
                   string.IsNullOrWhiteSpace(tokenDecryptRequest.Token) ? false : true;
        }

        /// <summary>
        /// Returns null when the BIN map is null, when LookupPrefix finds no prefix, or when the
        /// prefix has no issuer name.
        /// </summary>
        private string LookupIssuerName(string bin)
        {
            var binMap = BinMapManager.GetBinMap();

            var binMapPrefix = binMap?.LookupPrefix(bin);
            return binMapPrefix?.IssuerName;
        }

        private string LookupBrand(string bin)
        {
            var binMap = BinMapManager.GetBinMap();

            var binMapPrefix = binMap?.LookupPrefix(bin);
            // Matching is exact and case-sensitive on the issuer name. No map, no match, or an
            // unlisted issuer gives an empty string rather than null, so cardBrand is still
            // written as an empty element.
            switch (binMapPrefix?.IssuerName)
            {
                case "AMEX":
                    return "AX";
                case "DINERSCLUB":
                    return "DC";
                case "DISCOVER":
                    return "DS";
                case "JCB":
                    return "JC";
                case "MASTERCARD":
                    return "MC";
                case "CHINAUNIONPAY":
                case "UNIONPAY":
                    return "UP";
                case "VISA":
                    return "VS";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Uses the runtime type, so a null obj throws. The empty namespace entry keeps xmlns:xsi
        /// and xmlns:xsd off the root element, and Utf8StringWriter makes the XML declaration read
        /// utf-8 instead of utf-16.
        /// </summary>
        private string Serialize<T>(T obj)
        {
            using (StringWriter writer = new Utf8StringWriter())
            {
                var ser = new XmlSerializer(obj.GetType());
                
                // Serialize to writer, setting namespace to empty in xmlns attribute
                ser.Serialize(writer, obj, new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }));
                return writer.ToString();
            }
        }

        /// <summary>
        /// Swallows any failure while logging, so the caller's catch still sets the status and the
        /// response is still written.
        /// </summary>
        private void LogException(InputBase inputBase, Exception exception)
        {
            try
            {
                inputBase.context.entry.LogMessage(exception);
            }
            catch
            {
                // ignored
            }
        }

        public override string LogEntryElement => "TadaRequest";
        public override string LogEntryType => "TadaRequest";

        // Reads custom config from Susanna's config property.
        private static readonly string _cardStorUrl = ConfigurationManagerEx.GetStringSetting("cardStorUrl", "");
        /// <summary>
        /// If freewayServer is unset, the fallback is only the relative path
        /// "/CardStor/CardStorService.asmx". All these static settings are read once at type
        /// initialization, so later config changes are not picked up.
        /// </summary>
        private static readonly string _defaultCardStorUrl = $"{ConfigurationManagerEx.GetStringSetting("freewayServer", "")}/CardStor/CardStorService.asmx";
        private static readonly string _decryptionServiceUrl = ConfigurationManagerEx.GetStringSetting("decryptionServiceUrl", "");
        private static readonly string _defaultDecryptionServiceUrl = $"{ConfigurationManagerEx.GetStringSetting("freewayServer", "")}/Tardis/tardis.asmx";
        /// <summary>
        /// Built with both request root types, so one DeserializeXml call can return either;
        /// ProcessRequest then checks which type came back against the URL.
        /// </summary>
        private static readonly MultiTypeXmlSerializer _multiTypeXmlSerializer = new MultiTypeXmlSerializer(new[] { typeof(TokenCreateRequest), typeof(TokenDecryptRequest) });

        /// <summary>
        /// StringWriter reports UTF-16 by default, which would put encoding="utf-16" in the
        /// declaration. Overriding Encoding changes only that declared name, because the text is
        /// turned into bytes later in ProcessRequest.
        /// </summary>
        private class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get { return new UTF8Encoding(false); }
            }
        }
    }
}
