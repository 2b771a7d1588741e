using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Configuration;
using System.Collections.Generic;

using MsrLib;

namespace WelsaLor
{
	/// <summary>
	/// Reads and writes lane and device settings as "laneconfig-&lt;laneId&gt;.xml" and
	/// "deviceconfig-&lt;deviceId&gt;.xml" files of key/value pairs, and opens other data files
	/// under the same storage folder.
	/// </summary>
	public class SusannaLocalStorageService : ILocalStorageService
	{
		/// <summary>
		/// Root object for XmlSerializer; the file holds one "configSettings" element whose
		/// children are "add" elements with key and value attributes.
		/// </summary>
		[Serializable]
		public sealed class SimpleConfigSettings
		{
			[XmlIgnore]
			public Dictionary<string, string> Contents
			{
				// Null only if configSettings was set to null; a fresh instance always has an
				// empty dictionary.
				get { return configSettings == null ? null : configSettings.Contents; }
			}

			[XmlElement("configSettings")]
			public ConfigSettingsHelper configSettings = new ConfigSettingsHelper();
		}

		/// <summary>
		/// Custom XML form so a Dictionary, which XmlSerializer cannot handle directly, can
		/// round-trip as a list of "add" elements.
		/// </summary>
		public class ConfigSettingsHelper : IXmlSerializable
		{
			public Dictionary<string, string> Contents = new Dictionary<string, string>();

			public XmlSchema GetSchema()
			{
				return null;
			}

			public void ReadXml(XmlReader reader)
			{
				// move past container
				reader.MoveToContent();
				// check if this is an empty element
				if (reader.IsEmptyElement) { return; }
				// move into the container
				reader.ReadStartElement();
				// check to see if we're done
				while (reader.NodeType != XmlNodeType.EndElement)
				{
					// Any child other than "add", including comments or whitespace nodes the
					// reader doesn't skip, aborts the whole load.
					if (!reader.IsStartElement("add"))
					{
						throw new Exception(string.Format("Expected 'add', got {0}", reader.Name));
					}
					// A missing key attribute gives a null key, and the dictionary indexer throws
					// on that; a missing value attribute stores null.
					string key = reader["key"];
					string value = reader["value"];
					// Duplicate keys do not fail; the last "add" wins.
					Contents[key] = value;
					// Each "add" is assumed to be empty, so one Read moves to the next sibling; an
					// "add" with child content would break the loop.
					reader.Read();
				} // while
				  // read past container
				reader.ReadEndElement();
			}

			public void WriteXml(XmlWriter writer)
			{
				foreach (KeyValuePair<string, string> kvp in Contents)
				{
					writer.WriteStartElement("add");
					writer.WriteStartAttribute("key");
					writer.WriteString(kvp.Key);
					writer.WriteEndAttribute();
					writer.WriteStartAttribute("value");
					writer.WriteString(kvp.Value);
					writer.WriteEndAttribute();
					writer.WriteEndElement();
				} // foreach
			}
		}

		/* configuration parsing */
		static string _primaryDirectory;
		/// <summary>
		/// Remembers which config value produced the cached directory, so a changed
		/// "poiLocalStoragePath" setting is picked up on the next call.
		/// </summary>
		static string _primaryDirectorySource;
		static string GetPrimaryDirectory()
		{
			string pathConfig = ConfigurationManager.AppSettings["poiLocalStoragePath"];
			// The static cache is not locked; concurrent callers may each compute the directory,
			// which gives the same result for the same setting.
			if (_primaryDirectory != null && _primaryDirectorySource == pathConfig)
				return _primaryDirectory;

			string dir;
			if (string.IsNullOrEmpty(pathConfig))
				dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
					@"Northwind/Freeway Commerce Connect/PoiLocalStorage");
			else
				dir = Environment.ExpandEnvironmentVariables(pathConfig);

			_primaryDirectory = dir;
			_primaryDirectorySource = pathConfig;
			return dir;
		}

		static string GetSecondaryDirectory()
		{
			return AppDomain.CurrentDomain.BaseDirectory;
		}

