namespace MsrLib.Util
{
	/// <summary>
	/// The driver-specific settings part of a DeviceConfiguration.
	/// </summary>
	public interface IConfigurationRecord
	{
	}
}
