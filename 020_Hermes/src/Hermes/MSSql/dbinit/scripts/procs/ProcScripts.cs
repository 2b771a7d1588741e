/*
 * Lists the stored-procedure scripts embedded beside this class and yields them in listed order. A
 * literal script that stamps the procedure version into the SchemaVersion row always comes last.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SQLScriptBatcher;

namespace Hermes.MSSql.dbinit.scripts.procs
{
    class ProcScripts : ScriptResourceManager
    {
        /// <summary>
        /// Same value as MSSqlDbInit.CurrentProcsVersion. UpdateDatabase compares against that
        /// constant, while this one is what gets written.
        /// </summary>
        public const int CurrentProcsVersion = 3;
        public const string CurrentProcsVersionStr = "3";

        public static readonly ProcScripts Instance = new ProcScripts();

        /// <summary>
        /// Resource names are resolved against this class's namespace. A name with no matching
        /// resource throws once the scripts are enumerated.
        /// </summary>
        private static readonly string[] Scripts = new[] {
            "CbrCache_BeginReversal.sql",
            "CbrCache_FinalizeForCbr.sql",
            "CbrCache_PrepareForCbr.sql",
            "CbrCache_ReversalComplete.sql",
            "DailyMaintenance.sql",
            "LastOnline_Get.sql",
            "LastOnline_Update.sql",
            "SafTrans_AcknowledgeEvent.sql",
            "SafTrans_BeginFollowOn.sql",
            "SafTrans_BeginVoid.sql",
            "SafTrans_CreateRecord.sql",
            "SafTrans_FindBySafRequestId.sql",
            "SafTrans_GetById.sql",
            "SafTrans_GetRecordsToReplay.sql",
            "SafTrans_GetUpdatedRecords.sql",
            "SafTrans_HasUpdatedRecords.sql",
            "SafTrans_LockRecord.sql",
            "SafTrans_UnlockRecord.sql",
        };

        /// <summary>
        /// The version is formatted with the invariant culture because it is spliced into SQL text.
        /// For 3, the statement sets procsVersion = 3 and refreshes updateDtUtc.
        /// </summary>
        private IEnumerable<SqlScript> SetProcsVersion(int version)
        {
            var strVersion = version.ToString(CultureInfo.InvariantCulture);
            return new[] {
                    LiteralScript.Create("SetProcsVersion_" + strVersion,
                        "update hermes.SchemaVersion set updateDtUtc = getutcdate(), procsVersion = " + strVersion)
            };
        }

        public IEnumerable<SqlScript> GetScripts()
        {
            return GetScripts(Scripts).Concat(SetProcsVersion(CurrentProcsVersion));
        }

    }
}
