/*
 * Carries a device's properties to lane-selection handlers. It also offers a settable State slot
 * for caller data and an AttachCanceled event whose current delegate internal code reads through
 * AttachCanceledEvent.
 */
using System;

namespace MsrLib
{
    public sealed class LaneSelectionData
    {
        private MsrDeviceProperties _p;

        internal LaneSelectionData(MsrDeviceProperties p)
        {
            _p = (p);
        }

        public MsrDeviceProperties Properties
        {
            get
            {
                return _p;
            }
        }

        public event EventHandler AttachCanceled;

        private object _state;

        public object State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
            }
        }

        /// <summary>
        /// Returns the event's delegate, which is null while no handler is attached, so internal
        /// code can invoke it.
        /// </summary>
        internal EventHandler AttachCanceledEvent
        {
            get
            {
                return AttachCanceled;
            }
        }
    }
}
