/*
 * Abstract base for the byte streams that talk to a terminal over TCP, serial or USB. It keeps one
 * multicast DeviceRemoved delegate and attaches to the concrete device's removal signal only on
 * demand: the first subscriber triggers HookRemovedEvent, and removing the last one triggers
 * UnhookRemovedEvent. Subclasses call OnDeviceRemoved to raise the event. Dispose and Close both
 * unhook, then run the virtual Dispose(bool) for subclass cleanup.
 */
using System;

namespace RbaLib
{
    internal abstract class TeliumStreamBase : IDisposable
    {
        private bool deviceRemovedHooked = false;
        private EventHandler deviceRemovedHandlers = null;

        protected abstract void HookRemovedEvent();
        protected abstract void UnhookRemovedEvent();

        public abstract int PreferredReceiveBufferLength
        {
            get;
        }
        
        public abstract string DevicePath
        {
            get;
        }
        
        public abstract MsrLib.MsrDeviceTransport Transport
        {
            get;
        }

        public abstract void Flush();
        
        public abstract int Read(byte[] buffer, int offset, int count);
        
        public abstract void Write(byte[] buffer, int offset, int count);
        
        public virtual event EventHandler DeviceRemoved
        {
            add
            {
                // Locking on this keeps the hooked flag and the delegate list consistent when
                // several threads subscribe or unsubscribe at once.
                lock (this)
                {
                    deviceRemovedHandlers += value;
                    if (!deviceRemovedHooked)
                    {
                        HookRemovedEvent();
                        deviceRemovedHooked = true;
                    }
                }
            }
            remove
            {
                lock (this)
                {
                    deviceRemovedHandlers -= value;
                    // Unhook runs whenever the list ends up empty, even if the handler being
                    // removed was never added.
                    if (deviceRemovedHandlers == null)
                    {
                        UnhookRemovedEvent();
                        deviceRemovedHooked = false;
                    }
                }
            }
        }

        protected virtual void OnDeviceRemoved(EventArgs e)
        {
            // Copying the delegate to a local means a handler removed on another thread between
            // the null check and the call cannot cause a call on null.
            EventHandler handler = deviceRemovedHandlers;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnDeviceRemoved(object ignored, EventArgs e)
        {
            OnDeviceRemoved(e);
        }
        
        #region IDisposable Members

        public void Dispose()
        {
            // Unhook is called unconditionally, so overrides must cope with being called when
            // nothing was hooked.
            UnhookRemovedEvent();
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion

        public virtual IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            // The base offers no asynchronous reads; callers use the blocking Read.
            throw new NotSupportedException();
        }

        public virtual int EndRead(IAsyncResult asyncResult)
        {
            throw new NotSupportedException();
        }

        public void Close()
        {
            Dispose();
        }
    }
}
