/*
 * Provides configuration sources. INIConfigProvider reads single keys from one section of an INI
 * file through the Win32 GetPrivateProfileString call. XMLUriConfigProvider deserializes a whole
 * XML document into a type named at runtime and returns that object for any key.
 * SusannaClientConfigHelper reads "configURI" from a ConfigHelper and loads it as
 * SusannaFigaroXMLConfiguration, which supplies the remote server and credential lists. It can
 * also build a server list from comma-separated local hostname and port settings. The XML
 * attributes on the data classes fix the element and attribute names the document must use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Serialization;

namespace WelsaLor.Util
{
	public sealed class INIConfigProvider : IConfigProvider
	{
		public string path;
		public string section;
		/// <summary>
		/// The function comes from kernel32, so this provider works only on Windows.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("kernel32")]
		static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath); 

		public INIConfigProvider(string section, string path)
		{
			this.path = path;
			this.section = section;
		}

		
		string IniReadValue(string key) 
		{ 
			// The buffer holds 255 characters. The API truncates values that are longer.
			System.Text.StringBuilder valueBuffer = new System.Text.StringBuilder(255);

			// The default "" makes a missing key come back as an empty string. The returned
			// character count is not used.
			GetPrivateProfileString(section, key, "", valueBuffer, 255, path); 
			return valueBuffer.ToString(); 
		} 

		public object GetSetting(string key)
		{
			string value;
			value = IniReadValue(key);
			// A missing key and an empty value cannot be told apart; both give null.
			if (string.IsNullOrEmpty(value))
			{
				return null;
			}

			return value;
		}
	}


	public sealed class XMLUriConfigProvider : IConfigProvider
	{
		private string uriString;
		private string type;
		private Type xmlCLassType;
		private object xml;
		private object deserialized;

		public XMLUriConfigProvider()
		{
		}

		public void initXMLUriConfigProvider(string uriString, string type)
		{
			this.uriString = uriString;
			
			try
			{
				this.type = type;
				// XmlReader.Create accepts either a file path or a URL here.
				System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(uriString);
				// A type name without an assembly resolves only in the calling assembly or
				// mscorlib. Otherwise GetType returns null, CreateInstance throws, and the
				// fallback below runs.
				this.xmlCLassType = Type.GetType(type);
				this.xml = Activator.CreateInstance(this.xmlCLassType);
				System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(this.xmlCLassType);
				deserialized = xmlSerializer.Deserialize(xmlReader);
				xmlReader.Close();
			}
			catch
            {
				// Any failure above falls back to servers.xml in the current working directory.
				// Exceptions from this fallback reach the caller.
				string curPath = Directory.GetCurrentDirectory() + "\\servers.xml";
				System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(curPath);
				this.xmlCLassType = Type.GetType(type);
				this.xml = Activator.CreateInstance(this.xmlCLassType);
				System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(this.xmlCLassType);
				deserialized = xmlSerializer.Deserialize(xmlReader);
				xmlReader.Close();
			}
		}

		/// <summary>
		/// The key is ignored. The whole deserialized object is returned, or null if nothing was
		/// loaded.
		/// </summary>
		public object GetSetting(string key)
		{
			if (deserialized != null)
			{
				return deserialized;
			}

			return null;
		}
	}	
	class SusannaClientConfigHelper
	{
		public ConfigHelper cfg;
		/// <summary>
		/// Static, so it holds the ConfigHelper of whichever helper was constructed most recently.
		/// </summary>
		public static ConfigHelper _cfg;
		private XMLUriConfigProvider _xmlConfig;
		public string _configUri;
		public SusannaClientConfigHelper(ConfigHelper cfg, WelsaLor.Logging.WelsaLorLogger logger = null)
		{
			// Failures are only logged as a warning. _configUri keeps the URI if it was read
			// before the failure.
			try
			{
				this.cfg = cfg;
				_cfg = this.cfg;
				string wsUriString = cfg.GetStringSetting("configURI");
				_configUri = wsUriString;
				_xmlConfig = new XMLUriConfigProvider();
				_xmlConfig.initXMLUriConfigProvider(wsUriString, "WelsaLor.Util.SusannaFigaroXMLConfiguration");
			}
			catch
            {
				logger?.LogMessage(MsrLib.Logging.MsrLogLevel.WARN, "Cannot find " + _configUri);
            }
		}

		public Credentials[] getRemoteCreds()
		{
			// With a URI set but a failed load, GetSetting returns null, so reading
			// StoreAndTerminal throws NullReferenceException.
			if (string.IsNullOrEmpty(_configUri))
			{
				return new Credentials[] { };
			}
			return ((SusannaFigaroXMLConfiguration)_xmlConfig.GetSetting("")).StoreAndTerminal;
		}

		public FigaroServer[] getRemoteSettings()
		{
			// Reads configURI again from cfg instead of using the stored _configUri.
			if (string.IsNullOrEmpty(cfg.GetStringSetting("configURI")))
			{
				return new FigaroServer[] { };
			}
			return ((SusannaFigaroXMLConfiguration)_xmlConfig.GetSetting("")).Servers;
		}

		public IEnumerable<FigaroServer> getLocalSettings()
		{
			// Hosts and ports are paired by position. For example, "hostA,hostB" with "9000,9001"
			// gives hostA:9000 and hostB:9000 paired as hostA:9000 and hostB:9001.
			string[] hostName = cfg.GetMultiStringSetting("server.hostname", ',');
			string[] port = cfg.GetMultiStringSetting("server.port", ',');
			if (hostName.Length == 0)
			{
				throw new Exception("No host IPs configured!");
			}
			if (port.Length == 0)
			{
				throw new Exception("No ports configured!");
			}
			if (hostName.Length != port.Length)
			{
				throw new Exception("The same number of server IPs and ports must be configured!");
			}

			List<FigaroServer> servers = new List<FigaroServer>();
			for (int i = 0; i < hostName.Length; i++)
			{
				// Local entries leave Tls false and TlsHostname null.
				servers.Add(new FigaroServer
				{
					Address = hostName[i],
					Port = port[i]
				});
			}

			return servers;
		}

		
	}

	[XmlRoot(ElementName = "SusannaConfiguration")]
	public class SusannaFigaroXMLConfiguration
	{
		[XmlArray("FigaroServers")]
		[XmlArrayItem("FigaroServer")]
		public FigaroServer[] Servers { get; set; }

		[XmlArray("Credentials")]
		[XmlArrayItem("Credential")]
		public Credentials[] StoreAndTerminal { get; set; }

	}

	public class FigaroServer
	{
		/// <summary>
		/// Port stays a string. Tls is parsed as an XML boolean ("true", "false", "1" or "0").
		/// </summary>
		[XmlAttribute("server")]
		public string Address;
		[XmlAttribute("port")]
		public string Port;
		[XmlAttribute("tls")]
		public bool Tls;
		[XmlAttribute("tlsHostname")]
		public string TlsHostname;
	}

	public class Credentials
	{
		[XmlAttribute("storeID")]
		public string StoreID; 
		[XmlAttribute("terminalID")]
		public string TerminalID;
	}
}
