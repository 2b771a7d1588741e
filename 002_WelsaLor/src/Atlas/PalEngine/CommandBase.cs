using System;

namespace Atlas.PalEngine
{
    // This file contains the base elements of the PAL manifest engine,
    // shared by commands, devices and files.


    /// <summary>
    /// CommandBase handles the legal details of filtering commands by firmware version, supported
    /// device type, and locality in a manifest.
    /// </summary>
    public abstract class CommandBase
    {
        public abstract CommandClass CommandClass { get; }

        #region ManifestCodeInformation

        /// <summary>
        /// Source-text file this command was received in
        /// </summary>
        public string ManifestFilename { get { return _filename;  } set { _filename = value; } }

        /// <summary>
        /// Source text line number where this command was received
        /// </summary>
        public int ManifestLineNumber { get { return _lineNumber; } set { _lineNumber = value; } }

        /// <summary>
        /// Raw data in this command's manifest element
        /// </summary>
        public string ManifestText { get { return _rawText; } set { _rawText = value; } }

        public string GetManifestLocation()
        {
            return (ManifestFilename ?? "unknown-file") + ":" + ManifestLineNumber;
        }

        //----
        string _filename;
        int _lineNumber;
        string _rawText;
        #endregion

        #region Configuration/Legality of commands

        /// <summary>
        /// Must match target device, such as 'INGENICO' => ['IPP350', 'IPP320', etc]
        /// </summary>
        public string FirmwareType {
            get { return _firmwareType; }
            set { _firmwareType = value; } 
        }

        /// <summary>
        /// Can only apply to firmware >= this version => 1.0.0.001
        /// </summary>
        public string MinVer
        {
            get { return _minVer; }
            // Leading zeros are stripped so that "01.2" and "1.2" compare as equal.
            set { _minVer = value == null ? null : value.TrimStart('0'); }
        }

        /// <summary>
        /// Can only apply to firmware &lt;= this version => 1.2.0.001
        /// </summary>
        public string MaxVer 
        {
            get { return _maxVer; }
            set { _maxVer = value == null ? null : value.TrimStart('0'); }
        }

        /// <summary>
        /// Will not apply to any device running this version => 1.1.0.001
        /// (known-bad versions)
        /// </summary>
        public string NotVer 
        {
            get { return _notVer; }
            set { _notVer = value == null ? null : value.TrimStart('0'); }
        }

        /// <summary>
        /// If set, then this device driver must be present (for conditional downloads)
        /// </summary>
        public string Driver 
        {
            get { return _driver; }
            set { _driver = value; } 
        }

        /// <summary>
        /// Match host device ID against a list of possible target devices. This is more
        /// specific than FirmwareType as it is device-specific.
        /// </summary>
        public string[] ProfileIds 
        { 
            get { return _profileIds; } 
            set { _profileIds = value; } 
        }

        /// <summary>
        /// If true, this command matches the given driver type. If this
        /// node doesn't specify a driver type, then true is always returned.
        /// </summary>
        /// <param name="driver"></param>
        /// <returns></returns>
        public bool IsValidForDriver(string driver)
        {
            // The driver match is exact and case-sensitive.
            if (this.Driver == null)
                return true;
            if (this.Driver == driver)
                return true;
            return false;
        }

        /// <summary>
        /// Test for compatibility with the given device type.
        /// </summary>
        /// <param name="deviceFirmwareType"></param>
        /// <returns></returns>
        public bool IsValidForFirmwareType(string deviceFirmwareType)
        {
            if (this.FirmwareType == null)
                return true;
            if (this.FirmwareType == deviceFirmwareType)
                return true;
            return false;
        }

        /// <summary>
        /// Test for compatibility with the given device version.
        /// </summary>
        /// <param name="deviceFirmwareVersion"></param>
        /// <returns></returns>
        public bool IsValidForFirmwareVersion(string deviceFirmwareVersion)
        {
            deviceFirmwareVersion = deviceFirmwareVersion == null ? null : deviceFirmwareVersion.TrimStart('0');
            if (this.MinVer != null && CompareVersions(deviceFirmwareVersion, this.MinVer) < 0)
                return false;
            if (this.MaxVer != null && CompareVersions(deviceFirmwareVersion, this.MaxVer) > 0)
                return false;
            if (this.NotVer != null && CompareVersions(deviceFirmwareVersion, this.NotVer) == 0)
                return false;
            return true;
        }

        private static int CompareVersions(string a, string b)
        {
            if (a == null || b == null)
                return StringComparer.Ordinal.Compare(a, b);
            string[] pa = a.Split('.');
            string[] pb = b.Split('.');
            for (int i = 0; i < pa.Length && i < pb.Length; i++)
            {
                string x = pa[i].TrimStart('0');
                string y = pb[i].TrimStart('0');
                int c = (IsDigits(x) && IsDigits(y) && x.Length != y.Length)
                    ? x.Length.CompareTo(y.Length)
                    : StringComparer.Ordinal.Compare(x, y);
                if (c != 0)
                    return c;
            }
            return pa.Length.CompareTo(pb.Length);
        }

        private static bool IsDigits(string s)
        {
            foreach (char ch in s)
            {
                if (ch < '0' || ch > '9')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Test if this command is valid for a given Device Profile ID
        /// </summary>
        /// <param name="deviceProfileId"></param>
        /// <returns></returns>
        public bool IsValidForProfileId(string deviceProfileId)
        {
            // No profile list means the command applies to every device, including those with no
            // profile ID.
            if (this.ProfileIds == null)
                return true;
            if (deviceProfileId == null)
                return false;

            foreach(var s in this.ProfileIds)
            {
                if (s == deviceProfileId)
                    return true;
            }
            return false;
        }
        #endregion

        #region embedded fields
        string _firmwareType;
        string _minVer;
        string _maxVer;
        string _notVer;
        string _driver;
        string[] _profileIds;
        #endregion
    }
}
