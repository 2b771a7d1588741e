using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using static MsrLib.SigCapPoint;

namespace MsrLib {
    /// <summary>
    /// Enumerating the data returns the same points as GetDataPoints.
    /// </summary>
    public interface ISigCapData : IEnumerable<SigCapPoint>
    {
        SigCapPoint[] GetDataPoints();

        /// <summary>
        /// If true, then the device reported that it does not have enough information to verify
        /// that the signature data is correct. Applications will want to reject the signature
        /// and cancel the transaction.
        /// </summary>
        Boolean Suspect { get; }

        /// <summary>
        /// With drivers that support it this property returns the size of the signature capture 
        /// zone defined by the device configuration. Otherwise returns an empty size.
        /// </summary>
        Size Size { get; }

        /// <summary>
        /// Calls the renderer's Start, then MoveTo once per point, then Finish.
        /// </summary>
        void Render(ISigCapRenderer renderer);
    }

    public interface ISigCapRenderer
    {
        void Start();

        /// <summary>
        /// penDown false means move without drawing, which starts a new stroke.
        /// </summary>
        void MoveTo(Point pt, bool penDown);

        void Finish();
    }

}
