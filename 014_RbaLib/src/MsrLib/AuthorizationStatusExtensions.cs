namespace MsrLib
{
    /// <summary>
    /// Convinence extensions for <see cref="AuthorizationStatus"/>.
    /// </summary>
    internal static class AuthorizationStatusExtensions
    {
        /// <summary>
        /// Checks for <see cref="AuthorizationStatus.Approved"/> flag.
        /// </summary>
        public static bool IsApproved(this AuthorizationStatus status)
        {
            // Any bit shared with Approved makes this true; other flags set alongside it do not
            // change the result.
            return (status & AuthorizationStatus.Approved) != 0;
        }

        /// <summary>
        /// Checks for <see cref="AuthorizationStatus.Online"/> flag.
        /// </summary>
        public static bool IsFromHost(this AuthorizationStatus status)
        {
            // Tests the Online flag, so a status that also carries Offline reports true here and
            // from IsCommFailed.
            return (status & AuthorizationStatus.Online) != 0;
        }

        /// <summary>
        /// Checks for <see cref="AuthorizationStatus.RequestChipApproval"/> flag.
        /// </summary>
        public static bool IsRequestingChipApproval(this AuthorizationStatus status)
        {
            return (status & AuthorizationStatus.RequestChipApproval) != 0;
        }

        /// <summary>
        /// Convenience method. Checks if status is offline approval.
        /// <para/>
        /// Equivalent to <see cref="AuthorizationStatusExtensions.IsApproved(AuthorizationStatus)"/> and <see cref="AuthorizationStatusExtensions.IsCommFailed(AuthorizationStatus)"/>.
        /// </summary>
        public static bool IsOfflineApproval(this AuthorizationStatus status)
        {
            // Both flags are required: Approved|Offline gives true, while Approved without Offline
            // gives false.
            if (status.IsCommFailed())
            {
                return status.IsApproved();
            }

            return false;
        }

        /// <summary>
        /// Equivalent to <c>status.HasFlag(AuthorizationStatus.Offline)</c>
        /// </summary>
        public static bool IsCommFailed(this AuthorizationStatus status)
        {
            return (status & AuthorizationStatus.Offline) != 0;
        }
    }
}
