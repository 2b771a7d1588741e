/*
 * Wraps captured signature data behind a common shape: a format name, a description and a way to
 * draw the signature as an image. The points variant holds an ISigCapData, reports a null
 * description and delegates drawing to SignatureUtil.RenderSignature.
 */
using MsrLib;
using WelsaLor;
using System.Drawing;

namespace FenbeVan
{
    public abstract class FccSignatureData
    {
        public abstract string FormatDescription { get; }
        public abstract Image Render();
        public string FormatName { get; set; }
    }

    public class FccSignatureDataPoints : FccSignatureData
    {
        private readonly ISigCapData _scd;
        private readonly string _formatDescription;

        public ISigCapData SigCapData
        {
            get { return _scd; }
        }

        public FccSignatureDataPoints(string formatName, ISigCapData scd)
        {
            this.FormatName = formatName;
            _scd = scd;
        }

        public override string FormatDescription
        {
            get { return null; }
        }

        public override Image Render()
        {
            return SignatureUtil.RenderSignature(_scd);
        }
    }
}
