using System;
using System.Data;

namespace OperaServiceLibrary
{
    /// <summary>
    /// The FCC store of payment transactions (WppTransaction) and their requests (WppRequest), on
    /// SQLite (FccSqlite) or SQL Server (FccSqlServer).
    /// </summary>
    internal interface IFccDatabase : IDisposable
    {
        void AddTransaction(RequestStateInfo requestStateInfo, out long transactionId, out long wppRequestId);
        void UpdateRequestInfoAfterReplay(long wppRequestId, string requestId, Offline.OfflineData offlineData);
        bool UpdateRequestInfoAndGetTor(RequestStateInfo requestStateInfo, bool updateDatabaseInfo);
        DataRow AddRequestAndGetByRequestId(string requestId, string merchantReferenceCode, out long wppRequestId);
        DataRow AddRequestAndGetByTransactionId(long transactionId, string merchantReferenceCode, out long wppRequestId);
        DataRow GetTransaction(long id);
        DataRow GetRequestInfoByWppRequestId(long id);
        DataRow GetRequestInfoByRequestId(string requestId);
        DataRow GetRequestInfoByTransactionId(long transactionId);
        DataRow GetRequestInfoByMerchantReferenceCode(string merchantReferenceCode);
        DataRow GetRequestInfoByMerchantReferenceCodeAndSetTor(string merchantReferenceCode);
        DataRow GetTransactionInfoByRequestId(string requestId);
        DataTable GetMatchingUserData(string userData);
        DataTable GetMatchingRequestInfoByTransactionId(long transactionId);
        bool GetTorByTransactionIdAndMerchantReferenceCode(long transactionId, string merchantReferenceCode);
        DateTime? GetLastNonOfflineDate();
        void DeleteBeforeDate(DateTime deleteDate);
        void Truncate();
    }
}
