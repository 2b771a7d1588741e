using System;
using System.Collections.Specialized;
using System.Configuration;
using Microsoft.Win32;

namespace WelsaLor.Util
{
	public sealed class NullConfigProvider : IConfigProvider
	{
		public object GetSetting(string s)
		{
			return null;
		}
	}

	public sealed class NameValueCollectionConfigProvider : IConfigProvider
	{
		public NameValueCollectionConfigProvider(NameValueCollection nvc)
		{
			if (nvc == null)
				throw new ArgumentNullException("nvc");
			_nvc = nvc;
		}
		
		public object GetSetting(string key)
		{
			return _nvc[key];
		}
		
		private readonly NameValueCollection _nvc;
	}
	
    /// <summary>
    /// Provides access to the local appSettings
    /// </summary>
    public sealed class AppSettingsConfigProvider : IConfigProvider
    {
        public object GetSetting(string key)
        {
            string res = ConfigurationManager.AppSettings[key];
            // An empty appSettings value is reported as missing, so a chained provider after this
            // one gets the lookup.
            if (string.IsNullOrEmpty(res))
                return null;

            return res;
        }
    }

	public sealed class RegistryConfigProvider : IConfigProvider
	{
		public RegistryConfigProvider(RegistryKey key)
		{
			if (key == null)
				throw new ArgumentNullException("key");
			_key = key;
		}

		#region IConfigProvider Members

		public object GetSetting(string key)
		{
			// Returns whatever type the registry value holds, for example int for a DWORD. That is
			// why the getters check the type first.
			return _key.GetValue(key);
		}

		#endregion

		private readonly RegistryKey _key;
	}
	/// <summary>
	/// Config provider that wraps the registry, suitable for when
	/// the target item is opened repeatedly.
	/// <para/>
	/// NOTE: Look at class RegistryConfigProvider for an
	/// implementation that opens the root once, thereby saving
	/// system resources for non-dynamic configurations.
	/// </summary>
	public sealed class RegistryConfigProvider2 : IConfigProvider
	{
		public RegistryConfigProvider2(RegistryKey root, string keyName)
		{
			_root = root;
			_keyName = keyName;
		}

		#region IConfigProvider Members

		public object GetSetting(string key)
		{
			// Quick and dirty, open and close the registry every time,
			// specifically for opera sockets config support through the registry
			// e.g. where a registry value is electronically written to by Opera's
			// setup program, where the registry key context that might contain the
			// value might change after Opera O/S account-specific setup logon and
			// logoff sessions.

			RegistryKey connectionSettingsKey = null;
			try
			{
				// The subkey is opened on every lookup, so values written after startup are seen
				// without a restart.
				connectionSettingsKey = _root.OpenSubKey(_keyName);
				if (connectionSettingsKey != null)
				{
					return connectionSettingsKey.GetValue(key);
				}
			}
			finally
			{
				if (connectionSettingsKey != null)
				{
					// close up shop no matter what's happened
					connectionSettingsKey.Close();
				}
			}
			// A missing subkey looks the same as a missing value.
			return null;
		}

		#endregion

		#region Private Members
		private readonly RegistryKey _root;
		private readonly string _keyName;
		#endregion
	}

	/// <summary>
	/// Config provider suitable for chaining a series of providers together with the reasonable
	/// assumption that each provide is preferred over the subsequent provides.  This allows
	/// a specific provider to always behave as the "master" configuration source.  If not found
	/// in those, one may supply other sources that fallback (be default) to static config sources.
	/// </summary>
	public sealed class ChainedConfigProvider : IConfigProvider
	{
		public static IConfigProvider ChainProviders(IConfigProvider[] providers)
		{
			// A null or empty array gives a provider that always returns null. A single provider
			// is returned without being wrapped.
			if (providers == null || providers.Length == 0) { return new NullConfigProvider(); }
			if (providers.Length == 1) { return providers[0]; }
			return new ChainedConfigProvider(providers);
		}

		private ChainedConfigProvider(IConfigProvider[] providers)
		{
			SettingGetter[] getters = new SettingGetter[providers.Length];
			for (int i = 0; i < getters.Length; i++)
			{
				getters[i] = providers[i].GetSetting;
			}
			this._getters = getters;
		}

		#region IConfigProvider Members
		public object GetSetting(string key)
		{
			for (int i = 0; i < _getters.Length; i++)
			{
				object setting = _getters[i](key);
				// The first non-null value wins, in array order. An empty string from an earlier
				// provider still hides the providers after it.
				if (setting != null) { return setting; }
			}
			return null;
		}
		#endregion

		#region Private Members
		private delegate object SettingGetter(string key);

		private readonly SettingGetter[] _getters;
		#endregion
	}
}
