/*
 * Signature data with a constant format label whose Render produces null rather than an image.
 */
using System.Drawing;
namespace FenbeVan
{
    public class NoOpSignatureData : FccSignatureData
    {
        public NoOpSignatureData() { }
        public override string FormatDescription => "SIG_BIN_2";

        public override Image Render() => null;
    }
}
