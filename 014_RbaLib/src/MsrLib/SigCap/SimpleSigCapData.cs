using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace MsrLib.SigCap
{
    /// <summary>
    /// Signature data held as a list of points, strokes separated by SigCapPoint.PenUp.
    /// </summary>
    [Serializable]
    public class SimpleSigCapData : ISigCapData
    {
        private readonly SigCapPoint[] _points;
        private readonly Size _size;
        private readonly bool _suspect;

        public SimpleSigCapData(SigCapPoint[] points)
            : this(points, Size.Empty, false)
        {
        }

        public SimpleSigCapData(SigCapPoint[] points, Size size, bool suspect)
        {
            if (points == null)
                throw new ArgumentNullException("points");
            _points = points;
            _size = size;
            _suspect = suspect;
        }

        public SigCapPoint[] GetDataPoints()
        {
            return (SigCapPoint[])_points.Clone();
        }

        public bool Suspect { get { return _suspect; } }

        public Size Size { get { return _size; } }

        /// <summary>
        /// A point after a pen-up (or the first point) starts a new stroke; pen-up points
        /// themselves are not drawn.
        /// </summary>
        public void Render(ISigCapRenderer renderer)
        {
            renderer.Start();
            bool penDown = false;
            foreach (SigCapPoint p in _points)
            {
                if (p.IsPenUp)
                {
                    penDown = false;
                    continue;
                }
                renderer.MoveTo(new Point(p.X, p.Y), penDown);
                penDown = true;
            }
            renderer.Finish();
        }

        public IEnumerator<SigCapPoint> GetEnumerator()
        {
            return ((IEnumerable<SigCapPoint>)_points).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
