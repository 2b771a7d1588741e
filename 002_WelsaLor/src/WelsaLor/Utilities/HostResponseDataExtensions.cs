namespace WelsaLor.Utilities
{
    using System;

    using Freeway.Clients.SoapWebReference;

    using MsrLib;

    /// <summary>
    /// Contains helper methods for <see cref="HostResponseData"/> class objects.
    /// </summary>
    public static class HostResponseDataExtensions
    {
        /// <summary>
        /// Loads network data to same properties of the <see cref="HostResponseData"/> class object instance.
        /// </summary>
        /// <param name="self">Container that should be filled by the  <paramref name="networkData"/>.</param>
        /// <param name="networkData">Container with network data.</param>
        /// <exception cref="ArgumentNullException">If <paramref name="networkData"/> is
        /// empty reference.</exception>
        public static void LoadNetworkData(this HostResponseData self, NetworkData networkData)
        {
            if (networkData == null)
            {
                throw new ArgumentNullException("networkData");
            }

            // Copies exactly these five fields and overwrites them even when the network value is
            // null; other members of self keep their values. A null self fails here with
            // NullReferenceException.
            self.HostControlData = networkData.hostControlData;
            self.FieldKey = networkData.fieldKey;
            self.Mac = networkData.mac;
            self.MacKey = networkData.macKey;
            self.PinKey = networkData.pinKey;
        }
    }
}
