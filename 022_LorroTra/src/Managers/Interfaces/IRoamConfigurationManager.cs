/*
 * Declares the operations for configuring a payment device. These cover clearing and submitting
 * public keys and contact and contactless AID lists, setting amount, online and response Dol
 * parameter lists, enabling contactless, setting contactless options, and reading the version and
 * device capabilities. Each operation reports through a ConfigurationResponseHandler, except the
 * SetExpected methods, which take only the parameter list.
 */
using System.Collections.Generic;
using LorroTra.Handlers;
using melmelor;

namespace LorroTra.Managers.Interfaces
{
    public interface IRoamConfigurationManager
    {
        void ClearPublicKeys(ConfigurationResponseHandler configurationResponseHandler);
        void SubmitPublicKey(PublicKey publicKey, ConfigurationResponseHandler configurationResponseHandler);
        void ClearAidsList(ConfigurationResponseHandler configurationResponseHandler);
        void SubmitAidsList(HashSet<ApplicationIdentifier> aids, ConfigurationResponseHandler configurationResponseHandler);
        void SubmitContactlessAidsList(HashSet<ApplicationIdentifier> contactlessAids, ConfigurationResponseHandler configurationResponseHandler);
        void SetAmountDol(List<Parameter> parameters, ConfigurationResponseHandler configurationResponseHandler);
        void SetOnlineDol(List<Parameter> parameters, ConfigurationResponseHandler configurationResponseHandler);
        void SetResponseDol(List<Parameter> parameters, ConfigurationResponseHandler configurationResponseHandler);
        void EnableContactless(ConfigurationResponseHandler configurationResponseHandler);

        /// <summary>
        /// All contactless options, including the outcome display time, are set in a single call.
        /// </summary>
        void ConfigureContactlessTransactionsOptions(bool isCvmSupported, bool isAmexSupported,
            bool enableCryptogram17,
            bool enableOnlineCryptogram, bool enableOnline, bool enableMagStripe, bool enableMagChip, bool enableQvsdc,
            bool enableMsd, bool isDpasEmvSupported, bool isDpasMsrSupported, int contactlessOutcomeDisplayTime, ConfigurationResponseHandler configurationResponseHandler);

        void SetContactlessResponseDol(List<Parameter> parameters, ConfigurationResponseHandler configurationResponseHandler);
        void SetContactlessOnlineDol(List<Parameter> parameters, ConfigurationResponseHandler configurationResponseHandler);
        /// <summary>
        /// Unlike their Set counterparts, these take no response handler.
        /// </summary>
        void SetExpectedAmountDol(List<Parameter> parameters);
        void SetExpectedOnlineDol(List<Parameter> parameters);
        void SetExpectedResponseDol(List<Parameter> parameters);
        void SetExpectedContactlessOnlineDol(List<Parameter> parameters);
        void SetExpectedContactlessResponseDol(List<Parameter> parameters);
        void ReadVersion(ConfigurationResponseHandler configurationResponseHandler);
        void GetDeviceCapabilities(ConfigurationResponseHandler configurationResponseHandler);
    }
}
