/*
 * Holds one reportable event with its device, application, machine and connection details, and
 * turns it into the JSON body the client sends. The constructor fixes the event type, the UTC
 * creation time and the remote application name. Callers then fill the dictionaries and connection
 * list, and may set the proxy and response fields. FillRegistrationIdIfBlank lets a later step
 * supply a registration identifier only when none was given. ToJson writes only the members that
 * have a value, and sends both dictionaries as small XML documents built by DictionaryToXml, which
 * the two internal XML properties also expose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PellaRen.AssetManagement.Client
{
    public class EcosystemEventMessage
    {
        /// <summary>
        /// Creates a new instance of the EcosystemEventMessage class
        /// </summary>
        /// <param name="eventId">The event type name</param>
        /// <param name="remoteApplication">The remote application context</param>
        /// <param name="registrationId">(optional) The remote application registration identifier</param>
        /// <param name="applicationVersion">The version of the reporting application</param>
        public EcosystemEventMessage(EcosystemEvent eventId, RemoteApplication remoteApplication, string aggregateName = null, string registrationId = null, string deviceId = null, string message = null, object storeResponse = null, string applicationVersion = null)
        {
            // The timestamp is taken here, so generateDateUtc reports when the message was built,
            // not when it was serialized.
            _dateTime = DateTime.UtcNow;
            _registrationId = registrationId;
            _remoteApplicationName = remoteApplication.GetName();
            EventType = eventId;
            DeviceId = deviceId;
            ResponseText = message;
            AggregateName = aggregateName;
            // The collections start empty rather than null and have no setters, so callers add to
            // them in place.
            ApplicationData = new Dictionary<string, string>();
            Connections = new List<EcosystemConnectionInfo>();
            MachineData = new Dictionary<string, string>();
            _eventData = storeResponse;
            ApplicationVersion = applicationVersion;
        }
        public string DeviceId { get;  set; }
        public string ResponseText { get; set; }
        private string _registrationId;
        public string AggregateName { get; }
        public EcosystemEvent EventType { get; }
        private readonly DateTime _dateTime;
        public Dictionary<string, string> ApplicationData { get;  }
        public List<EcosystemConnectionInfo> Connections { get;  }
        private readonly string _remoteApplicationName;
        public Dictionary<string, string> MachineData { get;  }
        public string ProxyRegistrationId { get; set; }
        public string ProxyApplicationName { get; set; }
        /// <summary>
        /// A registration identifier passed to the constructor wins; this only fills it when that
        /// value is null, empty or whitespace.
        /// </summary>
        internal void FillRegistrationIdIfBlank(string registrationId)
        {
            if (string.IsNullOrWhiteSpace(_registrationId))
                _registrationId = registrationId;
        }

        private readonly object _eventData;

        internal string ToJson()
        {
            // An ExpandoObject lets each property be added only when it has a value, so absent
            // fields are left out of the JSON instead of being written as null.
            dynamic parent = new System.Dynamic.ExpandoObject();
            parent.eventTypeId = (int)EventType;
            // Uses the round-trip format; because the value comes from DateTime.UtcNow, it ends in
            // Z.
            parent.generateDateUtc = _dateTime.ToString("o");
            if (!string.IsNullOrWhiteSpace(_registrationId))
            {
                parent.registrationId = _registrationId;
            }

            if (!string.IsNullOrWhiteSpace(AggregateName))
            {
                parent.aggregateName = AggregateName;
            }

            if (ApplicationData != null && ApplicationData.Count() > 0)
            {
                parent.applicationDataXml = DictionaryToXml(ApplicationData);
            }

            if (Connections != null && Connections.Count() > 0)
            {
                parent.connections = Connections;
            }

            if (_remoteApplicationName != null)
            {
                parent.applicationName = _remoteApplicationName;
            }
               

            if (!string.IsNullOrWhiteSpace(DeviceId))
            {
                parent.deviceIdentifier = DeviceId;
            }
               
            if (MachineData != null && MachineData.Count() > 0)
            {
                parent.machineDataXml = DictionaryToXml(MachineData);
            }

            if (!string.IsNullOrWhiteSpace(ProxyRegistrationId))
            {
                parent.proxyRegistrationId = ProxyRegistrationId;
            }
               

            if (!string.IsNullOrWhiteSpace(ProxyApplicationName))
            {
                parent.proxyApplicationName = ProxyApplicationName;
            }
                
            if (!string.IsNullOrWhiteSpace(ResponseText))
            {
                parent.responseText = ResponseText;
            }

            if (_eventData != null)
            {
                parent.eventData = _eventData;
            }

            if (!string.IsNullOrWhiteSpace(ApplicationVersion))
            {
                parent.applicationVersion = ApplicationVersion;
            }

            // Camel casing and null skipping also reach nested objects such as the connections and
            // eventData, whose property names and null members would otherwise be written as
            // declared.
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
            return JsonConvert.SerializeObject(parent, settings);
        }

        /// <summary>
        /// Wraps each entry as an attribute element, holding key and value child elements, inside
        /// one attributes root element. Keys and values are escaped with SecurityElement.Escape;
        /// for example, a value of a&lt;b is written as a&amp;lt;b. An empty dictionary yields
        /// null.
        /// </summary>
        private string DictionaryToXml(Dictionary<string, string> dicitonary)
        {
            if (dicitonary.Count == 0)
                return null;

            var sb = new StringBuilder();
            sb.Append("<attributes>");
            foreach (var key in dicitonary.Keys)
            {
                var value = SecurityElement.Escape(dicitonary[key]);
                var parameterName = SecurityElement.Escape(key);
                sb.Append("<attribute><key>" + parameterName + "</key><value>" + value + "</value></attribute>");
            }
            sb.Append("</attributes>");
            return sb.ToString();
        }

        internal string ApplicationDataXmlString
        {
            get
            {
                // Returns null for an empty dictionary; otherwise gives callers the same XML that
                // ToJson sends as applicationDataXml.
                if (ApplicationData == null || ApplicationData.Count() == 0)
                    return null;

                return DictionaryToXml(ApplicationData);
            }
        }

        internal string MachineDataXmlString
        {
            get
            {
                // Mirrors ApplicationDataXmlString for the machine dictionary, matching the
                // machineDataXml field of the JSON.
                if (MachineData == null || MachineData.Count() == 0)
                    return null;

                return DictionaryToXml(MachineData);
            }
        }

        public string ApplicationVersion { get; set; }
    }
}
