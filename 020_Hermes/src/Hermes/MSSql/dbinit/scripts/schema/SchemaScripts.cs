/*
 * Supplies the schema scripts for a blank database and for the step from schema version 0 to 1,
 * loaded from resources beside this class.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SQLScriptBatcher;

namespace Hermes.MSSql.dbinit.scripts.schema
{
    class SchemaScripts : ScriptResourceManager
    {
        public const int CurrentSchemaVersion = 1;
        public const string CurrentSchemaVersionStr = "1";

        public static readonly SchemaScripts Instance = new SchemaScripts();

        private static readonly string[] V0Scripts = new[] {
            "LastOnline.sql",
            "SafTrans.sql",
            "SafTransResult.sql",
            "CbrCache.sql",
        };

        public IEnumerable<SqlScript> GetBlankDbScripts()
        {
            return GetScripts(
                new [] {
                    "SchemaVersion.sql",
                });
        }

        /// <summary>
        /// Also sets procsVersion to -1. Because -1 is below any non-negative CurrentProcsVersion,
        /// UpdateDatabase reruns the procedure scripts after a schema step.
        /// </summary>
        private IEnumerable<SqlScript> SetSchemaVersion(int version)
        {
            var strVersion = version.ToString(CultureInfo.InvariantCulture);
            return new[] {
                    LiteralScript.Create("SetSchemaVersion_" + strVersion,
                        "update hermes.SchemaVersion set updateDtUtc = getutcdate(), procsVersion = -1, schemaVersion = " + strVersion)
            };
        }
        private IEnumerable<SqlScript> UpdateSchemaAndVersion(string[] scripts, int newVersion)
        {
            return GetScripts(scripts).Concat(SetSchemaVersion(newVersion));
        }

        /// <summary>
        /// Runs the four V0Scripts in listed order and then stamps schemaVersion 1, which
        /// GetSchemaUpdateScripts treats as current.
        /// </summary>
        public IEnumerable<SqlScript> GetV0Scripts()
        {
            return UpdateSchemaAndVersion(V0Scripts, 1);
        }

    }
}
