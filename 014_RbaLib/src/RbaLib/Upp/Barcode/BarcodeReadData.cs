using System;
using RbaLib.Upp.Enums;
using MsrLib;

namespace RbaLib.Upp.Barcode
{

    /// <summary>
    /// Class representing the contents of a barcode read.
    /// </summary>
    internal class BarcodeReadData
    {

        /// <summary>
        /// Gets a value indicating whether the card was successfully read
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// Gets a value indicating the barcode symbology
        /// </summary>
        public UppBarcodeSymbology Symbology { get; }

        /// <summary>
        /// Gets a value indicating whether the barcode data was secured or not
        /// </summary>
        public bool IsEncrypted { get; }

        /// <summary>
        /// Gets a <see cref="SecretString"/> containing the secured barcode data
        /// </summary>
        public SecretString Content { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="BarcodeReadData"/> class
        /// </summary>
        /// <param name="isValid">Value indicating whether a barcode was successfully read</param>
        /// <param name="isEncrypted">Value indicating whether the barcode data was encrypted</param>
        /// <param name="symbology">The read barcode's symbology</param>
        /// <param name="content">SecretString comprising read data</param>
        /// <exception cref="ArgumentNullException"/>
        public BarcodeReadData(bool isValid, bool isEncrypted, UppBarcodeSymbology symbology, SecretString content)
        {
            // Content may be null only when the read failed; a valid read without data is
            // rejected, so callers can rely on Content being set whenever IsValid is true.
            if (isValid && content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }

            // Symbology and IsEncrypted are kept even for an invalid read and carry no checked
            // meaning in that case.
            IsValid = isValid;
            Symbology = symbology;
            IsEncrypted = isEncrypted;
            Content = content;
        }
    }
}
