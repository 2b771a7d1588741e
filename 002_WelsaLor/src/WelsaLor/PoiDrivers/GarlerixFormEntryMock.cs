/*
 * Simulates GARLERIX form entry without a device, picking a canned response from the request's
 * form id. Secure forms check the request's first certificate. They then write a timestamp and
 * fixed numeric fields into an SfeDataEncoder and return its RSA-encrypted output as base64. The
 * signature form returns a stored signature, and the simple input forms return fixed text. Every
 * mocked form first goes through GetMockFormEntryInfo, which reads altConfig to force a cancel or
 * timeout error or a delay, and waits within the request's clamped timeout and cancellation token.
 */
using System;
using MsrLib;
using MsrLib.DataUtil;
using MsrLib.Garlerix;
using MsrLib.Logging;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace WelsaLor.PoiDrivers
{
    // This isn't an actual POI driver!
    // Test driver for GARLERIX Form Entry.
    internal class GarlerixFormEntryMock
    {
        /// <summary>
        /// Field ids passed to SfeDataEncoder.AddNumeric; each secure form writes a different
        /// subset of them.
        /// </summary>
        const int SFE_FIELD_SSN = 2;
        const int SFE_FIELD_PHONE = 3;
        const int SFE_FIELD_INCOME = 4;
        const int SFE_FIELD_EXPENSE = 5;
        const int SFE_FIELD_RENTOWN = 6;
        /// <summary>
        /// Rent/own is sent as a numeric code rather than text, and the mock always answers with
        /// the own code.
        /// </summary>
        const string SFE_VALUE_RENTOWN_RENT = "1";
        const string SFE_VALUE_RENTOWN_OWN = "2";
        const int SFE_FIELD_SSN4 = 7;
        const int SFE_FIELD_ROUTING_NUMBER = 8;
        const int SFE_FIELD_ACCOUNT_NUMBER = 9;
        
        // These are the values encrypted for the mocked GARLERIX responses
        const string MOCK_SSN = "123456789";
        const string MOCK_SSN4 = "6789";
        const string MOCK_PHONE = "9001231234";
        const string MOCK_INCOME = "15000000";
        const string MOCK_EXPENSE = "50000";
        const string MOCK_RENTOWN = SFE_VALUE_RENTOWN_OWN;
        const string MOCK_ROUTING = "123123123";
        const string MOCK_ACCOUNT = "123456789";

        /// <summary>
        /// Each localized variant (_es, _fr) shares its base form's mock. A null formId is treated
        /// as empty, so it falls to the 3143 error with any unknown id instead of throwing.
        /// </summary>
        ResponseBase RunMockedFormEntryRequest(IMsrLogger logger, FormEntryRequest req, MsrLib.IMsrDeviceInstance dev)
        {
            switch (req.formId ?? "")
            {
                case "sfeCreditApp":
                case "sfeCreditApp_es":
                case "sfeCreditApp_fr":
                    return MockFormEntry_SecureFormEntry(logger, req, dev, MockCreditAppData);
                case "sfeAccountLookup":
                case "sfeAccountLookup_es":
                case "sfeAccountLookup_fr":
                    return MockFormEntry_SecureFormEntry(logger, req, dev, MockAccountLookupData);
                case "sfeBankAccount":
                case "sfeBankAccount_es":
                case "sfeBankAccount_fr":
                    return MockFormEntry_SecureFormEntry(logger, req, dev, MockBankAccountData);
                case "tcsig":
                    return MockFormEntry_tcsig(logger, req, dev);
                case "tccode":
                    return MockFormEntry_basicInput(logger, req, dev, "000");
                case "confirmData":
                    return MockFormEntry_basicInput(logger, req, dev, "Y");
                default:
                    return req.CreateErrorResponse("E", "3143", null);
            }
        }

        /// <summary>
        /// Called after WriteTimestamp and before GetCiphertext, so these values are part of the
        /// encrypted block.
        /// </summary>
        void MockCreditAppData(FormEntryRequest r, SfeDataEncoder e)
        {
            e.AddNumeric(SFE_FIELD_SSN, MOCK_SSN);
            e.AddNumeric(SFE_FIELD_PHONE, MOCK_PHONE);
            e.AddNumeric(SFE_FIELD_INCOME, MOCK_INCOME);
            e.AddNumeric(SFE_FIELD_EXPENSE, MOCK_EXPENSE);
            e.AddNumeric(SFE_FIELD_RENTOWN, MOCK_RENTOWN);
        }
        /// <summary>
        /// Account lookup sends only the four-digit SSN value and the phone number.
        /// </summary>
        void MockAccountLookupData(FormEntryRequest r, SfeDataEncoder e)
        {
            e.AddNumeric(SFE_FIELD_SSN4, MOCK_SSN4);
            e.AddNumeric(SFE_FIELD_PHONE, MOCK_PHONE);
        }
        void MockBankAccountData(FormEntryRequest r, SfeDataEncoder e)
        {
            e.AddNumeric(SFE_FIELD_ROUTING_NUMBER, MOCK_ROUTING);
            e.AddNumeric(SFE_FIELD_ACCOUNT_NUMBER, MOCK_ACCOUNT);
        }
        /// <summary>
        /// The certificate is checked before altConfig is consulted, so a missing or non-RSA
        /// certificate is reported even when cancel or timeout was requested. A parse failure, an
        /// empty certificate list and a key that is not an RSACryptoServiceProvider all become a
        /// 3144 error response. The encoder is filled in a fixed order, timestamp first and then
        /// the mocker's fields, and GetCiphertext hands the plaintext to RSA encryption with OAEP
        /// padding.
        /// </summary>
        ResponseBase MockFormEntry_SecureFormEntry(IMsrLogger logger, FormEntryRequest req, MsrLib.IMsrDeviceInstance dev, Action<FormEntryRequest, SfeDataEncoder> mocker)
        {
            X509Certificate2[] certs;
            try
            {
                certs = req.GetCertificates();
            }
            catch (Exception e)
            {
                logger.LogMessage(MsrLibDefaults.MSR_LOG_ERROR, 
                    "Error parsing certificate data: {0}", e);
                return req.CreateErrorResponse("E", "3144", "Cert data is invalid");
            }
            if (certs == null || certs.Length < 1)
            {
                return req.CreateErrorResponse("E", "3144", "Cert data is required");
            }
            RSACryptoServiceProvider rsa;
            if (null == (rsa = (certs[0].PublicKey.Key as RSACryptoServiceProvider)))
            {
                return req.CreateErrorResponse("E", "3144", "Public key is wrong type");
            }

            var mockFormEntryInfo = GetMockFormEntryInfo(logger, req, dev);
            if (mockFormEntryInfo.UseResponse != null)
            {
                return mockFormEntryInfo.UseResponse;
            }

            byte[] _ciphertext;
            // The encoder is disposed once the ciphertext is taken, so GetCiphertext must run
            // inside this block; 214 is passed to its constructor as is.
            using (var builder = new SfeDataEncoder(214))
            {
                builder.WriteTimestamp();
                mocker(req, builder);
                _ciphertext = builder.GetCiphertext((sfe_data) =>
                {
                    return rsa.Encrypt(sfe_data, true);
                });
            }

            var resp = req.CreateAcceptResponse();
            resp.data = Convert.ToBase64String(_ciphertext);
            return resp;
        }
        /// <summary>
        /// Carries an early response; null means the mocked form goes on to produce its normal
        /// result.
        /// </summary>
        class MockFormEntryInfo
        {
            public ResponseBase UseResponse;
        }

        /// <summary>
        /// altConfig 'cancel' sets a 3133 error and 'timeout' sets a 3128 error. 'sleep.N' is
        /// parsed as a delay of N milliseconds, so 'sleep.5000' waits 5000 ms, and a suffix that is
        /// not an integer makes int.Parse throw. Other values, including 'data.' ones, give no
        /// delay. The wait then runs against the clamped timeout and the cancellation token, and a
        /// timeout or cancellation there replaces any response chosen earlier.
        /// </summary>
        MockFormEntryInfo GetMockFormEntryInfo(IMsrLogger logger, FormEntryRequest req, MsrLib.IMsrDeviceInstance dev)
        {
            var info = new MockFormEntryInfo();

            // altConfig can have one of the following:
            // cancel
            // timeout
            // sleep.{milliseconds}
            // data.{text data to return}
            int sleepTime = 0;
            switch (req.altConfig)
            {
                case "cancel":
                    info.UseResponse = req.CreateErrorResponse("E", "3133", null);
                    break;
                case "timeout":
                    info.UseResponse = req.CreateErrorResponse("E", "3128", null);
                    break;
                default:
                    if (req.altConfig != null && req.altConfig.StartsWith("sleep."))
                        sleepTime = int.Parse(req.altConfig.Substring(6));
                    break;
            }

            // With no delay, an already completed task stands in for the sleep, so the normal path
            // does not wait.
            Task task;
            if (sleepTime == 0)
            {
                var tcs = new TaskCompletionSource<int>();
                tcs.SetResult(0);
                task = tcs.Task;
            }
            else
            {
                task = new Task(() => { Thread.Sleep(sleepTime); });
                task.Start();
            }

            // Clamped to 1..600000 ms, with 0 or negative meaning 120000: a timeout of 0 waits up
            // to 120000 ms, and 900000 becomes 600000.
            var finalTimeout = req.timeout;
            if (finalTimeout <= 0)
                finalTimeout = 120000;
            else if (finalTimeout > 600000)
                finalTimeout = 600000;
            try
            {
                // Wait returns false when the limit passes first, giving 3128. Cancelling the
                // request token raises OperationCanceledException, giving 3137. The sleeping task
                // is not stopped in either case.
                if (!task.Wait(finalTimeout, req.CancellationToken))
                {
                    info.UseResponse = req.CreateErrorResponse("E", "3128", null);
                }
            }
            catch (OperationCanceledException)
            {
                info.UseResponse = req.CreateErrorResponse("E", "3137", null);
            }
            return info;
        }

        /// <summary>
        /// Stored signature returned by every tcsig request, in the encoding that
        /// SigCapDataEncoding308200 decodes.
        /// </summary>
        static readonly byte[] mock_sig_data = Convert.FromBase64String
(
@"MIIAXEBASkFHQUVDVUFMQktAREFJQFA4AP9c/1UGDEJ7DgwORHtFeUV8SHsAgChKQEV/RTtARH5OQE5CSUBFQUULQHZBewQMFkJHQFwAS3RARX9Ef0UAe/9bAF5JJnlAfER9R0VDREBLfEh+REJ+SHhQAIAlQkBPQUUAfv9DGwCAIUV9R3hMfEdAR1BQAgCAXf9YfUR6RnxGOkVERX4UQHtFS0hCAIBc/1Q1KCMzfER9RXxFT0dDRn1Ie0IwAFtpO31SAgBI/1YATlUpfEp/RBIeRXsUDCN9SH1HfktAUQBWZEFHAQxBewcMFEN7HRNASUFHQEYAT0BARUV7Q3sUBH1EQEVFTER9HACAIP87OkBEf0V/REBEfE18Tn1Ec0AnR0JEQEx9AFd6IntFfkhGQw9EQE19RXwVPQBISgQMFkR4AE1KA0RATnkEKCJ7QnxEfEc7QEVHQ0d+AIAqWTAA/nb/XiECG39EBkNGQEdFRDwEKDkD"
);

        ResponseBase MockFormEntry_tcsig(IMsrLogger logger, FormEntryRequest req, MsrLib.IMsrDeviceInstance dev)
        {
            var mockFormEntryInfo = GetMockFormEntryInfo(logger, req, dev);
            if (mockFormEntryInfo.UseResponse != null)
            {
                return mockFormEntryInfo.UseResponse;
            }

            // Decode the mocked signature through the device encoding so the requested format is preserved
            var parsed_data = SerializedSignatureData.Create(
                new MsrLib.SigCap.SigCapDataEncoding308200()
                    .Decode(mock_sig_data), req.sigFormat);

            // The data field is the fixed '1'; the signature and its format come from the decoded
            // sample.
            var resp = req.CreateAcceptResponse();
            resp.data = "1";
            resp.sigFormat = parsed_data.Format;
            resp.signature = parsed_data.Data;
            return resp;
        }

        /// <summary>
        /// The altConfig checks run first, so 'cancel' or 'timeout' win over any returned data. A
        /// 'data.' prefix is stripped to form the answer, so 'data.N' on a confirmData form returns
        /// 'N'; otherwise the caller's default is used.
        /// </summary>
        ResponseBase MockFormEntry_basicInput(IMsrLogger logger, FormEntryRequest req, MsrLib.IMsrDeviceInstance dev, string default_data)
        {
            // stall to simulate a prompt being displayed & such
            var mockFormEntryInfo = GetMockFormEntryInfo(logger, req, dev);
            if (mockFormEntryInfo.UseResponse != null)
            {
                return mockFormEntryInfo.UseResponse;
            }

            // Use any data specified via the altConfig, else the default
            string use_data;
            if (req.altConfig != null && req.altConfig.StartsWith("data."))
                use_data = req.altConfig.Substring(5);
            else
                use_data = default_data;

            var resp = req.CreateAcceptResponse();
            resp.data = use_data;
            return resp;
        }
    }
}
