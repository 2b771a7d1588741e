/*
 * Works out once, in the static constructor, whether the numeric OS platform value is one of three
 * values, among them Unix and MacOSX, and exposes the result as a flag.
 */
using System;

namespace PellaRen.AssetManagement.Client
{
    internal class Common
    {
        static Common()
        {
            IsUnixPlatform = _IsUnixPlatform();
        }

        public static bool IsUnixPlatform
        {
            get;
            private set;
        }

        static bool _IsUnixPlatform()
        {
            var platform = (int)Environment.OSVersion.Platform;
            return platform == 4 //Environment.OSVersion.Platform.Unix;
                || platform == 6 //Environment.OSVersion.Platform.MacOSX;
                || platform == 128;
        }


    }
}
