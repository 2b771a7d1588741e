using System;
using System.Data;

namespace OperaServiceLibrary.OpiAdapter
{
    /// <summary>
    /// The OPI store of requests by RRN and sequence number, on SQLite (OpiSqlite) or SQL Server
    /// (OpiSqlServer).
    /// </summary>
    internal interface IOpiDatabase : IDisposable
    {
        int Add(OpiDataRow opiDataRow);
        void FixOperaOpiBugForAdjustments(long originalRRN, string newRequestId, decimal approvedAmount);
        DataRow GetLastByOriginalId(long originalId);
        DataRow GetLastBySequenceNo(long SequenceNo, DateTime originalTime);
        DataRow GetLastNonCaptureByOriginalId(long originalId);
        DataRow GetLastByValues(string folioNumber, string token);
        DataRow GetLastByFolio(string folioNumber);
        DataRow GetLastNonCaptureByValues(string folioNumber, string token);
        void BeginRequest(long sequenceNumber);
        bool CheckRequestInFlight(long sequenceNumber);
        void DeleteBeforeDate(DateTime deleteDate);
        void Truncate();
    }
}
