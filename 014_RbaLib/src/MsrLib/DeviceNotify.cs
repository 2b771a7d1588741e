using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MsrLib
{
    /// <summary>
    /// Flags of RegisterDeviceNotification (winuser.h). None: the recipient is a window.
    /// </summary>
    [Flags]
    internal enum DeviceNotifyFlags : int
    {
        None = 0x0,
        ServiceHandle = 0x1,
        AllInterfaceClasses = 0x4,
    }

    internal delegate void DevBroadcastEventHandler(object sender, DevBroadcastEventArgs e);

    /// <summary>
    /// Windows device-change notices (WM_DEVICECHANGE) for one device interface class, received by
    /// a message-only window, so nothing is shown. The thread that creates it must pump messages.
    /// </summary>
    internal sealed class DeviceNotify : NativeWindow, IDisposable
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);
        private static readonly IntPtr BROADCAST_QUERY_DENY = new IntPtr(0x424D5144);

        [DllImport("user32", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);

        [DllImport("user32", SetLastError = true)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        private static readonly DevBroadcastMarshaler _marshaler = new DevBroadcastMarshaler();

        private IntPtr _notification;

        public event DevBroadcastEventHandler EventReceived;

        private DeviceNotify()
        {
        }

        public static DeviceNotify CreateNoWindow(DevBroadcastHeader filter, DeviceNotifyFlags flags)
        {
            var dn = new DeviceNotify();
            dn.CreateHandle(new CreateParams { Parent = HWND_MESSAGE });
            IntPtr pFilter = _marshaler.MarshalManagedToNative(filter);
            try
            {
                dn._notification = RegisterDeviceNotification(dn.Handle, pFilter, (int)flags);
                if (dn._notification == IntPtr.Zero)
                {
                    int error = Marshal.GetLastWin32Error();
                    dn.DestroyHandle();
                    throw new Win32Exception(error);
                }
            }
            finally
            {
                _marshaler.CleanUpNativeData(pFilter);
            }
            return dn;
        }

        /// <summary>
        /// A handler that sets Cancel on a query (remove or configuration change) refuses it.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DEVICECHANGE && m.LParam != IntPtr.Zero)
            {
                var header = (DevBroadcastHeader)_marshaler.MarshalNativeToManaged(m.LParam);
                var e = new DevBroadcastEventArgs((DeviceEventType)m.WParam.ToInt32(), header);
                DevBroadcastEventHandler handler = EventReceived;
                if (handler != null)
                    handler(this, e);
                m.Result = (e.CanCancel && e.Cancel) ? BROADCAST_QUERY_DENY : new IntPtr(1);
                return;
            }
            base.WndProc(ref m);
        }

        public void Dispose()
        {
            if (_notification != IntPtr.Zero)
            {
                UnregisterDeviceNotification(_notification);
                _notification = IntPtr.Zero;
            }
            DestroyHandle();
        }
    }
}
