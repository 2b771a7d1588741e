using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

using MelraRo;

using ICSharpCode.SharpZipLib.BZip2;

using LibUsbDotNet;
using LibUsbDotNet.Main;

using MsrLib;
using MsrLib.HostSupport;
using MsrLib.IoKit;
using MsrLib.Logging;
using MsrLib.Mock;

using RamLib;

using LorroTra;

using RbaLib;
using RbaLib.Upp;

using SimpleMsrLib;

namespace MsrLib
{
    /// <summary>
    /// A mechanism to simplify initialization and usage of MsrLibKernel.
    /// </summary>
    public static class MsrLibKernel
    {
        /// <summary>
        /// Runs once, on first touch of any member of this class, so the kernel instance and the
        /// assembly resolver exist before any facade call is forwarded.
        /// </summary>
        static MsrLibKernel()
        {
            kernel = MsrLibKernelImpl.Instance;
            // The resolver is hooked here rather than in Initialize so that assembly loads
            // triggered by the factory types in Initialize already go through it.
            AppDomain.CurrentDomain.AssemblyResolve +=
                new ResolveEventHandler(OnAssemblyResolveFailed);
        }

        /// <summary>
        /// Maps several assembly names onto this one assembly, so code built against them as
        /// separate assemblies still binds when only this assembly is present. Any other name
        /// returns null and falls through to the runtime's normal failure.
        /// </summary>
        private static Assembly OnAssemblyResolveFailed(
            object sender, ResolveEventArgs args)
        {
            // The simple name is the text before the first comma of the display name; for example
            // "RbaLib, Version=..., Culture=neutral" yields "RbaLib". Version, culture and key are
            // ignored, so any version of a listed name resolves here. RemoveEmptyEntries drops
            // empty pieces, so a name that starts with a comma still yields a first element.
            string name = args.Name.Split(new [] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0];
            switch (name)
            {
                case "MsrLib":
                    return typeof(MsrLibKernel).Assembly;
                case "RbaLib":
                    return typeof(MsrLibKernel).Assembly;
                case "SimpleMsrLib":
                    return typeof(MsrLibKernel).Assembly;
                case "PellaRen.DotNetExtensions":
                    return typeof(MsrLibKernel).Assembly;
                case "PTxCoreLight":
                    return typeof(MsrLibKernel).Assembly;
            }

            return null;
        }

        /// <summary>
        /// True on every Windows platform family value and false on all others, so the HID watcher
        /// is tied to Windows.
        /// </summary>
        private static bool IsHidDeviceWatcherSupported()
        {
            PlatformID pid = Environment.OSVersion.Platform;

            // Win98 and WinMe (W9x-based)
            if (pid == PlatformID.Win32Windows)
                return true;

            // Win2k, WinXP, and newer (NT-based)
            if (pid == PlatformID.Win32NT)
                return true;

            // Win32s
            if (pid == PlatformID.Win32S)
                return true;

            return false;
        }

        /// <summary>
        /// Runs the platform test before reading the setting, so the configuration lookup only
        /// happens on a supported platform.
        /// </summary>
        private static bool ShouldRegisterHidDeviceWatcher()
        {
            if (!IsHidDeviceWatcherSupported())
                return false;

            if (!MsrLibConfig.GetBoolSetting(kernel,
                "msrlib.enumerators.hid.enable", true))
                return false;

            return true;
        }

