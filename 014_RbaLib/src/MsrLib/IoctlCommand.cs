/*
 * Internal enums that classify ioctl commands by the object they target, the direction data moves,
 * and the driver type.
 */
using static MsrLib.IoctlObjectType;

namespace MsrLib {
    internal enum IoctlObjectType
    {
        Device      = 1,
        HostSupport = 2,
        Lane        = 3,
    }

    internal enum IoctlDirection {
        None = 0,
        Read = 1,
        Write = 2,
        /// <summary>
        /// 3 equals Read | Write (1 | 2).
        /// </summary>
        ReadWrite = 3,
    }

    internal enum IoctlDriverType {
        Generic = 0,
        RBA = 1,
        CPX = 2,
        GARLERIX = 3,
        RAM = 4,
        LUXE = 5,
        UPP = 6,
        ROAM = 7,
    }
}
