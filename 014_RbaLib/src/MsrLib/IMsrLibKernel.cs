/*
 * Central kernel contract for the library. It interns strings as atoms and keeps settings keyed
 * either by atom or by name, raising SettingChanged when one changes. It tracks device lanes,
 * builds new ones through LaneFactory and announces them with LaneCreated. It holds the registered
 * enumerators and factories that device discovery uses, and hosts plug in storage, logging, lane
 * selection and host support through settable properties.
 */
using System;
using System.Collections.Generic;
using MsrLib.Logging;

namespace MsrLib {
    public interface IMsrLibKernel
    {
        Atom AddAtom(String s);

        AtomTable AtomTable { get; }

        bool AutoAttachNewDevices { get; set; }

        /// <summary>
        /// Each setting can be changed by name or by atom, and read back the same two ways through
        /// the GetSetting overloads.
        /// </summary>
        void ChangeSetting(String name, Object newValue);

        void ChangeSetting(Atom settingAtom, Object newValue);

        Atom CopyAtom(Atom a);

        bool DeleteAtom(Atom a);

        Atom FindAtom(String s);

        /// <summary>
        /// Each form has a lane-scoped overload that takes laneId, and every Async variant takes
        /// the same parameters as its synchronous counterpart.
        /// </summary>
        void FindDevice();
        void FindDevice(bool manual);
        void FindDeviceAsync(bool manual);

        void FindDevice(int laneId);
        void FindDevice(int laneId, bool manual);
        void FindDeviceAsync(int laneId, bool manual);

        MsrDeviceLane[] GetAllLanes();

        String GetAtomName(Atom a);

        MsrDeviceLane GetLane(int laneId, bool create);

        Dictionary<String, object> GetNamedSettings();

        object GetSetting(Atom atom);

        object GetSetting(string name);

        Dictionary<Atom, object> GetSettings();

        bool HasPrimaryDevice { get; }

        event EventHandler LaneCreated;

        MsrDeviceLaneFactory LaneFactory { get; set; }

        LaneSelectionCallback LaneSelectionCallback { get; set; }

        ILocalStorageService LocalStorageService { get; set; }


        IMsrLogger Logger { get; set; }

        MsrDeviceLane PrimaryLane { get; }

        /// <summary>
        /// Register and unregister calls return a bool to report the outcome to the caller.
        /// </summary>
        bool RegisterMsrDeviceEnumerator(IMsrDeviceEnumerator enumerator);

        bool RegisterMsrDeviceFactory(IMsrDeviceFactory factory);

        event SettingChangedCallback SettingChanged;

        bool SingleDeviceMode { get; }

        Object SyncRoot { get; }

        bool UnregisterMsrDeviceEnumerator(IMsrDeviceEnumerator enumerator);

        bool UnregisterMsrDeviceFactory(IMsrDeviceFactory factory);

        HostSupportFactory HostSupportFactory { get; set; }
        
    }

    /// <summary>
    /// Signature that the kernel's LaneFactory property uses to build a lane from its creation
    /// parameters.
    /// </summary>
    public delegate MsrDeviceLane MsrDeviceLaneFactory(MsrDeviceLaneCreateParams createParams);

    /// <summary>
    /// Setting-name constants for the HID and libusb enumerators, usable with the string-keyed
    /// setting calls.
    /// </summary>
    public static class MsrLibKernelSettings
    {
        public const String EnableHidEnumerator = "msrlib.enumerators.hid.enable";

        public const String EnableLibUsbEnumerator = "msrlib.enumerators.libusb.enable";
    }

}
