/*
 * Packs and unpacks 32-bit control codes in two bit layouts and lists the named codes used with
 * them. MSRLIB_CTL_CODE_OLD puts a driver-specific flag in the sign bit, the device type in bits
 * 16-30, the direction in bits 14-15 and the function in bits 2-13. MSRLIB_CTL_CODE puts the
 * driver type in bits 22-31, the object type in bits 16-21, the function in bits 2-15 and the
 * direction in bits 0-1. Only CheckedCreate and PackChecked validate field ranges; the other
 * packers shift values as given, so oversized fields overlap neighbouring bits.
 */
using System;
using MsrLib.Logging;

namespace MsrLib
{
    internal struct MSRLIB_CTL_CODE_OLD
    {
        public bool Nonstandard;
        public IoctlObjectType DeviceType;
        public int Function;
        public IoctlDirection Direction;

        /// <summary>
        /// access_unused is accepted but never stored.
        /// </summary>
        public MSRLIB_CTL_CODE_OLD (bool nonstandard, IoctlObjectType deviceType, int function, IoctlDirection direction, int access_unused)
        {
            Nonstandard = nonstandard;
            DeviceType = deviceType;
            Function = function;
            Direction = direction;
        }

        public static MSRLIB_CTL_CODE_OLD Unpack(int value)
        {
            // The flag comes from the sign bit, so any negative code unpacks with Nonstandard set
            // to true.
            bool nonstandard = (value < 0);
            // Example: 0x00018008 unpacks to device type 1, direction 2 and function 2.
            IoctlObjectType deviceType = (IoctlObjectType) ((value >> 16) & 0x7FFF);
            IoctlDirection direction = (IoctlDirection) ((value >> 14) & 0x0003);
            int function = ((value >> 2) & 0x0FFF);
            return new MSRLIB_CTL_CODE_OLD (nonstandard, deviceType, function, direction, 0);
        }

        /// <summary>
        /// access is ignored here as well; the struct is built with 0 in its place.
        /// </summary>
        public static int Pack(bool nonstandard, IoctlObjectType deviceType, int function, IoctlDirection direction, int access)
        {
            return new MSRLIB_CTL_CODE_OLD(nonstandard, deviceType, function, direction, 0).Pack();
        }

        public static int Pack(MSRLIB_CTL_CODE_OLD cc)
        {
            return cc.Pack();
        }

        public int Pack()
        {
            // Bit 31 is set through the shared DriverSpecific constant whenever Nonstandard is
            // true.
            return (Nonstandard ? Ioctls.DriverSpecific : 0) |
                ((int)DeviceType << 16) |
                ((int)Direction << 14) |
                (Function << 2);
        }
    }

    internal struct MSRLIB_CTL_CODE
    {
        public IoctlDriverType DriverType;
        public IoctlObjectType ObjectType;
        public int Function;
        public IoctlDirection Direction;

        public MSRLIB_CTL_CODE (IoctlDriverType driverType, IoctlObjectType objectType, int function, IoctlDirection direction)
        {
            DriverType = driverType;
            ObjectType = objectType;
            Function = function;
            Direction = direction;
        }

        /// <summary>
        /// Rejects any field that does not fit its bit width: driver type 0-1023, object type 0-63,
        /// function 0-16383 and direction 0-3.
        /// </summary>
        public static MSRLIB_CTL_CODE CheckedCreate(IoctlDriverType driverType, IoctlObjectType objectType, int function, IoctlDirection direction)
        {
            if ((int)driverType < 0 || (int)driverType > MaxDriverType)
                throw new ArgumentOutOfRangeException("driverType", driverType, "Driver type limited to " + MaxDriverType.ToString());

            if ((int)objectType < 0 || (int)objectType > MaxObjectType)
                throw new ArgumentOutOfRangeException("objectType", objectType, "Object type limited to " + MaxObjectType.ToString());

            if (function < 0 || function > MaxFunctionCode)
                throw new ArgumentOutOfRangeException("function", function, "Function code limited to " + MaxFunctionCode.ToString());

            if ((int)direction < 0 || (int)direction > MaxDirection)
                throw new ArgumentException("Invalid direction", "direction");

            return new MSRLIB_CTL_CODE(driverType, objectType, function, direction);
        }

