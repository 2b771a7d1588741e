/*
 * Before each payment operation, loads the named EMV contact and contactless configuration files
 * onto the terminal through a device control call. The names come from the payment options'
 * device-specific data. A failed load stops the payment from starting.
 */
using System;
using MsrLib;
using MsrLib.Enums;
using MsrLib.Logging;

namespace WelsaLor.PoiDrivers
{
  internal class RbaMsrLibPaymentDriver : MsrLibPaymentDriver
  {
    private const int IOCTL_RBA_SET_EMV_CONTACT = 0x410086;
    public const string DSD_EmvContactConfig = "EmvContactConfig";
    public const string DSD_EmvContactlessConfig = "EmvContactlessConfig";
    protected override bool SupportsDccPrompting
    {
      get
      {
        return true;
      }
    }
    private readonly IMsrDeviceInstance _device;
    private readonly IMsrLogger _logger;
    public RbaMsrLibPaymentDriver(IMsrDeviceInstance device, AlsaNiaProcessor gateway)
      : base(device, gateway)
    {
      this._device = device;
      this._logger = device.GetLogger();
    }
    /// <summary>
    /// Contact configuration loads first, and a failure returns before contactless is tried. An
    /// empty name skips that file.
    /// </summary>
    protected override bool OnBeforeStartPaymentOperation(PaymentOptions options)
    {
      string config = (string)options.DeviceSpecificData[DSD_EmvContactConfig];
      if (!string.IsNullOrEmpty(config) && !SetEmvFile("E", config)) return false;
      string configc = (string)options.DeviceSpecificData[DSD_EmvContactlessConfig];
      if (!string.IsNullOrEmpty(configc) && !SetEmvFile("C", configc)) return false;
      return true;
    }

    private bool SetEmvFile(string fileType, string name)
    {
      // Using type "E" for Contact config. Using type "C" for Contactless.
      // If this IOCTL succeeds, it returns a message containing 8 characters.
      // The 7th and 8th characters are a response message (0x30 0x30 for success)
      string[] setContactConfigParams = new string[2] { fileType, name };
      var result = (string)_device.Ioctl(IOCTL_RBA_SET_EMV_CONTACT, setContactConfigParams);
      // A reply shorter than 8 characters is treated as a failure before the status characters are
      // read.
      if (result.Length < 8)
      {
        _logger.LogMessage(MsrLogLevel.Error, "Error Setting contact file. Type: {0} Name: {1}", fileType, name);
        return false;
      }
      var statusCode = result.Substring(6, 2);
      // Any status other than "00" is logged along with the file type and name, and returns false,
      // which aborts the payment start.
      if (statusCode != "00")
      {
        _logger.LogMessage(MsrLogLevel.Error, "Error Setting contact file. Type: {0} Name: {1}, Result: {2}", fileType, name, statusCode);
        return false;
      }
      return true;
    }
  }
}
