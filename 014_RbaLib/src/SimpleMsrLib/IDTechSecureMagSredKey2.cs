/*
 * Adapts the IDTechSecureMag base driver to one reader model and keeps no state of its own.
 * Construction passes straight to the base class. The static check recognises the device by its
 * vendor and product IDs. The overrides supply the per-model values the base class asks for:
 * command and initialisation timeouts, null-read support, a version-matching pattern, and fixed
 * setting lists for reader and keyboard configuration.
 */
using System.Collections.Generic;
using System.IO;
using MsrLib;
using MsrLib.IoKit;

namespace SimpleMsrLib
{
	/// <summary>
	/// MSR driver for ID Tech SREDKey 2.
	/// </summary>
	internal class IDTechSecureMagSredKey2 : IDTechSecureMag
	{
		#region Constructors
		public IDTechSecureMagSredKey2(IHidDevice dev, bool startStripeRead, TextWriter debugWriter)
			: base(dev, startStripeRead, debugWriter)
		{
		}
		#endregion

		#region Reader Detection
		/// <summary>
		/// True only when the vendor ID matches and the product ID is one of the two accepted
		/// values; any other combination returns false.
		/// </summary>
		public static bool IsSredKey2Reader(IHidDevice dev)
		{
			if (dev.VendorId != 0x0acd)
				return false;
			if (dev.ProductId != 0x4520 && dev.ProductId != 0x4521)
				return false;
			return true;
		}
		#endregion

		#region Reader-specific Values
		protected override int CommandTimeout()
		{
			return 1500;
		}

		protected override int InitializeTimeout()
		{
			return 15000;
		}

		protected override bool SupportsNullReads()
		{
			return true;
		}

		protected override string VersionRegex()
		{
			// Matches three dot-separated digit groups anchored at the end of the string, e.g.
			// "V1.02.003" captures "1.", "02." and "003".
			return @"(\d+\.)(\d+\.)(\d+)$";
		}
		#endregion

		#region Configuration
		public override List<IDTechSetting> GetReaderConfiguration()
		{
            return new List<IDTechSetting>
                {
                    new IDTechNumericSetting(IDTechFields.MaskedPANPrefixLength, 6),
                    new IDTechNumericSetting(IDTechFields.MaskOptID, 7)
                };
		}

        /// <summary>
        /// Ignores every parameter and builds a new list of the same five settings on each call, so
        /// callers may change the list freely.
        /// </summary>
        public override List<IDTechSetting> GetKeyboardConfiguration(bool ctrlMode, bool eKey, string lineDelay, string lineLength, string lineTerminator, bool is206)
        {
            List<IDTechSetting> settings = new List<IDTechSetting>();
            settings.AddRange(new IDTechSetting[]
                                  {
                                      new IDTechStringSetting(IDTechFields.Preamble, "\u001E"),
                                      new IDTechStringSetting(IDTechFields.Postamble, "\r"),
                                      new IDTechNumericSetting(IDTechFields.MaskedPANPrefixLength, 6),
                                      new IDTechNumericSetting(IDTechFields.FormatControl, 0x3d),
                                      new IDTechNumericSetting(IDTechFields.SendLrc, 0x31)
                                  });
            return settings;
        }
        #endregion
    }
}
