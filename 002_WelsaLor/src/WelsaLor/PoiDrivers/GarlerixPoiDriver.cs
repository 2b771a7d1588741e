/*
 * Adapts the shared MsrLib driver to GARLERIX form entry. Every form request becomes a custom-form
 * user input, with a FormControl attached when the request carries a certificate or placeholders.
 * The certificate is checked once while the options are built, and FccException with code 3144 is
 * thrown on failure. The returned callback later takes the spd_ form fields, encodes them after a
 * timestamp, and returns them RSA-encrypted as base64. Line display requests are accepted without
 * acting.
 */
using System;
using System.Collections.Generic;
using MsrLib;
using MsrLib.Garlerix;
using MsrLib.Logging;
using MsrLib.DataUtil;
using System.Security.Cryptography.X509Certificates;
using WelsaLor.ResourceStrings;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace WelsaLor.PoiDrivers
{
    // APOS driver
    internal class GarlerixPoiDriver : MsrLibPoiDriver
    {
        IMsrLogger _logger;

        /// <summary>
        /// A null device leaves the logger unset; CreateMock relies on this and assigns the logger
        /// afterwards.
        /// </summary>
        public GarlerixPoiDriver(MsrLib.IMsrDeviceInstance dev) : base(dev)
        {
            if (dev != null)
                _logger = dev.GetLogger();
        }

        // this is for unit testing.
        public static GarlerixPoiDriver CreateMock(IMsrLogger logger)
        {
            return new GarlerixPoiDriver(null) { _logger = logger };
        }

        public override IMsrLogger Logger
        {
            get { return _logger; }
        }

        // We don't need line display support for APOS
        public override ResponseBase LineDisplay(LineDisplayRequest req)
        {
            return req.CreateAcceptResponse();
        }
        
        /// <summary>
        /// Returns null when no certificate is sent, which means no secure encoding. The RSA key is
        /// captured by the returned closure, so certificate errors surface while options are built,
        /// not while the form runs.
        /// </summary>
        SfeEncodeCallback GetSfeEncoder(FormEntryRequest req)
        {
            if (req.certificate == null)
                return null;

            X509Certificate2[] certs;
            try
            {
                certs = req.GetCertificates();
            }
            catch (Exception e)
            {
                Logger.LogMessage(MsrLibDefaults.MSR_LOG_ERROR, 
                    "Error parsing certificate data: {0}", e);
                throw new FccException("E", "3144", ResourceStrings.ResourceStrings.Cert_Data_Parse_Error);
            }
            if (certs == null || certs.Length < 1)
            {
                throw new FccException("E", "3144", ResourceStrings.ResourceStrings.Cert_Data_Missing);
            }
            RSACryptoServiceProvider rsa;
            if (null == (rsa = (certs[0].PublicKey.Key as RSACryptoServiceProvider)))
            {
                throw new FccException("E", "3144", ResourceStrings.ResourceStrings.Unsupported_Public_Key_Type);
            }

            return (IList<KeyValuePair<string, SecretString>> formData) => {
                return SfeEncodeImpl(formData, rsa);
            };
        }

        static string SfeEncodeImpl(IList<KeyValuePair<string, SecretString>> sfeData, RSACryptoServiceProvider _sfe_rsa)
        {
            // A null key is replaced by a newly generated 2048-bit key.
            if (_sfe_rsa == null)
                _sfe_rsa = new RSACryptoServiceProvider(2048); // during mocking

            // Encode the plaintext with error detection
            var encoder = new SfeDataEncoder(216);
            encoder.WriteTimestamp();

            // spd_n_nn and spd_a_nnn
            var spd_pattern = new Regex("^spd_([an])_(\\d+)$");
            foreach (var kvp in sfeData)
            {
                using (var buffer = kvp.Value.GetBuffer())
                {
                    var match = spd_pattern.Match(kvp.Key);
                    if (!match.Success)
                        continue;

                    string field_id_, field_type;
                    field_id_ = match.Groups[2].Value;
                    field_type = match.Groups[1].Value;
                    int field_id = int.Parse(field_id_);

                    switch (field_type)
                    {
                        case "n":
                            encoder.AddNumeric(field_id, buffer.Array);
                            break;
                        case "a":
                            encoder.AddByteArray(field_id, buffer.Array);
                            break;
                    }

                }
            }

            // Encrypt with our public key
            return Convert.ToBase64String(
                encoder.GetCiphertext((byte[] b) =>
                {
                    // RSA with OAEP padding, matching the mock's encryption.
                    return _sfe_rsa.Encrypt(b, true);
                })
            );
        }

        IEnumerable<PlaceholderValue> GetPlaceholderValues(FormEntryRequest req)
        {
            // A missing or empty placeholder list gives null rather than an empty sequence.
            if (req.GetPlaceholders() == null || req.GetPlaceholders().Length == 0)
                return null;
            var ph = new List<PlaceholderValue>();
            foreach (var one_ph in req.GetPlaceholders())
                ph.Add(new PlaceholderValue(one_ph.id, one_ph.value));
            return ph;
        }

        FormControl GetFormControl(FormEntryRequest req)
        {
            // No FormControl is made only when both are absent; a certificate without placeholders
            // still gets one, with PlaceholderValues null.
            if (req.certificate == null && req.GetPlaceholders() == null)
                return null;
            return new FormControl()
            {
                SfeEncoder = GetSfeEncoder(req),
                PlaceholderValues = GetPlaceholderValues(req),
            };
        }

        public override bool SupportsFormEntry
        {
            get { return true; }
        }

        protected override UserInputOptions CreateUserInputOptions(FormEntryRequest req)
        {
            return new UserInputOptions() {
                Mode = UserInputMode.CustomForm,
                CustomForm = req.formId,
                CustomFormParameters = GetFormControl(req),
            };
        }
    }
}
