/*
 * Adapts the library's ConfigurationManager to IRoamConfigurationManager: each method hands its
 * arguments unchanged to the matching library call and returns nothing. All but the
 * SetExpected...Dol methods take a ConfigurationResponseHandler, whose onResponse logs the result,
 * writes some values into ConfigurationData and sets its wait signal. To block on a result, a
 * caller resets that signal with SetWait, calls the method, then calls WaitForResponse. No state
 * is kept beyond the wrapped library object.
 */
using System.Collections.Generic;
using LorroTra.Handlers;
using LorroTra.Managers.Interfaces;
using melmelor;

namespace LorroTra.Managers
{
    public class RoamConfigurationManager : IRoamConfigurationManager
    {
        /// <summary>
        /// Supplied by the caller, for example from RoamDeviceManager.GetConfigurationManager; a
        /// null here surfaces only on the first call.
        /// </summary>
        private readonly ConfigurationManager _configurationManager;
        
        public RoamConfigurationManager(ConfigurationManager configurationManager)
        {
            _configurationManager = configurationManager;
        }

        /// <summary>
        /// Each clear or submit is its own command with its own response; reusing one handler for
        /// two commands without SetWait and WaitForResponse between them lets the first response
        /// satisfy the second wait.
        /// </summary>
        public void ClearPublicKeys(ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.clearPublicKeys(configurationResponseHandler);
        }

        public void SubmitPublicKey( PublicKey publicKey, ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.submitPublicKey(publicKey, configurationResponseHandler);
        }

        public void ClearAidsList(ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.clearAIDSList(configurationResponseHandler);
        }

        /// <summary>
        /// The set is forwarded as given; ConfigurationResponseHandler only logs an AidList when
        /// one comes back in a response map.
        /// </summary>
        public void SubmitAidsList(HashSet<ApplicationIdentifier> aids, ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.submitAIDList(aids, configurationResponseHandler);
        }

        public void SubmitContactlessAidsList(HashSet<ApplicationIdentifier> contactlessAids, ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.submitContactlessAIDList(contactlessAids, configurationResponseHandler);
        }

        /// <summary>
        /// A failure reported under a DOL command name sets DolErrorOccured in the handler, and
        /// nothing there clears it.
        /// </summary>
        public void SetAmountDol(List<Parameter> parameters, ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.setAmountDOL(parameters, configurationResponseHandler);
        }

        public void SetOnlineDol(List<Parameter> parameters, ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.setOnlineDOL(parameters, configurationResponseHandler);
        }

        public void SetResponseDol(List<Parameter> parameters, ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.setResponseDOL(parameters, configurationResponseHandler);

        }

        /// <summary>
        /// Enable and disable are separate commands with no local flag, so the contactless state is
        /// known only from responses.
        /// </summary>
        public void EnableContactless(ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.enableContactless(configurationResponseHandler);
        }

        public void DisableContactless(ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.disableContactless(configurationResponseHandler);
        }

        /// <summary>
        /// The twelve values pass positionally in the same order, and the eleven bools sit side by
        /// side, so two swapped flags still compile.
        /// </summary>
        public void ConfigureContactlessTransactionsOptions(bool isCvmSupported, bool isAmexSupported, bool enableCryptogram17, bool enableOnlineCryptogram, 
            bool enableOnline, bool enableMagStripe, bool enableMagChip, 
            bool enableQvsdc, bool enableMsd,
            bool isDpasEmvSupported, bool isDpasMsrSupported, int contactlessOutcomeDisplayTime, ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.configureContactlessTransactionsOptions(isCvmSupported, isAmexSupported, enableCryptogram17, enableOnlineCryptogram,
                enableOnline, enableMagStripe, enableMagChip,
                enableQvsdc, enableMsd,
                isDpasEmvSupported, isDpasMsrSupported, contactlessOutcomeDisplayTime, configurationResponseHandler);
        }

        /// <summary>
        /// Only the handler parameter's name differs from the other methods; pinPadOptions and
        /// backlightControl go through as raw bytes with no range check here.
        /// </summary>
        public void ConfigureUserInterfaceOptions(int cardInsertionTimeout, string merchantLanguageCode, byte pinPadOptions, byte backlightControl, ConfigurationResponseHandler handler)
        {
            _configurationManager.configureUserInterfaceOptions(cardInsertionTimeout, merchantLanguageCode, pinPadOptions, backlightControl, handler);
        }

        public void ConfigureBeep(bool disabledReadMagneticCardBeep, bool disabledRemovCardBeep, bool disabledEmvStartTransactionBeep, ConfigurationResponseHandler handler)
        {
            _configurationManager.configureBeep(disabledReadMagneticCardBeep, disabledRemovCardBeep, disabledEmvStartTransactionBeep, handler);
        }

        /// <summary>
        /// Contactless DOLs are set separately from the contact ones above and have their own
        /// expected-list counterparts below.
        /// </summary>
        public void SetContactlessResponseDol(List<Parameter> parameters, ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.setContactlessResponseDOL(parameters, configurationResponseHandler);
        }

        public void SetContactlessOnlineDol(List<Parameter> parameters, ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.setContactlessOnlineDOL(parameters, configurationResponseHandler);

        }
                
        /// <summary>
        /// No handler is passed, so this call sets no ConfigurationResponseHandler signal; pairing
        /// it with WaitForResponse ends in the timeout exception unless the signal was already set.
        /// </summary>
        public void SetExpectedAmountDol(List<Parameter> parameters)
        {
            _configurationManager.setExpectedAmountDOL(parameters);
        }
        
        public void SetExpectedOnlineDol(List<Parameter> parameters)
        {
            _configurationManager.setExpectedOnlineDOL(parameters);
        }
        
        public void SetExpectedResponseDol(List<Parameter> parameters)
        {
            _configurationManager.setExpectedResponseDOL(parameters);
        }

        public void SetExpectedContactlessOnlineDol(List<Parameter> parameters)
        {
            _configurationManager.setExpectedContactlessOnlineDOL(parameters);
        }

        public void SetExpectedContactlessResponseDol(List<Parameter> parameters)
        {
            _configurationManager.setExpectedContactlessResponseDOL(parameters);
        }

        /// <summary>
        /// The handler stores ConfigurationRevisionNumber as ReaderVersion and keeps VersionInfo
        /// when the response map carries them.
        /// </summary>
        public void ReadVersion(ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.readVersion(configurationResponseHandler);
        }

        /// <summary>
        /// On success the handler indexes ApplicationSerialNumber directly, so a response without
        /// it throws inside the callback and the wait times out.
        /// </summary>
        public void GetDeviceCapabilities(ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.getDeviceCapabilities(configurationResponseHandler);
        }

        public void ResetDevice(ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.resetDevice(configurationResponseHandler);
        }

        /// <summary>
        /// The command text is forwarded unchanged, with no validation or formatting here.
        /// </summary>
        public void SendRawCommand(string command, ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.sendRawCommand(command, configurationResponseHandler);
        }

        public void GenerateBeep(ConfigurationResponseHandler configurationResponseHandler)
        {
            _configurationManager.generateBeep(configurationResponseHandler);
        }
    }
}