		/// <summary>
		/// Returns an existing file in the storage folder, else an existing file next to the
		/// executable, else the storage-folder path so new files are created there.
		/// </summary>
		string GetPathForFile(string filename)
		{
			GetPrimaryDirectory();

			// Preferred case: file in a common app location
			string primaryPath = CombineWithinDirectory(GetPrimaryDirectory(), filename);
			if (File.Exists(primaryPath))
				return primaryPath;

			// First fallback: file is next to the executable
			string secondaryPath = CombineWithinDirectory(GetSecondaryDirectory(), filename);
			if (File.Exists(secondaryPath))
				return secondaryPath;

			// Default case: Primary path makes sense to create, there is no possible fallback directory
			return primaryPath;
		}

		/// <summary>
		/// Rejects names that resolve outside the directory, e.g. "..\x.xml" under "C:\Data"
		/// becomes "C:\x.xml", which lacks the "C:\Data\" prefix and throws.
		/// </summary>
		private static string CombineWithinDirectory(string directory, string filename)
		{
			string root = Path.GetFullPath(directory);
			string fullPath = Path.GetFullPath(Path.Combine(root, filename));
			// The trailing separator keeps a sibling such as "C:\DataOther" from matching the root
			// "C:\Data".
			string prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) || root.EndsWith(Path.AltDirectorySeparatorChar.ToString())
				? root
				: root + Path.DirectorySeparatorChar;
			if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				throw new UnauthorizedAccessException("The path '" + filename + "' is outside the storage directory.");
			return fullPath;
		}

		SimpleConfigSettings LoadConfigSettings(string name)
		{
			bool tryAgain = true;
			try
			{
				string path = GetPathForFile(name + ".xml");
				// The loop reopens the file once after a failed deserialize, in case it was read
				// mid-write; a second failure is rethrown to the caller.
				while (File.Exists(path))
				{
					using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
					{
						var reader = new XmlSerializer(typeof(SimpleConfigSettings));
						try
						{
							return (SimpleConfigSettings) reader.Deserialize(stream);
						}
						catch
						{
							// Attempt barrier
							if (tryAgain)
							{
								tryAgain = false;
								continue;
							}
							throw;
						}
					} // using (var stream
				} // while (File.Exists
			}
			catch (FileNotFoundException)
			{
				// No op
			}
			// A missing file, or one deleted between the check and the open, yields empty settings
			// rather than an error.
			return new SimpleConfigSettings();
		}

		void SaveConfigSettings(string name, SimpleConfigSettings settings)
		{
			string path = GetPathForFile(name + ".xml");

			// Will not throw if the directory exists, so just call it. This should only "fail" if something has gone badly wrong
			Directory.CreateDirectory(Path.GetDirectoryName(path));

			// Force full write to new file
			using (var newStream = new FileStream(path + ".new", FileMode.Create, FileAccess.Write))
			{
				var writer = new XmlSerializer(typeof(SimpleConfigSettings));
				writer.Serialize(newStream, settings);
			} // using (var newStream)
			// Writing to ".new" first means a failed serialize leaves the old file intact; between
			// Delete and Move no file exists, and readers see empty settings.
			File.Delete(path);
			File.Move(path + ".new", path);
		}

		KeyValuePair<string, string>[] GetAllConfigSettings(string name)
		{
			Dictionary<string, string> allSettings = LoadConfigSettings(name).Contents;
			var results = new KeyValuePair<string, string>[allSettings.Count];
			((ICollection<KeyValuePair<string, string>>)allSettings).CopyTo(results, 0);
			return results;
		}

		void StoreConfigSettings(string name, KeyValuePair<string, string>[] settings)
		{
			// Read-modify-write of the whole file; two writers at once can lose each other's
			// changes.
			SimpleConfigSettings ssettings = LoadConfigSettings(name);
			Dictionary<string, string> allSettings = ssettings.Contents;

			foreach (KeyValuePair<string, string> setting in settings)
			{
				// A null value deletes the key; removing a key that isn't stored does nothing.
				if (setting.Value == null)
				{
					allSettings.Remove(setting.Key);
					continue;
				}
				allSettings[setting.Key] = setting.Value;
			}

			SaveConfigSettings(name, ssettings);
		}

		/// <summary>
		/// A mechanism for storing settings made on the lane that exist outside the context of the POI.
		/// </summary>
		public KeyValuePair<string, string>[] GetAllLaneConfigSettings(MsrDeviceLane lane)
		{
			return GetAllConfigSettings("laneconfig-" + lane.LaneId);
		}

		/// <summary>
		/// Retrieve the specified lane config settings
		/// </summary>
		/// <returns>
		/// All stored settings for the specified lane, or an empty array if no
		/// setting keys are requested.
		/// </returns>
		public KeyValuePair<string, string>[] GetLaneConfigSettings(MsrDeviceLane lane, string[] settingKeys)
		{
			// The requested keys only decide between an empty result and all settings; the result
			// is not filtered by them.
			if (settingKeys == null || settingKeys.Length == 0)
			{
				return new KeyValuePair<string, string>[0];
			}
			return GetAllLaneConfigSettings(lane);
		}

		/// <summary>
		/// Persist changes to the specified lane configuration settings.
		/// </summary>
		/// <param name="lane">Lane to update</param>
		/// <param name="settings">Array of configuration settings to save. Null or
		/// empty is OK and should result in no changes (no error). <c>null</c>
		/// values remove the stored setting.
		/// </param>
		public void StoreLaneConfigSettings(MsrDeviceLane lane, KeyValuePair<string, string>[] settings)
		{
			if (settings == null || settings.Length == 0)
			{
				return;
			}
			string name = "laneconfig-" + lane.LaneId;
			StoreConfigSettings(name, settings);
		}

		/// <summary>
		/// A mechanism for storing settings made on the lane for a device that exists outside the context of the POI.
		/// </summary>
		public KeyValuePair<string, string>[] GetAllDeviceConfigSettings(string deviceId)
		{
			return GetAllConfigSettings("deviceconfig-" + deviceId);
		}

		/// <summary>
		/// Retrieve the specified device config settings.
		/// </summary>
		/// <returns>
		/// All stored settings for the specified device, or an empty array if no
		/// setting keys are requested.
		/// </returns>
		public KeyValuePair<string, string>[] GetDeviceConfigSettings(string deviceId, string[] settingKeys)
		{
			if (settingKeys == null || settingKeys.Length == 0)
			{
				return new KeyValuePair<string, string>[0];
			}
			return GetAllDeviceConfigSettings(deviceId);
		}

		/// <summary>
		/// Persist changes to the specified device configuration settings.
		/// </summary>
		/// <param name="deviceId">Device to update</param>
		/// <param name="settings">Array of configuration settings to save. Null or
		/// empty is OK and should result in no changes (no error). <c>null</c>
		/// values remove the stored setting.
		/// </param>
		public void StoreDeviceConfigSettings(string deviceId, KeyValuePair<string, string>[] settings)
		{
			if (settings == null || settings.Length == 0)
			{
				return;
			}
			string name = "deviceconfig-" + deviceId;
			StoreConfigSettings(name, settings);
		}

		/// <summary>
		/// Open the referenced file
		/// </summary>
		/// <param name="parameters">Parameters for the file</param>
		/// <returns>An open stream</returns>
		public Stream OpenFile(OpenFileParameters parameters)
		{
			// Leading roots are stripped repeatedly so "C:\a\b" or "\\server\share\x" become
			// relative and stay inside the storage folder.
			string apath = parameters.Path;

			// Reinterpret any fully-specified Absolute Paths as relative regardless of volume by stripping out origin
			while (Path.IsPathRooted(apath))
			{
				string originPath = Path.GetPathRoot(apath);
				apath = apath.Substring(originPath.Length);
			}

			string fullPath = GetPathForFile(apath);

			// Open only reads an existing file; any other mode may create one, so the folder must
			// exist first.
			if (parameters.Mode != FileMode.Open)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
			}
			return new FileStream(fullPath, parameters.Mode, parameters.Access);
		}
	}
}
