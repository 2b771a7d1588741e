/*
 * Converts the variable-length DEV_BROADCAST structures of WM_DEVICECHANGE between native memory
 * and the managed DevBroadcastHeader family, as an ICustomMarshaler that the interop runtime
 * obtains through GetInstance. Native to managed reads the common 12-byte header, copies dbcc_size
 * raw bytes, then picks a nested wire class by device type to decode the trailing fields. Managed
 * to native wraps the object in the matching wire class, asks it for its byte size, allocates that
 * much from the global heap and has it write the header, the payload and a UTF-16 terminator.
 * Memory returned by MarshalManagedToNative is released by CleanUpNativeData with FreeHGlobal.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MsrLib
{
    /// <summary>
    /// A generic mashhaler for talking with the variable sized data objects in the WM_DEVICECHANGE message.
    /// </summary>
    class DevBroadcastMarshaler : ICustomMarshaler
    {
        private string _cookie;

        public DevBroadcastMarshaler() { }
        public DevBroadcastMarshaler(string cookie)
        {
            this._cookie = cookie;
        }

        /// <summary>
        /// ICustomMarshaler requires this static factory; the runtime passes the marshal cookie
        /// string, and each call builds a fresh instance holding it.
        /// </summary>
        public static ICustomMarshaler GetInstance(string cookie)
        {
            return new DevBroadcastMarshaler(cookie);
        }

        /// <summary>
        /// Pointer arithmetic goes through long so that offsets are added to the full 64-bit
        /// address rather than a truncated value.
        /// </summary>
        private static IntPtr PtrAdd(IntPtr a, int b)
        {
            return (IntPtr)((long)a + b);
        }
        private static IntPtr PtrAdd(IntPtr a, IntPtr b)
        {
            return (IntPtr)((long)a + (long)b);
        }

        #region ICustomMarshaler Members

        public void CleanUpManagedData(object ManagedObj)
        {
            // Nothing to do since all data can be garbage collected.
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            if (pNativeData == IntPtr.Zero)
                return;

            // Pairs with the AllocHGlobal in MarshalToNative; a zero pointer, which is returned
            // for null objects, is skipped.
            Marshal.FreeHGlobal(pNativeData);
        }

        public int GetNativeDataSize()
        {
            // Minus one tells the runtime the native size varies, since each structure's length
            // depends on its name string.
            return -1;  // Not a fixed size.
        }

        public IntPtr MarshalManagedToNative(object ManagedObj)
        {
            if (ManagedObj == null)
                return IntPtr.Zero;

            // The three handled types are siblings under DevBroadcastHeader, so test order does
            // not matter; a bare DevBroadcastHeader or any other type ends in
            // NotSupportedException.
            if (ManagedObj is DevBroadcastDeviceInterface)
                return MarshalManagedToNative((DevBroadcastDeviceInterface)ManagedObj);
            else if (ManagedObj is DevBroadcastPort)
                return MarshalManagedToNative((DevBroadcastPort)ManagedObj);
            else if (ManagedObj is DevBroadcastUserDefined)
                return MarshalManagedToNative((DevBroadcastUserDefined)ManagedObj);
            else
                throw new NotSupportedException(String.Format("Cannot marshal objects of type {0}", ManagedObj.GetType()));
        }

        public IntPtr MarshalManagedToNative(DevBroadcastDeviceInterface ManagedObj)
        {
            if (ManagedObj == null)
                return IntPtr.Zero;
            return MarshalToNative(new DevBroadcastDeviceInterfaceW(ManagedObj));
        }

        private IntPtr MarshalToNative(DevBroadcastHeaderW s)
        {
            // SizeOf is asked before allocation so the buffer holds header, payload and
            // terminator; MarshalToNative then fills it in place.
            IntPtr p = Marshal.AllocHGlobal(s.SizeOf());
            s.MarshalToNative(p);
            return p;
        }

        public IntPtr MarshalManagedToNative(DevBroadcastUserDefined ManagedObj)
        {
            if (ManagedObj == null)
                return IntPtr.Zero;

            return MarshalToNative(new DevBroadcastUserDefinedW(ManagedObj));
        }

        public IntPtr MarshalManagedToNative(DevBroadcastPort ManagedObj)
        {
            if (ManagedObj == null)
                return IntPtr.Zero;

            return MarshalToNative(new DevBroadcastPortW(ManagedObj));
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            if (pNativeData == IntPtr.Zero)
                return null;

            // Only the three leading ints are read first, which is enough to learn the device type
            // and total length before the specific layout is chosen.
            var header = (DevBroadcastHeaderW)Marshal.PtrToStructure(pNativeData, typeof(DevBroadcastHeaderW));

            DevBroadcastType type = (DevBroadcastType)header.dbcc_devicetype;
            // The whole native structure, dbcc_size bytes as reported by the sender, is copied so
            // callers keep the original bytes even for types not decoded here.
            byte[] rawData = new byte[header.dbcc_size];
            Marshal.Copy(pNativeData, rawData, 0, rawData.Length);

            switch (type)
            {
                case DevBroadcastType.DeviceInterface:
                    return MarshalNativeToManaged_DevBroadcastDeviceInterface(type, rawData, pNativeData);

                case DevBroadcastType.Port:
                    return MarshalNativeToManaged_DevBroadcastPort(type, rawData, pNativeData);

                case DevBroadcastType.UserDefined:
                    return MarshalNativeToManaged_DevBroadcastUserDefined(type, rawData, pNativeData);
            }

            // Device types other than the three handled ones still yield a header carrying their
            // type and raw bytes.
            return new DevBroadcastHeader(type, rawData);
        }

        private DevBroadcastPort MarshalNativeToManaged_DevBroadcastPort(DevBroadcastType type, byte[] rawData, IntPtr pNativeData)
        {
            var data = new DevBroadcastPortW();
            data.MarshalFromNative(pNativeData);

            return new DevBroadcastPort(type, rawData, data.dbcp_name);
        }

        private DevBroadcastDeviceInterface MarshalNativeToManaged_DevBroadcastDeviceInterface(DevBroadcastType type, byte[] rawData, IntPtr pNativeData)
        {
            var data = new DevBroadcastDeviceInterfaceW();
            data.MarshalFromNative(pNativeData);

            return new DevBroadcastDeviceInterface(type, rawData, data.dbcc_classguid, data.dbcc_name);
        }

        private DevBroadcastUserDefined MarshalNativeToManaged_DevBroadcastUserDefined(DevBroadcastType type, byte[] rawData, IntPtr pNativeData)
        {
            var data = new DevBroadcastUserDefinedW();
            data.MarshalFromNative(pNativeData);

            return new DevBroadcastUserDefined(type, rawData, data.dubd_szName);
        }

        #endregion

        // Private mashaling types.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class DevBroadcastHeaderW
        {
            // ReSharper disable InconsistentNaming
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            // ReSharper restore InconsistentNaming

            protected const int HeaderSize = 3 * 4;

            /// <summary>
            /// Encoding "\0" as UTF-16 gives two zero bytes, the width of one wide-character
            /// terminator.
            /// </summary>
            protected static readonly byte[] NullTerminator = UnicodeEncoding.Unicode.GetBytes("\0");

            public virtual void MarshalToNative(IntPtr p)
            {
                // The size field is computed from SizeOf here, so the -1 set by the copying
                // constructor never reaches native memory.
                Marshal.WriteInt32(p, 0, SizeOf());
                Marshal.WriteInt32(p, 4, dbcc_devicetype);
                Marshal.WriteInt32(p, 8, dbcc_reserved);
            }

            public virtual void MarshalFromNative(IntPtr p)
            {
                dbcc_size = Marshal.ReadInt32(p, 0);
                dbcc_devicetype = Marshal.ReadInt32(p, 4);
                dbcc_reserved = Marshal.ReadInt32(p, 8);
            }

            public virtual int SizeOf()
            {
                return HeaderSize;
            }

            public DevBroadcastHeaderW()
            {
            }
            public DevBroadcastHeaderW(DevBroadcastHeader orig)
            {
                // Placeholder only; MarshalToNative writes the real size at offset 0.
                dbcc_size = -1;
                dbcc_devicetype = (int)orig.Type;
                dbcc_reserved = 0;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class DevBroadcastPortW : DevBroadcastHeaderW
        {
            public string dbcp_name = string.Empty;

            public override int SizeOf()
            {
                // Example: name "COM3" gives 12 + 8 + 2 = 22 bytes; an empty or null name gives
                // 14, which the floor raises to 16.
                var size = HeaderSize + (dbcp_name == null ? 0 : UnicodeEncoding.Unicode.GetBytes(dbcp_name).Length) + NullTerminator.Length;
                if (size < 16)
                {
                    size = 16;      // dbcc_name is 1 byte in the struct.
                }
                return size;
            }

            public override void MarshalFromNative(IntPtr p)
            {
                base.MarshalFromNative(p);
                // The port name starts right after the three header ints, at byte offset 12.
                p = PtrAdd(p, HeaderSize);

                // Reads UTF-16 characters up to the first wide null, so the name ends at the
                // terminator rather than at dbcc_size.
                dbcp_name = Marshal.PtrToStringUni(p);
            }

            public override void MarshalToNative(IntPtr p)
            {
                base.MarshalToNative(p);
                p = PtrAdd(p, HeaderSize);

                if (dbcp_name != null)
                {
                    // Write out the name.
                    var rgb = UnicodeEncoding.Unicode.GetBytes(dbcp_name);
                    Marshal.Copy(rgb, 0, p, rgb.Length);
                    p = PtrAdd(p, rgb.Length);
                }

                // The terminator is written even when the name is null, so a null name is sent as
                // an empty string.
                Marshal.Copy(NullTerminator, 0, p, NullTerminator.Length);
            }

            public DevBroadcastPortW()
            {
            }
            public DevBroadcastPortW(DevBroadcastPort orig)
                : base(orig)
            {
                dbcp_name = orig.Name;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class DevBroadcastDeviceInterfaceW : DevBroadcastHeaderW
        {
            // ReSharper disable InconsistentNaming
            public Guid dbcc_classguid;
            // ReSharper restore InconsistentNaming
            public string dbcc_name = string.Empty;

            public override int SizeOf()
            {
                // Header 12 bytes plus a 16-byte GUID plus the name and terminator; example: a
                // 10-character name gives 12 + 16 + 20 + 2 = 50, and anything under 32 is raised
                // to 32.
                var size = HeaderSize + 16 + (dbcc_name == null ? 0 : UnicodeEncoding.Unicode.GetBytes(dbcc_name).Length) + NullTerminator.Length;
                if (size < 32)
                {
                    size = 32;      // dbcc_name is 1 byte in the struct.
                }
                return size;
            }

            public override void MarshalFromNative(IntPtr p)
            {
                base.MarshalFromNative(p);
                p = PtrAdd(p, HeaderSize);

                // The GUID sits at offset 12 and the name follows 16 bytes later, at offset 28.
                dbcc_classguid = (Guid)Marshal.PtrToStructure(p, typeof(Guid));

                dbcc_name = Marshal.PtrToStringUni(PtrAdd(p, 16));
            }

            public override void MarshalToNative(IntPtr p)
            {
                base.MarshalToNative(p);
                p = PtrAdd(p, HeaderSize);

                // The GUID is a value type with no references, so writing it with fDeleteOld false
                // frees nothing first.
                Marshal.StructureToPtr(dbcc_classguid, p, false);
                p = PtrAdd(p, 16);

                if (dbcc_name != null)
                {
                    // Write out the name.
                    var rgb = UnicodeEncoding.Unicode.GetBytes(dbcc_name);
                    Marshal.Copy(rgb, 0, p, rgb.Length);
                    p = PtrAdd(p, rgb.Length);
                }

                Marshal.Copy(NullTerminator, 0, p, NullTerminator.Length);
            }

            public DevBroadcastDeviceInterfaceW()
            {
            }
            public DevBroadcastDeviceInterfaceW(DevBroadcastDeviceInterface orig)
                : base(orig)
            {
                dbcc_classguid = orig.ClassGuid;
                dbcc_name = orig.Name;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class DevBroadcastUserDefinedW : DevBroadcastHeaderW
        {
            public string dubd_szName = string.Empty;

            public override int SizeOf()
            {
                // Same layout rule as the port form: 12 header bytes, the UTF-16 name and a
                // two-byte terminator, with a floor of 16.
                var size = HeaderSize + (dubd_szName == null ? 0 : UnicodeEncoding.Unicode.GetBytes(dubd_szName).Length) + NullTerminator.Length;
                if (size < 16)
                {
                    size = 16;      // dbcc_name is 1 byte in the struct.
                }
                return size;
            }

            public override void MarshalFromNative(IntPtr p)
            {
                base.MarshalFromNative(p);
                p = PtrAdd(p, HeaderSize);

                // The user-defined name is read from offset 12 up to its wide null terminator.
                dubd_szName = Marshal.PtrToStringUni(p);
            }

            public override void MarshalToNative(IntPtr p)
            {
                base.MarshalToNative(p);
                p = PtrAdd(p, HeaderSize);

                if (dubd_szName != null)
                {
                    // Write out the name.
                    var rgb = UnicodeEncoding.Unicode.GetBytes(dubd_szName);
                    Marshal.Copy(rgb, 0, p, rgb.Length);
                    p = PtrAdd(p, rgb.Length);
                }

                // Closes the name with two zero bytes inside the space that SizeOf counted for it.
                Marshal.Copy(NullTerminator, 0, p, NullTerminator.Length);
            }

            public DevBroadcastUserDefinedW()
            {
            }
            public DevBroadcastUserDefinedW(DevBroadcastUserDefined orig)
                : base(orig)
            {
                dubd_szName = orig.Name;
            }
        }
    }
}
