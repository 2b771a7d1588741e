/*
 * Wraps a supplied Image as signature data; Render returns that same instance.
 */
using System.Drawing;
namespace FenbeVan
{
    public class FccSignatureDataImage : FccSignatureData
    {
        readonly Image _image;

        public FccSignatureDataImage(string formatName, Image image)
        {
            FormatName = formatName;
            _image = image;
        }

        /// <summary>
        /// Computed from the image's RawFormat on every read, not cached.
        /// </summary>
        public override string FormatDescription =>
            new ImageFormatConverter().ConvertToString(_image.RawFormat);

        public override Image Render() => _image;
    }
}
