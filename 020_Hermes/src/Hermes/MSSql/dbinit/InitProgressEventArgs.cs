/*
 * Event data naming a script and one of its batches; the internal constructor looks up the title
 * via BatchTitles, so the index must be in range.
 */
using System;

namespace Hermes.MSSql.dbinit
{
    public class InitProgressEventArgs : EventArgs
    {
        public string ScriptName;
        public int BatchNumber;
        public string BatchTitle;

        public InitProgressEventArgs()
        {
        }

        internal InitProgressEventArgs(SQLScriptBatcher.SqlScript script, int index)
        {
            ScriptName = script.Name;
            BatchNumber = index;
            BatchTitle = script.BatchTitles[index];
        }
    }
}
