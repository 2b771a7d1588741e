/*
 * Exposes the library version as a compile-time string constant.
 */
using System;
using System.Net.Cache;
using MiscUtil;


namespace Atlas.PalEngine
{
    public class PalLibrary
    {
        public const string Version = "4.0.2.9";
    }
}
