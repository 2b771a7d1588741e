/*
 * Converts a legacy XML configuration (root HttpsConfig with Application elements) into an
 * HttpServerConfig. Each Application's Type is qualified with an assembly name taken from its DLL
 * attribute, or OperaServiceLibrary when DLL is empty. Each of its Uri elements then becomes one
 * prefix-matched, SSL-only application entry. The serializable classes mirror the XML shape for
 * XmlSerializer.
 */
using System;

using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Web;
using MsrLib.Logging;
using MsrLib.Server;
using Atlas.Http;
using Atlas.Collections;

namespace OperaServiceLibrary.Http.Legacy
{
    public static class Util
    {
        public static HttpServerConfig LoadLegacyConfig(TextReader legacyConfigReader)
        {
            HttpServerConfig cfg = new HttpServerConfig();
            var classConfigXS = new XmlSerializer(typeof(HttpsConfiguration));
            // The using disposes the caller's reader when loading ends, so the reader cannot be
            // reused afterwards.
            using (legacyConfigReader)
            {
                var legacyCfg = (HttpsConfiguration)classConfigXS.Deserialize(legacyConfigReader);
                foreach (var legacyApp in legacyCfg.Classes)
                {
                    if (!String.IsNullOrEmpty(legacyApp.DLL))
                    {
                        // For example, Type "Ns.Handler" with DLL "bin\Handlers.dll" becomes
                        // "Ns.Handler, Handlers", an assembly-qualified type name.
                        legacyApp.ClassType = legacyApp.ClassType + ", " + System.IO.Path.GetFileNameWithoutExtension(legacyApp.DLL);
                    }
                    else
                    {
                        legacyApp.ClassType += ", OperaServiceLibrary";
                    }

                    foreach (var path in legacyApp.SupportedUri)
                    {
                        // An Application with three Uri elements yields three entries that share
                        // the same handler type.
                        cfg.Applications.Add(new HttpServerApplicationConfig 
                        { 
                            Name="LegacyHttpApplication",
                            Path = path.Name,
                            MatchMode = PathMatchMode.PrefixMatch,
                            HandlerType = legacyApp.ClassType,
                            SslOnly = true
                        });
                    }
                }
            }
            return cfg;
        }
    }

    [XmlRoot("HttpsConfig")]
    public class HttpsConfiguration
    {
        private HttpInterfaceClass[] _classes;

        [XmlElement("Application")]
        public HttpInterfaceClass[] Classes
        {
            get { return _classes; }
            set { _classes = value; }
        }
    }

    [Serializable]
    public class HttpInterfaceClass
    {
        private UriConfig[] _uri;
        private string _className;
        private string _dll;

        [XmlElement("Uri")]
        public UriConfig[] SupportedUri
        {
            get { return _uri; }
            set { _uri = value; }
        }

        [XmlAttribute("Type")]
        public string ClassType
        {
            get { return _className; }
            set { _className = value; }
        }

        [XmlAttribute("DLL")]
        public string DLL
        {
            get { return _dll; }
            set { _dll = value; }
        }
    }

    [Serializable]
    public class UriConfig
    {
        private string _name;

        [XmlAttribute("Name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }
}
