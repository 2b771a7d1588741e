// Stands in for LibUsbDotNet: device arrival notices. On Linux a new device shows up as a node
// under /dev/bus/usb/BBB/DDD; the notifier watches that tree.
using System;
using System.IO;
using LibUsbDotNet.DeviceNotify.Info;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.DeviceNotify
{
    public enum EventType
    {
        DeviceArrival,
        DeviceRemoveComplete,
    }

    public enum DeviceType
    {
        DeviceInterface,
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        internal DeviceNotifyEventArgs(EventType eventType, DeviceType deviceType, IUsbDeviceNotifyInfo device)
        {
            EventType = eventType;
            DeviceType = deviceType;
            Device = device;
        }

        public EventType EventType { get; private set; }

        public DeviceType DeviceType { get; private set; }

        public IUsbDeviceNotifyInfo Device { get; private set; }
    }

    public interface IDeviceNotifier
    {
        bool Enabled { get; set; }

        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    public static class DeviceNotifier
    {
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            return new LinuxDeviceNotifier("/dev/bus/usb");
        }
    }

    internal sealed class LinuxDeviceNotifier : IDeviceNotifier
    {
        private readonly FileSystemWatcher _watcher;

        /// <summary>
        /// With no USB device tree (a container, another OS) the notifier never raises anything.
        /// </summary>
        public LinuxDeviceNotifier(string root)
        {
            if (Directory.Exists(root))
            {
                _watcher = new FileSystemWatcher(root);
                _watcher.IncludeSubdirectories = true;
                _watcher.Created += OnCreated;
            }
        }

        public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

        public bool Enabled
        {
            get { return _watcher != null && _watcher.EnableRaisingEvents; }
            set
            {
                if (_watcher != null)
                    _watcher.EnableRaisingEvents = value;
            }
        }

        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            // The node is named after the device's address, its directory after the bus.
            byte bus, address;
            if (!byte.TryParse(Path.GetFileName(Path.GetDirectoryName(e.FullPath)), out bus) ||
                !byte.TryParse(Path.GetFileName(e.FullPath), out address))
                return;
            foreach (UsbRegistry reg in UsbDevice.AllDevices)
            {
                if (reg.Bus == bus && reg.Address == address)
                {
                    EventHandler<DeviceNotifyEventArgs> handler = OnDeviceNotify;
                    if (handler != null)
                        handler(this, new DeviceNotifyEventArgs(EventType.DeviceArrival, DeviceType.DeviceInterface, new UsbDeviceNotifyInfo(reg)));
                    return;
                }
            }
        }
    }
}

namespace LibUsbDotNet.DeviceNotify.Info
{
    public interface IUsbDeviceNotifyInfo
    {
        int IdVendor { get; }

        int IdProduct { get; }

        string Name { get; }

        bool Open(out UsbDevice usbDevice);
    }

    internal sealed class UsbDeviceNotifyInfo : IUsbDeviceNotifyInfo
    {
        private readonly UsbRegistry _registry;

        public UsbDeviceNotifyInfo(UsbRegistry registry)
        {
            _registry = registry;
        }

        public int IdVendor { get { return _registry.Vid; } }

        public int IdProduct { get { return _registry.Pid; } }

        public string Name { get { return _registry.SymbolicName; } }

        public bool Open(out UsbDevice usbDevice)
        {
            return _registry.Open(out usbDevice);
        }
    }
}
