namespace melmelor
{
		/// <summary>
		/// this class represents device.
		/// This class stores device name, device address and device type.
		/// </summary>
	public class Device
    {
        /// <summary>
        /// Values are set once in the constructor and never changed afterwards.
        /// </summary>
        string _deviceName;
        string _deviceAddress;
        /// <summary>
        /// Tells how the reader was found, which matters when connecting to the address.
        /// </summary>
        CommunicationType _commType;

    public
		Device(string deviceName, string deviceAddress,CommunicationType commType)
		{
			_deviceName = deviceName;
			_deviceAddress = deviceAddress;
            _commType = commType;

        }

        /// <summary>
        /// May return null if the discovery source supplied no name.
        /// </summary>
        public string getDeviceName()
        {
            return _deviceName;
        }


        public string getDeviceAddress()
        {
            return _deviceAddress;
        }

        public CommunicationType getCommunicationType()
        {
            return _commType;
        }
    }
}
