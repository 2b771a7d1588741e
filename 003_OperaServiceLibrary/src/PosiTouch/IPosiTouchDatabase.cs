using System;
using System.Data;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// Maps PosiTouch ids to gateway request ids for follow-ups, on SQLite (PosiTouchSqlite) or SQL
    /// Server (PosiTouchSqlServer).
    /// </summary>
    internal interface IPosiTouchDatabase : IDisposable
    {
        DataRow GetRequest(string posiTouchId, int requestType);
        void AddRequest(string requestId, string posiTouchId, int requestType, bool isDebit);
        void UpdateRequest(string requestId, string posiTouchId, int requestType);
        void DeleteBeforeDate(DateTime deleteDate);
        void Truncate();
    }
}