        const int MaxDriverType = 0x3FF;
        const int MaxObjectType = 0x3F;
        const int MaxFunctionCode = 0x3FFF;
        const int MaxDirection = 0x3;

        /// <summary>
        /// Example: 0x0001001B (IOCTL_DEVICE_PING) unpacks to driver type 0, object type 1,
        /// function 6 and direction 3.
        /// </summary>
        public static MSRLIB_CTL_CODE Unpack(int value)
        {
            int drivertype = ((value >> 22) & MaxDriverType);
            IoctlObjectType deviceType = (IoctlObjectType)((value >> 16) & MaxObjectType);
            int function = ((value >> 2) & MaxFunctionCode);
            IoctlDirection direction = (IoctlDirection)(value & MaxDirection);
            return new MSRLIB_CTL_CODE((IoctlDriverType)drivertype, deviceType, function, direction);
        }

        public static int PackChecked(IoctlDriverType driverType, IoctlObjectType objectType, int function, IoctlDirection direction)
        {
            return CheckedCreate(driverType, objectType, function, direction).Pack();
        }

        public static int Pack(IoctlDriverType driverType, IoctlObjectType objectType, int function, IoctlDirection direction)
        {
            return new MSRLIB_CTL_CODE(driverType, objectType, function, direction).Pack();
        }

        public static int Pack(MSRLIB_CTL_CODE cc)
        {
            return cc.Pack();
        }

        public int Pack()
        {
            // A driver type above 511 reaches bit 31, so such a code packs to a negative int.
            return (((int)DriverType << 22) |
                    ((int)ObjectType << 16) |
                    (Function << 2) |
                    ((int)Direction));
        }
    }

    public static class Ioctls
    {
        // Non-standard (i.e. Driver-specific) IOCTL.
        internal const int DriverSpecific = unchecked((int) 0x80000000);

        // given a potentially valid ioctl, find out the device type it is for
        internal static IoctlObjectType GetDeviceType(int ioctl)
        {
            // Reads bits 16-30 in the same way as MSRLIB_CTL_CODE_OLD.Unpack, so for a code in the
            // second layout any driver type bits from 22 up are part of the result.
            return (IoctlObjectType) ((ioctl >> 16) & 0x7FFF);
        }

        #region Old-style IOCTLs

        /// <summary>
        /// These codes use the first layout; for example, 0x00024004 has device type 2, direction 1
        /// and function 1.
        /// </summary>
        internal const int IOCTL_HOSTSUPPORT_GET_POSSEQNUM_OLD  = 0x00024004,
                           IOCTL_HOSTSUPPORT_SET_POSSEQNUM_OLD  = 0x00028004,
                           IOCTL_DEVICE_INVALIDATE_KEYS_OLD     = 0x00018008,
                           IOCTL_DEVICE_CORRUPT_MAC_KEY_OLD     = 0x0001800C,
                           IOCTL_DEVICE_CORRUPT_PIN_KEY_OLD     = 0x00018010,
                           IOCTL_DEVICE_ACTIVATE_P2PE_OLD       = 0x00018014;

        #endregion Old-style IOCTLs

        /// <summary>
        /// These codes use the second layout with driver type 0; for example, 0x00020005 has object
        /// type 2, function 1 and direction 1.
        /// </summary>
        public const int IOCTL_HOSTSUPPORT_GET_POSSEQNUM    = 0x00020005;
        public const int IOCTL_HOSTSUPPORT_SET_POSSEQNUM    = 0x00020006;
        public const int IOCTL_DEVICE_INVALIDATE_KEYS       = 0x0001000A;
        public const int IOCTL_DEVICE_CORRUPT_MAC_KEY       = 0x0001000E;
        public const int IOCTL_DEVICE_CORRUPT_PIN_KEY       = 0x00010012;
        public const int IOCTL_DEVICE_ACTIVATE_P2PE         = 0x00010016;
        public const int IOCTL_DEVICE_PING                  = 0x0001001B;
        public const int IOCTL_DEVICE_SET_MERCHANT_ID       = 0x0001001E;
        public const int IOCTL_DEVICE_SET_TERMINAL_ID       = 0x00010022;
        public const int IOCTL_DEVICE_SET_LANGUAGE          = 0x00010026;

    }
}
