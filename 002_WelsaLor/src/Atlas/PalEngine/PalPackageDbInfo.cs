/*
 * Holds a package's version, variant, type and validation state, and decides whether one package
 * installs over another.
 */
using System;


namespace Atlas.PalEngine
{
    public class PalPackageDbInfo
    {
        public readonly PalPackageVersion Version;
        public readonly string Type;
        public readonly string Variant;
        public bool? Validated;

        /// <summary>
        /// Marks an absent package: version None and the variant "not_installed".
        /// </summary>
        public static readonly PalPackageDbInfo NotInstalled =
            new PalPackageDbInfo(PalPackageVersion.None, "not_installed", null, null);


        public PalPackageDbInfo(PalPackageVersion version, string variant, string type, bool? validated = null)
        {
            Version = version;
            // Null variant and type become empty strings, so they are never null afterwards.
            Variant = variant ?? String.Empty;
            Type = type ?? String.Empty;
            Validated = validated;
        }


        public override string ToString()
        {
            return "version=" + Version.ToString() + ", variant=" + Variant + ", type=" + Type + ", validated=" + Validated.ToString();
        }


        public bool InstallsOver(PalPackageDbInfo installed_version)
        {
            // Any difference in variant wins regardless of version, so variant b 1.0 installs over
            // variant a 2.0. With matching variants only a strictly higher version does, and an
            // equal version returns false.
            if (Variant != null && Variant != installed_version.Variant)
            {
                return true;
            }
            
            if (Version > installed_version.Version)
            {
                return true;
            }
            return false;
        }
    }
}
