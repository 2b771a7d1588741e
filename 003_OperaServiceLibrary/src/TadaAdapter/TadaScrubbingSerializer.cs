using System.Collections.Generic;
using OperaServiceLibrary.TadaAdapter;
using WelsaLor.Utilities;
using static WelsaLor.Utilities.ScrubbingSerializer;

namespace OperaServiceLibrary.TadaAdapter
{
    /// <summary>
    /// Wrapper class for serializing TADA child POCO classes with scrubbing functionality shared with other TADA Service
    /// child classes.
    /// </summary>
    internal class TadaScrubbingSerializer
    {
        // Load up the values just once when the class is loaded into the CLR.
        static TadaScrubbingSerializer()
        {
            // The mask flags must be read before the policy builders below run, because those
            // builders branch on them. Both default to true, and changing them needs a restart.
            _maskCredentials = ConfigurationManagerEx.GetBooleanSetting("maskCredentials", true);
            _maskPersonallyIdentifiableInfo =
                ConfigurationManagerEx.GetBooleanSetting("maskPersonallyIdentifiableInfo", true);

            // Cache the XML serializer used to serialize the TokenCreateRequest object to XML.
            _tokenCreateRequestSerializer =
                new LoggingXmlSerializer<TokenCreateRequest>(CreateTokenCreateRequestScrubPolicy());

            // Cache the XML serializer used to serialize the TokenCreateResponse object to XML.
            _tokenCreateResponseSerializer =
                new LoggingXmlSerializer<TokenCreateResponse>(CreateTokenCreateResponseScrubPolicy());

            // Cache the XML serializer used to serialize the TokenDecryptRequest object to XML.
            _tokenDecryptRequestSerializer =
                new LoggingXmlSerializer<TokenDecryptRequest>(CreateTokenDecryptRequestScrubPolicy());

            // Cache the XML serializer used to serialize the TokenDecryptResponse object to XML.
            _tokenDecryptResponseSerializer =
                new LoggingXmlSerializer<TokenDecryptResponse>(CreateTokenDecryptResponseScrubPolicy());
        }

        /// <summary>
        /// Serializes the specified <paramref name="tokenCreateRequest"/> to XML. A scrub policy will be applied.
        /// </summary>
        /// <param name="tokenCreateRequest"></param>
        /// <returns></returns>
        public static string SerializeToXml(TokenCreateRequest tokenCreateRequest) => Serialize(_tokenCreateRequestSerializer, tokenCreateRequest, ObjectLogMode.ScrubbedXml);

        /// <summary>
        /// Serializes the specified <paramref name="tokenCreateResponse"/> to XML. A scrub policy will be applied.
        /// </summary>
        /// <param name="tokenCreateResponse"></param>
        /// <returns></returns>
        public static string SerializeToXml(TokenCreateResponse tokenCreateResponse) => Serialize(_tokenCreateResponseSerializer, tokenCreateResponse, ObjectLogMode.ScrubbedXml);

        /// <summary>
        /// Serializes the specified <paramref name="tokenDecryptRequest"/> to XML. A scrub policy will be applied.
        /// </summary>
        /// <param name="tokenDecryptRequest"></param>
        /// <returns></returns>
        public static string SerializeToXml(TokenDecryptRequest tokenDecryptRequest) => Serialize(_tokenDecryptRequestSerializer, tokenDecryptRequest, ObjectLogMode.ScrubbedXml);

        /// <summary>
        /// Serializes the specified <paramref name="tokenDecryptResponse"/> to XML. A scrub policy will be applied.
        /// </summary>
        /// <param name="tokenDecryptResponse"></param>
        /// <returns></returns>
        public static string SerializeToXml(TokenDecryptResponse tokenDecryptResponse) => Serialize(_tokenDecryptResponseSerializer, tokenDecryptResponse, ObjectLogMode.ScrubbedXml);

        /// <summary>
        /// Names here are written as XML element names, so renaming an XmlElement on
        /// TokenCreateRequest needs the same change here.
        /// </summary>
        private static ScrubPolicy CreateTokenCreateRequestScrubPolicy()
        {
            // These three fields are always masked, whatever the settings.
            var properties = new List<string>
            {
                "esKey",
                "accountNumber",
                "referenceToken"
            };

            if (_maskCredentials)
            {
                // Credential fields are logged in clear text only when maskCredentials is false.
                properties.AddRange(new[] 
                { 
                    "clientId", 
                    "storeId", 
                    "terminalId" 
                });
            }

            if (_maskPersonallyIdentifiableInfo)
            {
                // customerId exists only on TokenCreateRequest, so only this policy has a
                // personal-information branch.
                properties.AddRange(new[]
                {
                    "customerId"
                });
            }

            // The policy is built once and cached in the static serializer, so each later log call
            // reuses it.
            return CreateScrubPolicy(properties.ToArray());
        }

        /// <summary>
        /// The token returned by CardStor is always masked, whatever the settings.
        /// </summary>
        private static ScrubPolicy CreateTokenCreateResponseScrubPolicy()
        {
            return CreateScrubPolicy(new List<string>
            {
                "token"
            }.ToArray());
        }

        /// <summary>
        /// The decrypt request carries the token itself, so it is masked like esKey.
        /// </summary>
        private static ScrubPolicy CreateTokenDecryptRequestScrubPolicy()
        {
            var properties = new List<string>
            {
                "esKey",
                "token"
            };

            if (_maskCredentials)
            {
                properties.AddRange(new[]
                {
                    "clientId",
                    "storeId",
                    "terminalId"
                });
            }

            return CreateScrubPolicy(properties.ToArray());
        }

        /// <summary>
        /// The clear account number returned by decryption is always masked, whatever the settings.
        /// </summary>
        private static ScrubPolicy CreateTokenDecryptResponseScrubPolicy()
        {
            return CreateScrubPolicy(new List<string>
            {
                "accountNumber"
            }.ToArray());
        }

        /// <summary>
        /// These serializers are used only for log output. Response bodies go through
        /// TadaService.Serialize, which applies no scrubbing.
        /// </summary>
        private static readonly LoggingXmlSerializer<TokenCreateRequest> _tokenCreateRequestSerializer;
        private static readonly LoggingXmlSerializer<TokenCreateResponse> _tokenCreateResponseSerializer;
        private static readonly LoggingXmlSerializer<TokenDecryptRequest> _tokenDecryptRequestSerializer;
        private static readonly LoggingXmlSerializer<TokenDecryptResponse> _tokenDecryptResponseSerializer;
        private static readonly bool _maskCredentials;
        private static readonly bool _maskPersonallyIdentifiableInfo;
    }
}
