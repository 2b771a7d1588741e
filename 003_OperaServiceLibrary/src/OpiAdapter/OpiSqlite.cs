/*
 * Keeps a SQLite record of OPI payment rows and a tracker of recently seen sequence numbers, all
 * through one shared SQLiteDatabaseManager. Each row carries an OriginalId that ties it to the row
 * that started its chain, so Add runs first for a chain and later rows pass that Id. The Opi
 * lookups pick, per chain, the newest row whose authorized amount is not '0.00'. BeginRequest
 * stamps a sequence number and CheckRequestInFlight reports whether that stamp is under five
 * minutes old. Every data method takes the manager's SyncRoot lock, and every write runs inside a
 * transaction.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using ZENLEVIO.DorneMex.Common.Sqlite;

namespace OperaServiceLibrary.OpiAdapter
{
    internal class OpiSqlite : IOpiDatabase, IDisposable
    {
        /// <summary>
        /// Disposing this object also disposes the manager it was given, so the manager's lifetime
        /// ends with this instance.
        /// </summary>
        private readonly SQLiteDatabaseManager _opiSqliteDatabaseManager;

        public void Dispose()
        {
            _opiSqliteDatabaseManager.Dispose();
        }

        /// <summary>
        /// A null manager is rejected here, so no later call needs to check for it.
        /// </summary>
        public OpiSqlite(SQLiteDatabaseManager opiSqliteDatabaseManager)
        {
            _opiSqliteDatabaseManager = opiSqliteDatabaseManager ?? throw new ArgumentNullException(nameof(opiSqliteDatabaseManager));
        }

        /// <summary>
        /// Inserts one row and returns its new rowid narrowed to int. Amounts are written as
        /// invariant text with two decimals, so 12.5 becomes "12.50", the form the lookups compare
        /// against '0.00'. Timestamps are written as "yyyy-MM-dd HH:mm:ss.fff", so comparing them
        /// as text orders them by time. A null dccSelected stays null, while true and false become
        /// 1 and 0, and a null foreignAmount stays null.
        /// </summary>
        public int Add(OpiDataRow opiDataRow)
        {
            long Id;
            lock (_opiSqliteDatabaseManager.SyncRoot)
            {
                using (var transaction = _opiSqliteDatabaseManager.BeginTransaction())
                {
                    // The insert and last_insert_rowid run as one scalar call on the same
                    // transaction, so the value returned is this row's Id. The parameters @expDate
                    // and @dccSelected fill the columns exp and dccSelection.
                    Id = (long)_opiSqliteDatabaseManager.ExecuteScalar(transaction, @"insert into Opi(
                            OriginalId,
                            SequenceNo,
                            folioNumber,
                            dateUtc,
                            freewayRequestId,
                            allowIncrAuth,
                            amount,
                            authorizedAmount,
                            capturedAmount,
                            opiTransType,
                            opiCheckInDate,
                            token,
                            posResponse,
                            exp,
                            dccSelection,
			                foreignAmount,
			                foreignCurrency,
			                exchangeRate,
                            transDateTime)
		                values(
                            @OriginalId,
                            @SequenceNo,
                            @folioNumber,
                            @dateUtc,
                            @freewayRequestId,
                            @allowIncrAuth,
                            @amount,
                            @authorizedAmount,
                            @capturedAmount,
                            @opiTransType,
                            @opiCheckInDate,
                            @token,
                            @posResponse,
                            @expDate,
                            @dccSelected,
                            @foreignAmount,
                            @foreignCurrency,
                            @exchangeRate,
                            @TransDateTime);
                        select last_insert_rowid();",
                            new SQLiteParameter("@OriginalId", opiDataRow.originalId),
                            new SQLiteParameter("@SequenceNo", opiDataRow.sequenceNo),
                            new SQLiteParameter("@folioNumber", opiDataRow.folioNumber),
                            new SQLiteParameter("@dateUtc", opiDataRow.dateUtc?.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)),
                            new SQLiteParameter("@freewayRequestId", opiDataRow.freewayRequestId),
                            new SQLiteParameter("@allowIncrAuth", opiDataRow.allowIncrAuth ? 1 : 0),
                            new SQLiteParameter("@amount", opiDataRow.amount.ToString("0.00", CultureInfo.InvariantCulture)),
                            new SQLiteParameter("@authorizedAmount", opiDataRow.authorizedAmount.ToString("0.00", CultureInfo.InvariantCulture)),
                            new SQLiteParameter("@capturedAmount", opiDataRow.capturedAmount.ToString("0.00", CultureInfo.InvariantCulture)),
                            new SQLiteParameter("@opiTransType", opiDataRow.opiTransType),
                            new SQLiteParameter("@opiCheckInDate", opiDataRow.opiCheckInDate),
                            new SQLiteParameter("@token", opiDataRow.token),
                            new SQLiteParameter("@posResponse", opiDataRow.posResponse),
                            new SQLiteParameter("@expDate", opiDataRow.expiryDate),
                            new SQLiteParameter("@dccSelected", opiDataRow.dccSelected == null ? (int?)null : opiDataRow.dccSelected.Value ? 1 : 0),
                            new SQLiteParameter("@foreignAmount", opiDataRow.foreignAmount == null ? (string)null : opiDataRow.foreignAmount.Value.ToString("0.00", CultureInfo.InvariantCulture)),
                            new SQLiteParameter("@foreignCurrency", opiDataRow.foreignCurrency),
                            new SQLiteParameter("@exchangeRate", opiDataRow.exchangeRate),
                            new SQLiteParameter("@TransDateTime", opiDataRow.transDateTime?.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)));
                    // A zero originalId marks the first row of a chain, and its OriginalId is set
                    // to its own Id. For example, a row inserted with Id 42 ends up with
                    // OriginalId 42, and later rows pass 42 to join it.
                    if (opiDataRow.originalId == 0)
                    {
                        _opiSqliteDatabaseManager.ExecuteNonQuery(transaction, "update Opi set OriginalId = @Id where Id = @Id",
                            new SQLiteParameter("@Id", Id)
                            );
                    }
                    // The insert and the self-reference update commit together as one change.
                    transaction.Commit();
                }
            }
            return (int)Id;
        }

        /// <summary>
        /// Overwrites freewayRequestId and authorizedAmount on every row whose OriginalId equals
        /// originalRRN, not only the newest one. approvedAmount is stored as two-decimal invariant
        /// text like the inserts, and no matching rows is not an error.
        /// </summary>
        public void FixOperaOpiBugForAdjustments(long originalRRN, string newRequestId, decimal approvedAmount)
        {
            lock (_opiSqliteDatabaseManager.SyncRoot)
            {
                using (var transaction = _opiSqliteDatabaseManager.BeginTransaction())
                {
                    _opiSqliteDatabaseManager.ExecuteNonQuery(transaction, "update Opi set freewayRequestId = @RequestID, authorizedAmount = @approvedAmount where OriginalId = @OriginalId;",
                        new SQLiteParameter("@OriginalId", originalRRN),
                        new SQLiteParameter("@RequestID", newRequestId),
                        new SQLiteParameter("@approvedAmount", approvedAmount.ToString("0.00", CultureInfo.InvariantCulture))
                    );
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Returns the newest row with a nonzero authorized amount for the chain with this
        /// OriginalId. The inner query groups candidates by OriginalId and keeps max(Id), and the
        /// join brings back the full row. For example, rows Id 5, 8 and 9 in chain 5 with
        /// authorized amounts '100.00', '120.00' and '0.00' give Id 8. Matching on Id as well finds
        /// a row by its own Id even when its OriginalId differs, and that row then forms its own
        /// group.
        /// </summary>
        public DataRow GetLastByOriginalId(long originalId)
        {
            lock (_opiSqliteDatabaseManager.SyncRoot)
            {
                // Reads pass a null transaction and rely on the SyncRoot lock alone.
                return _opiSqliteDatabaseManager.ExecuteDataRow(null,
                    @"select Opi.Id,
                        Opi.OriginalId,
                        SequenceNo,
                        folioNumber,
                        dateUtc,
                        freewayRequestId,
                        allowIncrAuth,
                        amount,
                        authorizedAmount,
                        capturedAmount,
                        opiTransType,
                        opiCheckInDate,
                        token,
                        posResponse,
                        exp,
                        dccSelection,
                        foreignAmount,
                        foreignCurrency,
                        exchangeRate
                    from Opi
                    inner join (
                        select OriginalId, max(Id) as Id
                        from Opi
                        where authorizedAmount != '0.00' and (OriginalId = @OriginalId or Id = @OriginalId)
                        group by OriginalId
                	) A on Opi.Id = A.Id;",
                    new SQLiteParameter("@OriginalId", originalId)
                );
            }
        }
        /// <summary>
        /// Finds the newest authorized row per chain for a sequence number, limited to rows whose
        /// transDateTime is at or after originalTime. The time is formatted like the stored value
        /// so the text comparison holds. Rows stored with a null transDateTime never match, and
        /// chains sharing a sequence number each yield their own row.
        /// </summary>
        public DataRow GetLastBySequenceNo(long SequenceNo, DateTime originalTime)
        {
            lock (_opiSqliteDatabaseManager.SyncRoot)
            {
                return _opiSqliteDatabaseManager.ExecuteDataRow(null,
                    @"select Opi.Id,
                        Opi.OriginalId,
                        SequenceNo,
                        folioNumber,
                        dateUtc,
                        freewayRequestId,
                        allowIncrAuth,
                        amount,
                        authorizedAmount,
                        capturedAmount,
                        opiTransType,
                        opiCheckInDate,
                        token,
                        posResponse,
                        exp,
                        dccSelection,
                        foreignAmount,
                        foreignCurrency,
                        exchangeRate
                    from Opi
                    inner join (
	                    select OriginalId, max(Id) as Id
	                    from Opi
	                    where authorizedAmount != '0.00' and SequenceNo = @SequenceNo and transDateTime >= @OriginalTime
	                    group by OriginalId
	                ) A on Opi.Id = A.Id;",
                    new SQLiteParameter("@SequenceNo", SequenceNo),
                    new SQLiteParameter("@OriginalTime", originalTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
                );
            }
        }

        /// <summary>
        /// Works like GetLastByOriginalId but also requires capturedAmount '0.00' and matches
        /// OriginalId only, not Id. A chain whose authorized rows are all captured returns nothing.
        /// </summary>
        public DataRow GetLastNonCaptureByOriginalId(long originalId)
        {
            lock (_opiSqliteDatabaseManager.SyncRoot)
            {
                return _opiSqliteDatabaseManager.ExecuteDataRow(null,
                    @"select Opi.Id,
                        Opi.OriginalId,
                        SequenceNo,
                        folioNumber,
                        dateUtc,
                        freewayRequestId,
                        allowIncrAuth,
                        amount,
                        authorizedAmount,
                        capturedAmount,
                        opiTransType,
                        opiCheckInDate,
                        token,
                        posResponse,
                        exp,
                        dccSelection,
                        foreignAmount,
                        foreignCurrency,
                        exchangeRate
                    from Opi
                    inner join (
	                    select OriginalId, max(Id) as Id
	                    from Opi
	                    where authorizedAmount != '0.00' and capturedAmount = '0.00' and OriginalId = @OriginalId
	                    group by OriginalId
	                ) A on Opi.Id = A.Id;",
                    new SQLiteParameter("@OriginalId", originalId)
                );
            }
        }

        /// <summary>
        /// Picks the chain with the highest OriginalId among rows with this folio and token, then
        /// returns that chain's newest row with a nonzero authorized amount. It never falls back to
        /// an older chain, so if the newest chain has only '0.00' authorized rows, nothing comes
        /// back. With no matching rows the inner max is null, the equality fails and no row is
        /// returned.
        /// </summary>
        public DataRow GetLastByValues(string folioNumber, string token)
        {
            lock (_opiSqliteDatabaseManager.SyncRoot)
            {
                return _opiSqliteDatabaseManager.ExecuteDataRow(null,
                    @"select Opi.Id,
                        Opi.OriginalId,
                        SequenceNo,
                        folioNumber,
                        dateUtc,
                        freewayRequestId,
                        allowIncrAuth,
                        amount,
                        authorizedAmount,
                        capturedAmount,
                        opiTransType,
                        opiCheckInDate,
                        token,
                        posResponse,
                        exp,
                        dccSelection,
                        foreignAmount,
                        foreignCurrency,
                        exchangeRate
                    from Opi
                    inner join (
                        select OriginalId, max(Id) as Id
	                    from Opi
                        where authorizedAmount != '0.00' and OriginalId = (
	                        select max(OriginalId) as OriginalId
	                        from Opi
	                        where folioNumber = @folioNumber and token = @token
	                    )
	                    group by OriginalId
	                ) A on Opi.Id = A.Id;",
                    new SQLiteParameter("@folioNumber", folioNumber),
                    new SQLiteParameter("@token", token)
                );
            }
        }

        /// <summary>
        /// Uses the same chain choice as GetLastByValues but keyed on the folio alone, so the
        /// newest chain for the folio wins whatever its token.
        /// </summary>
        public DataRow GetLastByFolio(string folioNumber)
        {
            lock (_opiSqliteDatabaseManager.SyncRoot)
            {
                return _opiSqliteDatabaseManager.ExecuteDataRow(null,
                    @"select Opi.Id,
                        Opi.OriginalId,
                        SequenceNo,
                        folioNumber,
                        dateUtc,
                        freewayRequestId,
                        allowIncrAuth,
                        amount,
                        authorizedAmount,
                        capturedAmount,
                        opiTransType,
                        opiCheckInDate,
                        token,
                        posResponse,
                        exp,
                        dccSelection,
                        foreignAmount,
                        foreignCurrency,
                        exchangeRate
                    from Opi
                    inner join (
	                    select OriginalId, max(Id) as Id
	                    from Opi
	                    where authorizedAmount != '0.00' and OriginalId = (
		                    select max(OriginalId) as OriginalId
		                    from Opi
		                    where folioNumber = @folioNumber
		                )
	                    group by OriginalId
	                ) A on Opi.Id = A.Id;",
                    new SQLiteParameter("@folioNumber", folioNumber)
                );
            }
        }

        /// <summary>
        /// Combines the chain choice of GetLastByValues with the uncaptured rule, so the row must
        /// also have capturedAmount '0.00', with no fallback to older chains.
        /// </summary>
        public DataRow GetLastNonCaptureByValues(string folioNumber, string token)
        {
            lock (_opiSqliteDatabaseManager.SyncRoot)
            {
                return _opiSqliteDatabaseManager.ExecuteDataRow(null,
                    @"select Opi.Id,
                        Opi.OriginalId,
                        SequenceNo,
                        folioNumber,
                        dateUtc,
                        freewayRequestId,
                        allowIncrAuth,
                        amount,
                        authorizedAmount,
                        capturedAmount,
                        opiTransType,
                        opiCheckInDate,
                        token,
                        posResponse,
                        exp,
                        dccSelection,
                        foreignAmount,
                        foreignCurrency,
                        exchangeRate
                    from Opi
                    inner join (
	                    select OriginalId, max(Id) as Id
	                    from Opi
	                    where authorizedAmount != '0.00' and capturedAmount = '0.00' and OriginalId = (
		                    select max(OriginalId) as OriginalId
		                    from Opi
		                    where folioNumber = @folioNumber and token = @token
		                )
	                    group by OriginalId
	                ) A on Opi.Id = A.Id;",
                    new SQLiteParameter("@folioNumber", folioNumber),
                    new SQLiteParameter("@token", token)
                );
            }
        }

        /// <summary>
        /// Records that a sequence number was seen now, as an upsert: the update refreshes an
        /// existing stamp, and when it touches no row an insert adds one. Both run in one
        /// transaction under the lock, so two callers cannot both insert the same number.
        /// </summary>
        public void BeginRequest(long sequenceNumber)
        {
            lock (_opiSqliteDatabaseManager.SyncRoot)
            {
                using (var transaction = _opiSqliteDatabaseManager.BeginTransaction())
                {
                    // SQLite's %f gives seconds with milliseconds, so the stamp has the same shape
                    // as the C# "yyyy-MM-dd HH:mm:ss.fff" strings.
                    if (_opiSqliteDatabaseManager.ExecuteNonQuery(transaction, "update OpiSequenceNumberTracker set dateUtc = strftime('%Y-%m-%d %H:%M:%f', 'now') where SequenceNumber = @SequenceNumber;",
                        new SQLiteParameter("@SequenceNumber", sequenceNumber)
                    ) == 0)
                    {
                        _opiSqliteDatabaseManager.ExecuteNonQuery(transaction, "insert into OpiSequenceNumberTracker(SequenceNumber, dateUtc) values(@SequenceNumber, strftime('%Y-%m-%d %H:%M:%f', 'now'))",
                            new SQLiteParameter("@SequenceNumber", sequenceNumber)
                        );
                    }
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Returns true when BeginRequest stamped the sequence number within the last five minutes
        /// of SQLite's UTC clock. For example, for a stamp at 10:00:00.000, a check at 10:04
        /// returns true, while one at 10:06 has a cutoff of 10:01:00 that sorts after the stamp and
        /// returns false.
        /// </summary>
        public bool CheckRequestInFlight(long sequenceNumber)
        {
            lock (_opiSqliteDatabaseManager.SyncRoot)
            {
                return _opiSqliteDatabaseManager.ExecuteDataRow(null, "select SequenceNumber, dateUtc from OpiSequenceNumberTracker where SequenceNumber = @SequenceNumber and dateUtc > datetime(current_timestamp, '-5 minutes');",
                        new SQLiteParameter("@SequenceNumber", sequenceNumber)
                    ) != null;
            }
        }

        /// <summary>
        /// Prunes both tables by comparing text against the bare date "yyyy-MM-dd". A stamp on
        /// deleteDate itself, even at midnight, sorts after that shorter string and is kept, so
        /// only rows from earlier days are removed. Opi rows with a null dateUtc never compare as
        /// less and remain.
        /// </summary>
        public void DeleteBeforeDate(DateTime deleteDate)
        {
            lock (_opiSqliteDatabaseManager.SyncRoot)
            {
                using (var transaction = _opiSqliteDatabaseManager.BeginTransaction())
                {
                    var dateStr = deleteDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    _opiSqliteDatabaseManager.ExecuteNonQuery(transaction, "delete from OpiSequenceNumberTracker where dateUtc < @pruneDate;",
                        new SQLiteParameter("@pruneDate", dateStr)
                    );
                    _opiSqliteDatabaseManager.ExecuteNonQuery(transaction, "delete from Opi where dateUtc < @pruneDate;",
                        new SQLiteParameter("@pruneDate", dateStr)
                    );
                    // Both deletes commit together.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Clears only the sequence tracker and leaves Opi rows in place, so CheckRequestInFlight
        /// returns false for every number until BeginRequest stamps it again.
        /// </summary>
        public void Truncate()
        {
            lock (_opiSqliteDatabaseManager.SyncRoot)
            {
                using (var transaction = _opiSqliteDatabaseManager.BeginTransaction())
                {
                    _opiSqliteDatabaseManager.ExecuteNonQuery(transaction, "delete from OpiSequenceNumberTracker;");
                    transaction.Commit();
                }
            }
        }
    }
}
