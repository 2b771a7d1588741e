using MsrLib.HostSupport;
using MsrLib.Logging;

namespace MsrLib
{
	/// <summary>
	/// Provides HostSupportPlugin instances.
	/// </summary>
	public abstract class HostSupportFactory
	{
        /// <summary>
        /// The internal constructor keeps implementations inside this assembly.
        /// </summary>
        internal HostSupportFactory()
        {
        }

		public static HostSupportFactory GetFactoryInstance(string name)
		{
			return GetFactoryInstanceInternal(name);
		}

		internal static HostSupportFactoryInternal GetFactoryInstanceInternal(string name)
		{
			// Names are matched exactly and case-sensitively. "GlobalNorthEmv" shares the
			// GlobalNorth factory, and an unknown name returns null.
			switch (name)
			{
				case @"GlobalNorth":
					return new GlobalNorthHostSupportFactory();
				case @"GlobalNorthEmv":
					return new GlobalNorthHostSupportFactory();
				case @"ChasePaymentechCanada":
					return new ChasePaymentechCanadaHostSupportFactory();
				case @"FirstDataCanada":
					return new FirstDataCanadaHostSupportFactory();
			}
			return null;
		}
	}

	/// <summary>
	/// Provides an internal representation of the same functionality.
	/// </summary>
	public abstract class HostSupportFactoryInternal : HostSupportFactory
	{
		/// <summary>
		/// Creates a HostSupportPlugin instance used to handle the messaging back to and from a host payment processing solution.
		/// </summary>
		public abstract HostSupportInternal CreateInstance(MsrLibKernelImpl kernel, IMsrLogger logger, LocalStorageHelper lsh, MsrDeviceProperties devProps);
	}
}
