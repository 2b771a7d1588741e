using System;
using System.Collections.Generic;
using System.Diagnostics;
using MsrLib.Util;

namespace RbaLib.Upp.Enums
{
    /// <summary>Extensions for the <see cref="UppBarcodeSymbology"/> type and its values</summary>
    internal static class UppBarcodeSymbologyExtensions
    {
        private static readonly Dictionary<UppBarcodeSymbology, string> _barcodeMap;

        /// <summary>
        /// Builds the name table once from each value's description. A value without a description
        /// trips an assertion and is then reported as "unsupported".
        /// </summary>
        static UppBarcodeSymbologyExtensions()
        {
            _barcodeMap = new Dictionary<UppBarcodeSymbology, string>();
            foreach (UppBarcodeSymbology item in Enum.GetValues(typeof(UppBarcodeSymbology)))
            {
                string description;
                if (DescriptionUtilities.TryGetDescription(item, out description))
                {
                    _barcodeMap[item] = description;
                }
                else
                {
                    Trace.Assert(false, string.Format("Description is required for {0} values", typeof(UppBarcodeSymbology).Name));
                }
            }
        }

        /// <summary>Returns the name of the <see cref="UppBarcodeSymbology"/> enumeration</summary>
        /// <param name="symbology">The <see cref="UppBarcodeSymbology"/> instance</param>
        /// <returns>
        /// The string description of the enumeration if successful; otherwise, it returns
        /// the string 'unsupported'.
        /// </returns>
        internal static string ConvertToBarcodeSymbologyName(this UppBarcodeSymbology symbology)
        {
            string result;
            // An unmapped value yields "unsupported" instead of throwing.
            if (_barcodeMap.TryGetValue(symbology, out result))
            {
                return result;
            }

            return "unsupported";
        }
    }
}
