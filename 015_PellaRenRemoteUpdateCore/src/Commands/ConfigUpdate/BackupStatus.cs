/*
 * Holds an immutable pair of absolute paths, a configuration target and its backup, and gives
 * instances value equality so they can be compared or used as keys.
 */
using PellaRen.Common;
using System;
using System.Diagnostics.CodeAnalysis;

namespace PellaRen.RemoteUpdateCore.Commands.ConfigUpdate
{
    /// <summary>
    /// Represents the backup status of a configuration target file (i.e. a non-conflict target).
    /// </summary>
    public sealed class BackupStatus : IEquatable<BackupStatus>
    {
        public BackupStatus(string targetAbsolutePath,
            string backupAbsolutePath)
        {
            this.TargetAbsolutePath = targetAbsolutePath.ThrowIfNull(nameof(targetAbsolutePath));
            this.BackupAbsolutePath = backupAbsolutePath.ThrowIfNull(nameof(backupAbsolutePath));
        }

        public string TargetAbsolutePath { get; }

        public string BackupAbsolutePath { get; }

        public override bool Equals([NotNullWhen(true)] object obj)
        {
            // The as-cast yields null for any non-BackupStatus object, which the typed overload
            // treats as unequal.
            return Equals(obj as BackupStatus);
        }

        public bool Equals([NotNullWhen(true)] BackupStatus other)
        {
            // String == is ordinal and case-sensitive, so paths differing only in letter case
            // count as different.
            return other != null &&
                   this.TargetAbsolutePath == other.TargetAbsolutePath &&
                   this.BackupAbsolutePath == other.BackupAbsolutePath;
        }

        public override int GetHashCode()
        {
            // Only the target path is hashed; equal instances always share it, so hashes agree.
            return this.TargetAbsolutePath.GetHashCode();
        }
    }
}
