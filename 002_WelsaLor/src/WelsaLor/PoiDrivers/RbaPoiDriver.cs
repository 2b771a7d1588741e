/*
 * Adds RBA-specific behavior to the shared driver through device Ioctl calls that look up host
 * files, read configuration entries and write form variables. Two configuration reads are cached.
 * The label-form flag lives in the device's UserData and is shared by every driver object on that
 * device, while the STB flag is kept per driver object. DCC prompts use a labelled form when its
 * file exists, otherwise a fallback form whose variables are written first.
 */
using MsrLib;
using MsrLib.Rba;
using System.Security.Cryptography.X509Certificates;
using MsrLib.Logging;
using WelsaLor.ResourceStrings;

namespace WelsaLor.PoiDrivers
{
    // Magellan / Trident driver: uses RBA protocol
    internal class RbaPoiDriver : SharedUppRbaPoiDriver
    {
        const int IOCTL_RBA_FIND_FILE = 0x410035;
        const int IOCTL_RBA_READ_CONFIG = 0x410005;
        const int IOCTL_RBA_WRITE_VARIABLE = 0x410032;

        /// <summary>
        /// A static key object, so every driver instance uses the same UserData slot on a given
        /// device.
        /// </summary>
        static readonly object _hasLabelBasedForms = new object();

        protected override bool HasLabelBasedForms
        {
            get
            {
                // A missing entry unboxes to null, so the first call reads config 0014/0011 and
                // stores whether it equals '1'.
                var val = (bool?)_dev.UserData[_hasLabelBasedForms];
                if (val.HasValue)
                    return val.Value;
                var hasLabelBasedForms = ((string)GetConfigurationValue("0014", "0011")) == "1";
                _dev.UserData[_hasLabelBasedForms] = hasLabelBasedForms;
                return hasLabelBasedForms;
            }
        }

        private bool? _stbHackNeeded = null;

        public RbaPoiDriver(IMsrDeviceInstance dev) : base(dev)
        {
        }

        /// <summary>
        /// Read once per driver object from config 5/5; any value other than '0', including null,
        /// counts as needed.
        /// </summary>
        public override bool StbHackNeeded()
        {
            if (_stbHackNeeded.HasValue)
                return _stbHackNeeded.Value;
            var config = (string)GetConfigurationValue("5", "5");
            _stbHackNeeded = config != "0";
            return _stbHackNeeded.Value;
        }

        protected override UserInputOptions GetDccPromptOptions(DccPromptRequest req)
        {
            // Lodging prompts look for DCC_A1.K3Z and others for DCC_R2.K3Z; DCC_R1.K3Z is used
            // only when that file is absent.
            var formName = req.PromptStyle == DccPromptStyle.Lodging ? "DCC_A1.K3Z" : "DCC_R2.K3Z";
            if (FileExists(formName))
            {
                return GetDccPromptOptionsWithLabels(req, formName);
            }

            var options = new UserInputOptions
            {
                CustomForm = "DCC_R1.K3Z",
                Mode = UserInputMode.CustomForm,
            };

            // The variables are written before the options are returned, so they are in place when
            // the form is shown. The first currency is the merchant's, "USD" when none is set.
            SetVariable("000001", string.IsNullOrEmpty(req.MerchantLocalCurrencyAlpha) ? "USD" : req.MerchantLocalCurrencyAlpha);
            SetVariable("000002", req.RateResponseData.foreignCurrencyAlpha);   // CustAbbrev00
            SetVariable("000003", req.RateResponseData.rate);                   // Rate00
            SetVariable("000004", req.RateResponseData.margin);                 // Margin00
            SetVariable("000005", req.RateResponseData.foreignAmount);          // TransAmt00
            return options;
        }

        protected override bool FileExists(string fileName)
        {
            const string HOST_PATH = "/HOST/";
            // Looks under /HOST/. The file counts as present when the first element of the result,
            // read as a char, is '0'; a null or empty result counts as absent.
            var doesFileExistBytes = (object[])_dev.Ioctl(IOCTL_RBA_FIND_FILE, HOST_PATH + fileName);

            if (doesFileExistBytes == null || doesFileExistBytes.Length == 0)
                return false;

            // the file type can be an invalid file type "A","M" and "R" - we will ignore this error.
            return (char)doesFileExistBytes[0] == '0';
        }

        protected override FormParameter GetImageSourceOverride(string imageId, string imageFileName)
        {
            // The image file name is supplied as a text override for the image id.
            return new FormTextOverride(imageId, imageFileName);
        }

        private object GetConfigurationValue(string configFileId, string configIndex)
        {
            return _dev.Ioctl(IOCTL_RBA_READ_CONFIG, new string[] { configFileId, configIndex });
        }

        private void SetVariable(string id, string value)
        {
            _dev.Ioctl(IOCTL_RBA_WRITE_VARIABLE, new string[] { id, value });
        }
    }
}
