using System;
using System.Diagnostics.CodeAnalysis;

namespace RamLib.Compatability
{
	[SuppressMessage("ReSharper", "StyleCop.SA1649")]
	class RamVersion : IComparable<Version>
	{
	    /// <summary>
		/// Min Firmware Version for Ram2200
		/// </summary>
		public static readonly RamVersion Ram2200 = new RamVersion(new Version(23, 6), new Version(22, 0));

		/// <summary>
		/// Min Firmware Version for Ram2009
		/// </summary>
		public static readonly RamVersion Ram2009 = new RamVersion(new Version(21, 33), new Version(20, 9));

		/// <summary>
		/// Min Firmware Version for Ram2008
		/// </summary>
		public static readonly RamVersion Ram2008 = new RamVersion(new Version(21, 29), new Version(20, 8));

		/// <summary>
		/// Min Firmware Version for Ram2007
		/// </summary>
		public static readonly RamVersion Ram2007 = new RamVersion(new Version(21, 28), new Version(20, 7));

		/// <summary>
		/// Min Firmware Version for Ram2006
		/// </summary>
		public static readonly RamVersion Ram2006 = new RamVersion(new Version(21, 27), new Version(20, 6));

		/// <summary>
		/// Min Firmware Version for Ram2005
		/// </summary>
		public static RamVersion SupportsNonNumericKeypressPrompts = new RamVersion(new Version(21, 18), new Version(20, 5));

		/// <summary>
		/// Min Firmware Version for Ram2006
		/// </summary>
		public static RamVersion SupportsExtendedKeyedEntry = Ram2006;

		/// <summary>
		/// Min Firmware Version for Ram2006
		/// </summary>
		public static RamVersion SupportsUnionPay = Ram2006;

		/// <summary>
		/// Min Firmware Version for Ram2007
		/// </summary>
		public static RamVersion SupportsJCB = Ram2007;

		/// <summary>
		/// Min Firmware Version for Ram2007
		/// </summary>
		public static RamVersion SupportsAmExExpressPayDrlSets = Ram2007;

		/// <summary>
		/// Min Firmware Version for Ram2007
		/// </summary>
		public static RamVersion SupportsVisaDrlSets = Ram2007;

		/// <summary>
		/// Min Firmware Version for Ram2008
		/// </summary>
		public static RamVersion SupportsMobileDeviceRestart = Ram2008;

		/// <summary>
		/// Min Firmware Version for Ram2008
		/// </summary>
		public static RamVersion SupportsMarkupType = Ram2008;

		/// <summary>
		/// Min Firmware Version for Ram2006
		/// </summary>
		public static RamVersion SupportsDirectConfigReport = Ram2006;

		/// <summary>
		/// Min Firmware Version for Ram2009
		/// </summary>
		public static RamVersion SupportsBarCodeReads = Ram2009;

		/// <summary>
		/// Min Firmware Version for Ram2008
		/// </summary>
		public static RamVersion SupportsEcrDisplay = Ram2008;

		/// <summary>
		/// Min Firmware Version for Ram2009
		/// </summary>
		public static RamVersion SupportsFastFileWrite = Ram2009;

		/// <summary>
		/// Min Firmware Version for Firmware write.
		/// </summary>
		public static RamVersion SupportsFirmwareWrite = new RamVersion(new Version(21, 00), new Version(20, 00));

	    public static RamVersion SupportsDccChoiceV2 = new RamVersion(new Version(21, 36), new Version(20, 25));
	    public static RamVersion SupportsDccChoiceV3 = new RamVersion(new Version(21, 52), new Version(20, 25));

        public static RamVersion SupportsMerchantChoiceRouting = Ram2200;
        public static RamVersion SupportsBinList = Ram2200;

        public static RamVersion SupportsStandalonePinRequestBypass = Ram2200;

		private readonly Version _minRequiredDevelopmentVersion;
		private readonly Version _minRequiredProductionVersion;

		/// <summary>
		/// Returns ≤ 0 when "other" meets the minimum. A major below the production major fails. A
		/// matching major compares only the minor. A major equal to the development major compares
		/// with the development minor. Any other major above passes. For example, for Ram2009
		/// (21.33 / 20.9), 20.10 passes, 21.30 fails and 22.0 passes.
		/// </summary>
		public int CompareTo(Version other)
		{
			if (other.Major < _minRequiredProductionVersion.Major)
			{
				return 1;
			}
			if (other.Major == _minRequiredProductionVersion.Major)
			{
				return _minRequiredProductionVersion.Minor.CompareTo(other.Minor);
			}
			if (other.Major == _minRequiredDevelopmentVersion.Major)
			{
				return _minRequiredDevelopmentVersion.Minor.CompareTo(other.Minor);
			}
			return -1;
		}

		/// <summary>
		/// Compatible means equal to or newer than the matching minimum.
		/// </summary>
		internal bool IsCompatible(Version currentVer)
		{
			return CompareTo(currentVer) <= 0;
		}
		
		private RamVersion(Version minRequiredDevelopmentVersion, Version minRequiredProductionVersion)
		{
			_minRequiredDevelopmentVersion = minRequiredDevelopmentVersion;
			_minRequiredProductionVersion = minRequiredProductionVersion;
		}

        /// <summary>
        /// A four-character value is split into two two-character parts: "2109" becomes "21.09",
        /// which parses to 21.9. Any other length is parsed by Version as it stands.
        /// </summary>
        public static Version GetComparableDotVersion(string ramVersion)
        {
            if (ramVersion.Length == 4)
            {
                ramVersion = ramVersion.Substring(0, 2) + "." + ramVersion.Substring(2);
            }
            return new Version(ramVersion);
        }
	}
}