        /// <summary>
        /// Detects the IOKit framework by the presence of its file at a fixed path. Any exception
        /// while checking, such as a path or permission error, is treated as not supported.
        /// </summary>
        private static bool IsIoKitDeviceWatcherSupported()
        {
            try
            {
                return System.IO.File.Exists("/System/Library/Frameworks/" +
                    "IOKit.framework/IOKit");
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the same "msrlib.enumerators.hid.enable" setting as the Windows HID watcher, so
        /// one switch turns HID enumeration off on both platforms.
        /// </summary>
        private static bool ShouldRegisterIoKitDeviceWatcher()
        {
            if (!IsIoKitDeviceWatcherSupported())
                return false;

            if (!MsrLibConfig.GetBoolSetting(kernel,
                "msrlib.enumerators.hid.enable", true))
                return false;

            return true;
        }

        /// <summary>
        /// Unlike the HID watchers there is no platform test here; only the setting, which defaults
        /// to true, decides.
        /// </summary>
        private static bool ShouldRegisterLibUsbEnumerator()
        {
            if (!MsrLibConfig.GetBoolSetting(kernel,
                "msrlib.enumerators.libusb.enable", true))
                return false;

            return true;
        }

        /// <summary>
        /// Initialization method. Should be called before using this library.
        /// Ensures that new devices are attached automatically when they
        /// arrive.
        /// </summary>
        public static void Initialize()
        {
            // Repeat calls return at once, so factories and enumerators are registered only once.
            // The flag is set only at the very end, so if a step below throws, the next call
            // starts over from the first registration. The flag is unsynchronized, so concurrent
            // first calls can both pass this check.
            if (_initialized)
                return;

            // Factories are registered before any enumerator and before the first scan, so devices
            // found by that scan already have every driver available to them.
            kernel.RegisterMsrDeviceFactory(new RbaMsrDeviceFactory(kernel));
            kernel.RegisterMsrDeviceFactory(new CpxMsrDeviceFactory(kernel));
            kernel.RegisterMsrDeviceFactory(new GarlerixMsrDeviceFactory(kernel));
            kernel.RegisterMsrDeviceFactory(new RamMsrDeviceFactory(kernel));
            kernel.RegisterMsrDeviceFactory(
                new UppMsrDeviceFactory(kernel));
            kernel.RegisterMsrDeviceFactory(new SimpleMsrDeviceFactory());

            // The Roam factory is optional: any exception from the installation check or from the
            // registration is swallowed, and startup goes on without that factory.
            try
            {
                if (RoamMsrLibDeviceFactory.IsRoamInstalled)
                    kernel.RegisterMsrDeviceFactory(new RoamMsrLibDeviceFactory());
            }
            catch (Exception) { }

            // At most one HID watcher is registered. The Windows one takes precedence, and the
            // IOKit one is only tried when the Windows one is not registered.
            if (ShouldRegisterHidDeviceWatcher())
            {
                kernel.RegisterMsrDeviceEnumerator(new HidDeviceEnumerator());
            }
            else if (ShouldRegisterIoKitDeviceWatcher())
            {
                kernel.RegisterMsrDeviceEnumerator(
                    new IoKitHidDeviceEnumerator());
            }

            // LibUSB enumeration is independent of the HID choice and can run alongside either
            // watcher.
            if (ShouldRegisterLibUsbEnumerator())
            {
                kernel.RegisterMsrDeviceEnumerator(
                    new LibUsbDeviceEnumerator());
            }

            // Starts the first scan asynchronously, so Initialize returns without waiting for
            // devices to be found.
            kernel.FindDeviceAsync(false);

            // In single device mode lane 0 is created up front, so it exists even before any
            // device has attached.
            if (SingleDeviceMode)
                GetLane(0, true);

            _initialized = true;
        }

        /// <summary>
        /// Uninitialization method.
        /// </summary>
        public static void Uninitialize()
        {
            // Clears the initialized flag, so a later Initialize call on this facade
            // registers the factories and enumerators again.
            kernel.Uninitialize();
            _initialized = false;
        }

        /// <summary>
        /// Retrieves the object that should be used to synchronize access to
        /// various data structures within the kernel. Each Lane in the kernel has its
        /// own synchronization object which is the object that is used to synchronize
        /// access to that Lane.
        /// </summary>
        public static object SyncRoot
        {
            get
            {
                return kernel.SyncRoot;
            }
        }

        /// <summary>
        /// Provides a mechanism to retrieve the primary pinpad device(that is,
        /// really the Lane used to communicate with the primary pinpad device).  This will
        /// not hold unless the <see cref="HasPrimaryDevice"/> property returns true.
        /// </summary>
        public static MsrDeviceLane PrimaryLane
        {
            get
            {
                return kernel.PrimaryLane;
            }
        }

        /// <summary>
        /// Gets or sets the local storage service which is used to store 
        /// settings (in particular for GARLERIX and RBA drivers for encryption keys)
        /// </summary>
        public static ILocalStorageService LocalStorageService
        {
            get
            {
                return kernel.LocalStorageService;
            }
            set 
            { 
                kernel.LocalStorageService = value; 
            }
        }

        /// <summary>
        /// Retrieves all of the Lanes currently registered with the library.
        /// </summary>
        /// <returns>An array of MsrDeviceLane objects.</returns>
        public static MsrDeviceLane[] GetAllLanes()
        {
            // Simply forwards to the kernel; synchronizing access to lanes is up to the caller,
            // through SyncRoot or each lane's own synchronization object.
            return kernel.GetAllLanes();
        }

        /// <summary>
        /// Retrieves the pinpad device Lane Object associated with the 
        /// specified laneId.
        /// </summary>
        /// <param name="laneId">The id of the Lane you wish to refer to.</param>
        /// <param name="create">
        /// Pass true to create the given Lane if it does not already exist,
        /// or pass 'false' to simply return null if the lane does not exist 
        /// without taking any action.
        /// </param>
        /// <returns>
        /// An open connection to the requested Lane, or null if none exists at
        /// that id.
        /// </returns>
        public static MsrDeviceLane GetLane(int laneId, bool create)
        {
            // With create false this returns null for an unknown laneId, so callers must check the
            // result.
            return kernel.GetLane(laneId, create);
        }

        /// <summary>
        /// True to have Lanes created automatically when a fully supported device
        /// is discovered(device associated with an <see cref="IMsrDeviceFactory"/>.
        /// Default value for this property is true.
        /// </summary>
        public static bool AutoAttachNewDevices
        {
            get
            {
                return kernel.AutoAttachNewDevices;
            }
            set
            {
                kernel.AutoAttachNewDevices = value;
            }
        }

        /// <summary>
        /// A mechanism to instruct the library how to detect the existence of 
        /// new devices to associate with msr interfaces.
        /// Only one registration per Lane is supported, if an enumerator is
        /// already registered to the default Lane, it will be replaced by the
        /// new enumerator given to this function.
        /// </summary>
        /// <param name="enumerator">
        /// The enumerator to use to retrieve a list of devices attached to the
        /// host that possibly provide support for this library.
        /// </param>
        /// <returns>True if successful, false if not.</returns>
        /// <see cref="IMsrDeviceEnumerator"/>
        /// <see cref="IMsrDeviceFactory"/>
        /// <see cref="AutoAttachNewDevices"/>
        public static bool RegisterMsrDeviceEnumerator(
            IMsrDeviceEnumerator enumerator)
        {
            return kernel.RegisterMsrDeviceEnumerator(enumerator);
        }

        /// <summary>
        /// A mechanism to instruct the library how to detect the existence of 
        /// new devices to associate with msr interfaces on a specific Lane.
        /// The enumerator specified will be utilized when searching for devices
        /// when using the FindDevice functions with the specified laneId.
        /// Only one registration per Lane is supported, if an enumerator is
        /// already registered to the specified laneId, it will be replaced by
        /// the new one specified via this call.
        /// </summary>
        /// <param name="enumerator">
        /// The enumerator to use to retrieve a list of devices attached to the
        /// host that possibly provide support for this library.
        /// </param>
        /// <param name="laneId">The id of the lane to register for.</param>
        /// <returns>True if successful, false if not.</returns>
        /// <see cref="IMsrDeviceEnumerator"/>
        /// <see cref="IMsrDeviceFactory"/>
        /// <see cref="AutoAttachNewDevices"/>
        public static bool RegisterMsrDeviceEnumerator(
            IMsrDeviceEnumerator enumerator, int laneId)
        {
            return kernel.RegisterMsrDeviceEnumerator(enumerator, laneId);
        }

        /// <summary>
        /// Restores the kernel to it's original state prior to calling
        /// RegisterMsrDeviceEnumerator.
        /// </summary>
        /// <param name="enumerator">
        /// The enumerator interface to unregister from the library.
        /// </param>
        /// <returns>True if successful, false if not.</returns>
        public static bool UnregisterMsrDeviceEnumerator(
            IMsrDeviceEnumerator enumerator)
        {
            return kernel.UnregisterMsrDeviceEnumerator(enumerator);
        }

        /// <summary>
        /// Restores the kernel to it's original state prior to calling
        /// RegisterMsrDeviceEnumerator for the given Lane.
        /// </summary>
        /// <param name="enumerator">
        /// The enumerator interface to unregister from the library.
        /// </param>
        /// <param name="laneId">The id of the Lane to deregister from.</param>
        /// <returns>True if successful, false if not.</returns>
        public static bool UnregisterMsrDeviceEnumerator(
            IMsrDeviceEnumerator enumerator, int laneId)
        {
            return kernel.UnregisterMsrDeviceEnumerator(enumerator, laneId);
        }

        /// <summary>
        /// A mechanism to instruct the library how to manage a device once it is
        /// discoverable on a Lane.
        /// 
        /// NOTICE: It is no longer necessary to call this function. It is
        /// created internally when the library is Initialized.
        /// 
        /// Only one registration per device provider type is supported(ie, if
        /// a factory to support RBA-protocol pinpads is already registered, a
        /// second one cannot be registered).
        /// </summary>
        /// <param name="factory">
        /// The device interface to use to create device drivers for supported
        /// pinpad devices.
        /// </param>
        /// <returns>True if successful, false if not.</returns>
        private static bool RegisterMsrDeviceFactory(IMsrDeviceFactory factory)
        {
            // Private and unused by the facade; Initialize registers the factories directly on the
            // kernel.
            return kernel.RegisterMsrDeviceFactory(factory);
        }

        /// <summary>
        /// NOTICE: It is no longer necessary to call this function. It is
        /// handled internally when the library is uninitialized.
        /// 
        /// This function restores the kernel to it's original state prior to
        /// calling the AddDeviceProvider function, and initialized the kernel
        /// just prior to having called the UnregisterMsrDevice() function.
        /// </summary>
        /// <param name="factory">
        /// The device factory interface to unregister from the library.
        /// </param>
        /// <returns>True if successful, false if not.</returns>
        private static bool UnregisterMsrDeviceFactory(IMsrDeviceFactory factory)
        {
            // Private, like RegisterMsrDeviceFactory; the facade itself never unregisters a
            // factory.
            return kernel.UnregisterMsrDeviceFactory(factory);
        }

        /// <summary>
        /// Gets or sets the current custom lane Factory.
        /// </summary>
        public static MsrDeviceLaneFactory LaneFactory
        {
            get
            {
                return kernel.LaneFactory;
            }
            set
            {
                kernel.LaneFactory = value;
            }
        }

        /// <summary>
        /// True if any communications Lane on the kernel believes it is the Lane
        /// representing the primary pinpad device, false if not.
        /// </summary>
        public static bool HasPrimaryDevice
        {
            get
            {
                return kernel.HasPrimaryDevice;
            }
        }

        /// <summary>
        /// True if only a single attached device instance is expected to be
        /// available at any given time, false if not.
        /// </summary>
        public static bool SingleDeviceMode
        {
            get
            {
                return kernel.SingleDeviceMode;
            }
        }

        /// <summary>
        /// A callback mechanism for indicating the lane that should be assigned
        /// to the identified MSR device instance.
        /// </summary>
        public static LaneSelectionCallback LaneSelectionCallback
        {
            get
            {
                return kernel.LaneSelectionCallback;
            }
            set
            {
                kernel.LaneSelectionCallback = value;
            }
        }

        /// <summary>
        /// A mechanism to have the library distribute log messages pertaining to
        /// all MSR interfaces.
        /// </summary>
        public static IMsrLogger Logger
        {
            get
            {
                return kernel.Logger;
            }
            set
            {
                kernel.Logger = value;
            }
        }

        /// <summary>
        /// Asynchronously scans the enumerators to find all possible driver instances.
        /// </summary>
        /// <param name="manual">
        /// True to indicate to enumerators that the device enumeration operation
        /// is being user-invoked.
        /// </param>
        public static void FindDeviceAsync(bool manual)
        {
            kernel.FindDeviceAsync(manual);
        }

        /// <summary>
        /// Asynchronously scans the enumerators to find all possible driver instances
        /// and associates them with the given Lane.
        /// </summary>
        /// <param name="laneId">
        /// The ID of the Lane to associate all discovered devices with.
        /// </param>
        /// <param name="manual">
        /// True to indicate to enumerators that the device enumeration operation
        /// is being user-invoked.
        /// </param>
        public static void FindDeviceAsync(int laneId, bool manual)
        {
            kernel.FindDeviceAsync(laneId, manual);
        }

        /// <summary>
        /// Finds devices Synchronously on all of the Lanes.
        /// </summary>
        public static void FindDevice()
        {
            kernel.FindDevice();
        }

        /// <summary>
        /// Finds devices Synchronously on the given Lane.
        /// </summary>
        /// <param name="laneId">The ID of the Lane.</param>
        public static void FindDevice(int laneId)
        {
            kernel.FindDevice(laneId);
        }

        /// <summary>
        /// Finds devices Synchronously on all of the Lanes.
        /// </summary>
        /// <param name="manual">
        /// True to indicate to enumerators that the device enumeration operation
        /// is being user-invoked.
        /// </param>
        public static void FindDevice(bool manual)
        {
            kernel.FindDevice(manual);
        }

        /// <summary>
        /// Finds devices Synchronously on the given Lane.
        /// </summary>
        /// <param name="laneId">The ID of the Lane.</param>
        /// <param name="manual">
        /// True to indicate to enumerators that the device enumeration operation
        /// is being user-invoked.
        /// </param>
        public static void FindDevice(int laneId, bool manual)
        {
            kernel.FindDevice(laneId, manual);
        }

        /// <summary>
        /// An easy mechanism to retrieve a specific lane and attempt to connect
        /// to it if not connected already.
        /// </summary>
        /// <param name="laneId">The ID of the lane.</param>
        /// <returns></returns>
        public static MsrDeviceLane GetLaneAndFindDevice(int laneId)
        {
            return kernel.GetLaneAndFindDevice(laneId);
        }

        /// <summary>
        /// Retrieves the atom table used by the kernel.  For more information
        /// about the use of atoms, see the <see cref="Atom"/> structure.
        /// </summary>
        public static AtomTable AtomTable
        {
            get
            {
                return kernel.AtomTable;
            }
        }

        /// <summary>
        /// Adds an atom to the kernel atom registry.
        /// </summary>
        /// <param name="s">
        /// The string for which the atom should be added.
        /// </param>
        /// <returns></returns>
        public static Atom AddAtom(string s)
        {
            return kernel.AddAtom(s);
        }

        /// <summary>
        /// Copies the specified atom, returning the resultant atom.
        /// </summary>
        /// <param name="a">
        /// The atom to copy.
        /// </param>
        /// <returns>The copied atom.</returns>
        public static Atom CopyAtom(Atom a)
        {
            return kernel.CopyAtom(a);
        }

        /// <summary>
        /// Deletes a reference to the given atom, decrementing the reference
        /// count of the atom.
        /// </summary>
        /// <param name="a">The atom to delete.</param>
        /// <returns>
        /// True if the atom was found and successfully deleted, false if
        /// otherwise
        /// </returns>
        public static bool DeleteAtom(Atom a)
        {
            return kernel.DeleteAtom(a);
        }

        /// <summary>
        /// Finds the atom associated with the given string, or the empty atom
        /// if the atom was not found.
        /// </summary>
        /// <param name="s">The string to search for.</param>
        /// <returns>The atom found or the empty Atom if not found.</returns>
        public static Atom FindAtom(string s)
        {
            return kernel.FindAtom(s);
        }

        /// <summary>
        /// Gets the recognized name associated with the given Atom.
        /// </summary>
        /// <param name="a">The atom to search for.</param>
        /// <returns>The name associated with the atom or null if not found.</returns>
        public static string GetAtomName(Atom a)
        {
            return kernel.GetAtomName(a);
        }

        /// <summary>
        /// Retrieves all of the settings currently recognized by the library.
        /// </summary>
        /// <returns></returns>
        public static Dictionary<Atom, object> GetSettings()
        {
            return kernel.GetSettings();
        }

        /// <summary>
        /// Retrieves all of the settings in the library, named by their
        /// respective configuration parameter strings.
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, object> GetNamedSettings()
        {
            return kernel.GetNamedSettings();
        }

        /// <summary>
        /// Gets the value of the library setting with the given name, or null
        /// if the setting does not exist.
        /// </summary>
        /// <param name="name">The name of the setting.</param>
        /// <returns>
        /// The associated value, or null if the setting was not found.
        /// </returns>
        public static object GetSetting(string name)
        {
            return kernel.GetSetting(name);
        }

        /// <summary>
        /// Gets the value of the library setting with the given setting
        /// atom.
        /// </summary>
        /// <param name="atom">The atom of the setting.</param>
        /// <returns>
        /// The associated value, or null if the setting was not found.
        /// </returns>
        public static object GetSetting(Atom atom)
        {
            return kernel.GetSetting(atom);
        }

        /// <summary>
        /// Changes the setting in the library for the given setting atom to the
        /// given new value.  A settings change event will be generated for all
        /// relative pinpad Lanes in the system as a result of this operation.
        /// If the setting is currently not defined, it will be added.
        /// </summary>
        /// <param name="settingAtom">
        /// The atom identifying the setting to change.
        /// </param>
        /// <param name="newValue">
        /// The value to assign to the setting.
        /// </param>
        public static void ChangeSetting(Atom settingAtom, object newValue)
        {
            kernel.ChangeSetting(settingAtom, newValue);
        }

        /// <summary>
        /// Changes the setting in the library for the given setting atom to the
        /// given new value.  A settings change event will be generated for all
        /// relative pinpad Lanes in the system as a result of this operation.
        /// If the setting is currently not defined, it will be added.
        /// </summary>
        /// <param name="name">The name of the setting to change.</param>
        /// <param name="newValue">
        /// The value to assign to the setting.
        /// </param>
        public static void ChangeSetting(string name, object newValue)
        {
            kernel.ChangeSetting(name, newValue);
        }

        /// <summary>
        /// Gets or sets the host support factory, if any, currently in use
        /// for this library.
        /// </summary>
        public static HostSupportFactory HostSupportFactory
        {
            get
            {
                return kernel.HostSupportFactory;
            }
            set
            {
                kernel.HostSupportFactory = value;
            }
        }

        /// <summary>
        /// An event to identify that a Lane was created through the
        /// library.
        /// </summary>
        public static event EventHandler LaneCreated
        {
            // The event is stored on the kernel, so handlers are attached to the shared kernel
            // instance and not to this static class.
            add { kernel.LaneCreated += value; }
            remove { kernel.LaneCreated -= value; }
        }

        /// <summary>
        /// Allows for a combined report on the given exceptions, reporting not
        /// only the exceptions passed in, but execpetions found its InnerException
        /// childull and combining them into the same report.
        /// </summary>
        /// <param name="ex">
        /// The exception to be reported. The message of this exception and all
        /// inner exception message will be reported.
        /// </param>
        /// <returns>
        /// A report suitable for logging or display containing each individual
        /// exception message.
        /// </returns>
        public static string GetExceptionReport(Exception ex)
        {
            // The null check happens here, before the kernel is involved, so a null argument
            // always fails with ArgumentNullException naming "ex".
            if (ex == null)
                throw new ArgumentNullException("ex");

            return MsrLibKernelImpl.GetExceptionReport(ex);
        }

        /// <summary>
        /// Creates a mock device for testing.
        /// </summary>
        /// <param name="lane">The lane to attach the device to.</param>
        /// <param name="props">The properties of the device to create.</param>
        /// <returns></returns>
        public static MockMsrDevice CreateMockDevice(
            int lane, MsrDeviceProperties props)
        {
            // Passes the shared kernel to the mock device, so mock devices are created against the
            // same kernel as real ones.
            return MockMsrDevice.CreateInternal(lane, props, kernel);
        }

        /// <summary>
        /// Assigned only in the static constructor. Every public member forwards to this one
        /// instance.
        /// </summary>
        private static readonly MsrLibKernelImpl kernel;
        private static bool _initialized = false;
    }
}
