/*
 * Fills a dictionary of settings once in the constructor from defaults and app settings, then
 * serves them by name. The indexer returns null for unknown names and can overwrite or add entries
 * later. The main endpoint is chosen in priority order: the constructor argument, the freewayUrl
 * setting, the freewayService setting, then freewayServer plus a fixed path. The SAF-RQ endpoint
 * is derived alongside it.
 */
using System;
using System.Configuration;
using System.Collections.Generic;

using WelsaLor.Util;

namespace WelsaLor.Utilities
{
    public class BasicConfigProvider : IConfigProvider
    {
        /// <param name="freewayUrl">
        /// Specify a specific service to be used for all Freeway requests. 
        /// 
        /// This value, if specified, overrides the service and server that are specified in the configuration.
        /// </param>
        public BasicConfigProvider(string freewayUrl = null)
        {
            configDict["clientId"] = "";

            configDict["terminalId"] = "0";
            configDict["storeId"] = "0";

            // An app setting wins over the default, and values are stored as strings exactly as
            // configured.
            configDict["freewayTimeout"] = ConfigurationManager.AppSettings["freewayTimeout"] ?? "45";
            configDict["freewaySecondaryTimeout"] = ConfigurationManager.AppSettings["freewaySecondaryTimeout"] ?? "60";
            configDict["overrideCardType"] = ConfigurationManager.AppSettings["overrideCardType"] ?? "false";

            string rq1Url = ConfigurationManagerEx.GetStringSetting("freewayService", "");
            string srv = ConfigurationManagerEx.GetStringSetting("freewayServer", "");

            // Only null falls back to the setting: passing an empty string skips the freewayUrl
            // setting entirely and drops through to freewayService.
            freewayUrl = freewayUrl ?? ConfigurationManagerEx.GetStringSetting("freewayUrl", "");

            if (!string.IsNullOrEmpty(freewayUrl))
            {
                configDict["freewayUrl"] = freewayUrl;
            }
            else if (!string.IsNullOrEmpty(rq1Url))
            {
                configDict["freewayUrl"] = rq1Url;
            }
            else
            {
                // When freewayServer is also unset, srv is empty and the result is just the
                // relative path "/Freeway/Service.asmx".
                configDict["freewayUrl"] = srv + "/Freeway/Service.asmx";
            }

            string rq1SafUrl = ConfigurationManagerEx.GetStringSetting("freewaySAFRQService", "");

            if (!string.IsNullOrEmpty(rq1SafUrl))
            {
                configDict["freewaySAFRQService"] = rq1SafUrl;
            }
            else if (!string.IsNullOrEmpty(rq1Url))
            {
                // This branch derives from the already chosen freewayUrl, which may be the
                // override rather than rq1Url; a URL ending in /Service.asmx gets /SAF-RQ.asmx,
                // and one without that text is left unchanged.
                configDict["freewaySAFRQService"] = configDict["freewayUrl"].Replace("/Service.asmx", "/SAF-RQ.asmx");
            }
            else
            {
                configDict["freewaySAFRQService"] = srv + "/Freeway/SAF-RQ.asmx";
            }
        }


        public object GetSetting(string name)
        {
            return this[name];
        }

        public string this[string name]
        {
            get
            {
                if (!configDict.ContainsKey(name))
                    return null;
                else
                    return configDict[name];
            }

            set
            {
                configDict[name] = value;
            }
        }

        /// <summary>
        /// The field initializer runs before the constructor body, so the dictionary exists when
        /// the constructor fills it.
        /// </summary>
        private Dictionary<string, string> configDict = new Dictionary<string, string>();
    }

}
