using System;
using System.Collections.Generic;
using System.IO;

using MsrLib.Logging;

namespace MsrLib
{
	/// <summary>
	/// This class provides a very basic interface to an MsrDeviceLane's
	/// or an MsrDevice's IPersistentConfig interface.
	/// </summary>
	public sealed class LocalStorageHelper
	{
		private readonly ILocalStorageService _service;
		private readonly MsrDeviceLane _lane;
		private readonly String _deviceId;

		public LocalStorageHelper(ILocalStorageService service, MsrDeviceLane lane, String deviceId)
		{
			_service = service;
			_lane = lane;
			_deviceId = deviceId;
		}

		public ILocalStorageService Service
		{
			get { return _service; }
		}

		public MsrDeviceLane Lane
		{
			get { return _lane; }
		}

		public String DeviceId
		{
			get { return _deviceId; }
		}

		#region Lane Configuration

		/// <summary>
		/// Retrieves all available configuration settings
		/// </summary>
		public KeyValuePair<String, String>[] GetAllLaneConfigSettings()
		{
			if (_service == null)
			{
				return null;
			}
			return _service.GetAllLaneConfigSettings(Lane);
		}

		/// <summary>
		/// Retrieves configuration settings associated with the specified keys
		/// </summary>
		public KeyValuePair<String, String>[] GetLaneConfigSettings(params String[] settingKeys)
		{
			if (_service == null)
			{
				return null;
			}
			return _service.GetLaneConfigSettings(Lane, settingKeys);
		}

		/// <summary>
		/// Returns the value for the first exact, case-sensitive key match, or null when the key is
		/// absent or there are no results.
		/// </summary>
		static String GetSingleConfigSetting(String settingKey, KeyValuePair<String, String>[] results)
		{
			if (results == null || results.Length == 0)
			{
				return null;
			}
			foreach (KeyValuePair<String, String> kvp in results)
			{
				if (kvp.Key == settingKey)
				{
					return kvp.Value;
				}
			}
			return null;
		}

		/// <summary>
		/// Retrieves a single configuration setting associated with the specified key
		/// </summary>
		public String GetLaneConfigSetting(String settingKey)
		{
			KeyValuePair<String, String>[] results = GetLaneConfigSettings(new String[] { settingKey });
			return GetSingleConfigSetting(settingKey, results);
		}

		/// <summary>
		/// Persists the specified name-value pairs
		/// </summary>
		public void StoreLaneConfigSettings(params KeyValuePair<String, String>[] settings)
		{
			if (_service == null)
			{
				return;
			}
			// A failure to store is logged as a warning and not rethrown, so callers cannot tell
			// that the write was lost.
			try
			{
				_service.StoreLaneConfigSettings(Lane, settings);
			}
			catch (Exception ex)
			{
				// The logger comes from the lane, so a null lane here would throw from inside the
				// catch.
				_lane.GetLogger().LogMessage(MsrLogLevel.Warning, "Error persisting configuration data: {0}", ex);
			}
		}

		/// <summary>
		/// Persists a single name-value pair
		/// </summary>
		public void StoreLaneConfigSetting(String key, String value)
		{
			StoreLaneConfigSettings(new KeyValuePair<String, String>[] { new KeyValuePair<String, String>(key, value) });
		}

		#endregion

		#region Device Configuration

		/// <summary>
		/// Retrieves all device-specific configuration properties
		/// </summary>
		public KeyValuePair<String, String>[] GetAllDeviceConfigSettings()
		{
			if (_service == null)
			{
				return null;
			}
			return _service.GetAllDeviceConfigSettings(DeviceId);
		}

		/// <summary>
		/// Retrieves configuration settings associated with the specified keys
		/// </summary>
		public KeyValuePair<String, String>[] GetDeviceConfigSettings(String[] settingKeys)
		{
			if (_service == null)
			{
				return null;
			}
			return _service.GetDeviceConfigSettings(DeviceId, settingKeys);
		}

		/// <summary>
		/// Retrieves a single configuration setting associated with the specified key
		/// </summary>
		public String GetDeviceConfigSetting(String settingKey)
		{
			KeyValuePair<String, String>[] results = GetDeviceConfigSettings(new String[] { settingKey });
			return GetSingleConfigSetting(settingKey, results);
		}

		/// <summary>
		/// Persists the specified name-value pairs
		/// </summary>
		public void StoreDeviceConfigSettings(KeyValuePair<String, String>[] settings)
		{
			if (_service == null)
			{
				return;
			}
			try
			{
				_service.StoreDeviceConfigSettings(DeviceId, settings);
			}
			catch (Exception ex)
			{
				// The lane logger is used for device settings too, so this helper needs a lane
				// even when only device settings are used.
				_lane.GetLogger().LogMessage(MsrLogLevel.Warning, "Error persisting configuration data: {0}", ex);
			}
		}

		/// <summary>
		/// Persists a single name-value pair
		/// </summary>
		public void StoreDeviceConfigSetting(String key, String value)
		{
			StoreDeviceConfigSettings(new KeyValuePair<String, String>[] { new KeyValuePair<String, String>(key, value) });
		}

		#endregion

		/// <summary>
		/// Opens a FileStream from the specified parameters
		/// </summary>
		public Stream OpenFile(OpenFileParameters parameters)
		{
			if (parameters == null)
			{
				throw new ArgumentNullException("parameters");
			}

			if (_service == null)
			{
				// A missing service is reported as a missing file at the requested path.
				throw new FileNotFoundException("No local storage service is available", parameters.Path);
			}

			return _service.OpenFile(parameters);
		}

		/// <summary>
		/// <b>DEPRECATED!</b> Settings are committed immediately on write.
		/// </summary>
		public void Commit()
		{
		
		}
	}
}
