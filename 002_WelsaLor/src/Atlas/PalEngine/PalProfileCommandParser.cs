/*
 * Turns one profile line into a PalProfileManifestEntry naming a package directory. It takes the
 * first argument, fills any braces from the context's placeholder values, and then optionally
 * swaps the result through the location map.
 */
using System;

namespace Atlas.PalEngine
{
    internal struct PalProfileCommandParser
    {
        private PalProfileParseContext _ctx;

        public Uri ManifestLocation { get { return _ctx.Location; } }
        public IPalLogger DebugWriter { get { return _ctx.Logger ?? NullPalLogger.Instance; } }

        public PalProfileCommandParser(PalProfileParseContext ctx)
        {
            _ctx = ctx;
        }

        public PalProfileManifestEntry ParseCommand(string line)
        {
            // Uses the same parser as the package manifest
            string[] args = MiscUtil.CommandLineParser.Parse(line).Arguments;

            // Zero-length lines silently ignored
            if (args.Length < 1)
                return null;

            // Arguments after the first are ignored.
            string package_name = args[0];

            // Placeholder-replacement (optional)
            if (package_name.IndexOf('{') >= 0 || package_name.IndexOf('}') >= 0)
                package_name = StringReplacer.Format(package_name, _ctx.PlaceholderValues);

            // Name-mapping (optional)
            string realValue;
            // The map is applied after placeholder replacement, so it is keyed by the substituted
            // name; a name not found in the map is kept as it is.
            if (_ctx.PackageLocationMap != null && _ctx.PackageLocationMap.TryGetValue(package_name, out realValue))
                package_name = realValue;

            return new PalProfileManifestEntry()
            {
                PackageDirectoryName = package_name,
            };
        }
    }
}
