/*
 * Stores an outbound message queue, a URL-keyed file cache and a record of the last successful
 * event per event type and duplicate key, all in one SQLite database. GetDatabase hands out a
 * shared instance that wraps an AmaSqliteDatabase, and every query here runs while holding the
 * manager's SyncRoot lock. Writes made of several statements run inside one transaction that is
 * committed at the end. The expected cycle is that Enqueue upserts a message by duplicate key,
 * Peek picks the next eligible one, and the caller then calls Remove, IncrementRetryCount or
 * MoveDeadMessage, and AddSuccessEvent on success. Timestamps are written as invariant strings so
 * that SQL string comparison orders them in time.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using ZENLEVIO.DorneMex.Common.Sqlite;
using System.Text;
using System.Threading;


namespace PellaRen.AssetManagement.Client.Queue.Sqlite
{
	/// <summary>
	/// Serves as database, message queue and file cache through one object, so the same tables and
	/// lock back all three interfaces.
	/// </summary>
	internal class AmaSqlite : IAmaDatabase, IEcosystemEventMessageQueue, IDisposable, IFileCache
	{
		/// <summary>
		/// The two values of _disposed, which is changed only through Interlocked so that Dispose
		/// runs its body once across threads.
		/// </summary>
		private const long NotDisposed = 0L;
		private const long Disposed = 1L;
		/// <summary>
		/// Database maintenance runs at most once per this interval; see PurgeOldMessages.
		/// </summary>
		private static readonly TimeSpan MaintenanceInterval = TimeSpan.FromHours(24);
		/// <summary>
		/// Static, so it survives a disposed instance being replaced, and a new singleton does not
		/// repeat maintenance within the interval. MinValue makes the first check pass.
		/// </summary>
		private static DateTime _lastMaintenancePerformedAt = DateTime.MinValue;

		/// <summary>
		/// Fixed-width, zero-padded format, so comparing two stored strings gives the same order as
		/// comparing the times they hold.
		/// </summary>
		private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff";
		private static AmaSqlite _instance = null;
		private readonly AmaSqliteDatabase _amaDb;
		/// <summary>
		/// A purge-days value of zero or less disables that purge, as PurgeOldMessages and
		/// PurgeOldFiles check.
		/// </summary>
		private readonly int _fileCachePurgeDays;
		private readonly int _deadMessagePurgeDays;
		private readonly int _messagePurgeDays;
		private long _disposed;

		private AmaSqlite(AmaSqliteDatabase amaDb, int fileCachePurgeDays, int messagePurgeDays, int deadMessagePurgeDays)
		{
			_amaDb = amaDb ?? throw new ArgumentNullException(nameof(amaDb));
			_fileCachePurgeDays = fileCachePurgeDays;
			_messagePurgeDays = messagePurgeDays;
			_deadMessagePurgeDays = deadMessagePurgeDays;
			_disposed = NotDisposed;
			QueueUtility = new QueueUtilities();
		}

		/// <summary>
		/// The finalizer relies on Dispose's Interlocked guard, so an earlier explicit Dispose
		/// makes this a no-op.
		/// </summary>
		~AmaSqlite()
		{
			Dispose();
		}

		private SQLiteDatabaseManager Database { get { return _amaDb.Manager; } }

		public QueueUtilities QueueUtility { get; }


		/// <summary>Gets an instance of the database for reading or writing. This returns a singleton. If the singleton has not been initialized, then it is done so with the provided logger.
		/// </summary>
		/// <param name="logger">The logger to be used for writing messages. This is used only for
		/// the first call to GetDatabase, there after, the provided logger is ignored, and the logger
		/// of the first defined object is used.
		///
		/// Can be null.</param>
		/// <param name="remoteApplication">The RemoteApplication enumeration value.</param>
		/// <returns>An instance of the database.
		/// <para>If the singleton has not been initialized or if it was already disposed,
		/// then it is done so.
		/// </para>
		/// <para>Otherwise, the already initialized singleton is returned, ignoring the provided logger.
		/// </para></returns>
		public static AmaSqlite GetDatabase(RemoteApplication remoteApplication, Action<string> logger)
		{
			// A disposed singleton is replaced, and all settings are read again at that point, so
			// later calls see a new connection.
			if (_instance == null || Interlocked.Read(ref _instance._disposed) == Disposed)
			{
				var dbPath = AssetManagementSettings.GetSettings().SqliteDatabasePath;
				var fileCachePurgeDays = AssetManagementSettings.GetSettings().SqliteFileCachePurgeDays;
				var messagePurgeDays = AssetManagementSettings.GetSettings().SqliteMessagePurgeDays;
				var deadMessagePurgeDays = AssetManagementSettings.GetSettings().SqliteDeadMessagePurgeDays;
				var retryCount = AssetManagementSettings.GetSettings().QueueMessageRetryCount;
				_instance = new AmaSqlite(new AmaSqliteDatabase(remoteApplication, dbPath, logger), fileCachePurgeDays, messagePurgeDays, deadMessagePurgeDays);
			}

			return _instance;
		}

		public void Dispose()
		{
			// Exchange sets the flag and returns the old value. Only the first caller sees
			// NotDisposed and disposes the wrapped database.
			if (Interlocked.Exchange(ref _disposed, Disposed) == Disposed)
			{
				return;
			}

			_amaDb.Dispose();
		}

		public void DeleteBeforeDate(DateTime pruneDate)
		{
			lock (Database.SyncRoot)
			{
				using (var transaction = Database.BeginTransaction())
				{
					// The cutoff has no milliseconds. A row stamped "HH:mm:05.500" has a longer
					// string than a cutoff of "HH:mm:05", so it sorts after the cutoff and is
					// kept.
					Database.ExecuteNonQuery(transaction, "delete from FileCache where dateUtc < @pruneDate;\r\n                        delete from AmaMessage where dateUtc < @pruneDate;\r\n                        delete from DeadAmaMessage where dateUtc < @pruneDate;", new SQLiteParameter("@pruneDate", pruneDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
					transaction.Commit();
				}
			}
		}

		public void Truncate()
		{
			lock (Database.SyncRoot)
			{
				using (var transaction = Database.BeginTransaction())
				{
					// Unlike DeleteBeforeDate, this also clears AmaEvent, so the success history
					// used by Enqueue's retry scheduling is lost.
					Database.ExecuteNonQuery(transaction, "delete from FileCache;\r\n                        delete from DeadAmaMessage;\r\n                        delete from AmaMessage;\r\n                        delete from AmaEvent;");
					transaction.Commit();
				}
			}
		}

		public byte[] LookupFile(string absoluteUriPath, string hash)
		{
			// Without a hash nothing is cached or looked up, and the caller gets a miss.
			if (string.IsNullOrEmpty(hash))
			{
				return null;
			}

			lock (Database.SyncRoot)
			{
				// Both url and hash must match. A file stored under the same url with a different
				// hash is a miss, and the scalar is null when no row exists, giving a null array.
				var fileScalar = Database.ExecuteScalar(null, "select file from FileCache where url = @url and hash = @hash;", new SQLiteParameter("@url", absoluteUriPath), new SQLiteParameter("@hash", hash));
				var file = (byte[])fileScalar;
				return file;
			}
		}

		public void CacheFile(string absoluteUriPath, byte[] blob, string hash)
		{
			if (string.IsNullOrEmpty(hash))
			{
				return;
			}

			lock (Database.SyncRoot)
			{
				using (var transaction = Database.BeginTransaction())
				{
					// Existence is checked by url alone, so each url keeps a single row that is
					// overwritten whatever its old hash was.
					var rowExists = Database.ExecuteScalar(transaction, "select 'x' from FileCache where url = @url;", new SQLiteParameter("@url", absoluteUriPath));
					var parameters = new[]
					{
						new SQLiteParameter("@url", absoluteUriPath), new SQLiteParameter("@file", blob), new SQLiteParameter("@hash", hash),
						new SQLiteParameter("@now", QueueUtility.GetCurrentUtcTime().ToString(TimestampFormat, CultureInfo.InvariantCulture))
					};
					if (rowExists == null || rowExists.Equals(DBNull.Value))
					{
						// The insert does not use @now, so dateUtc on a new row comes from the
						// table itself; only the update path sets it.
						Database.ExecuteScalar(transaction, "insert into FileCache(url, file, hash) values(@url, @file, @hash);", parameters);
					}
					else
					{
						Database.ExecuteScalar(transaction, "update FileCache set file = @file, hash = @hash, dateUtc = @now where url = @url;", parameters);
					}

					transaction.Commit();
				}
			}
		}

		public void Enqueue(AmaMessage message)
		{
			if (message == null)
			{
				throw new ArgumentNullException(nameof(message));
			}

			// Looked up before taking the lock. FindSuccessEvent takes the same lock itself.
			var successEvent = FindSuccessEvent(message);
			lock (Database.SyncRoot)
			{
				using (var transaction = Database.BeginTransaction())
				{
					IList<SQLiteParameter> parameters = new List<SQLiteParameter>
					{
						new SQLiteParameter("@registrationId", message.RegistrationId),
						new SQLiteParameter("@remoteApplication", message.RemoteApplication.GetName()), new SQLiteParameter("@message", message.Message),
						new SQLiteParameter("@eventName", message.EventName), new SQLiteParameter("@uri", message.Uri.ToString()),
						new SQLiteParameter("@httpMethod", message.HttpMethod.Method), new SQLiteParameter("@mediaType", message.MediaType.ToString()),
						new SQLiteParameter("@duplicateCheckKey", message.DuplicateCheckKey), new SQLiteParameter("@deviceId", message.DeviceId),
						new SQLiteParameter("@eventTypeId", message.EventType == null ? (object)DBNull.Value : (object)message.EventType.Value),
						new SQLiteParameter("@now", QueueUtility.GetCurrentUtcTime().ToString(TimestampFormat, CultureInfo.InvariantCulture)), new SQLiteParameter("@version", message.Version),
						new SQLiteParameter("@skipCount", message.SkipCount)
					};
					// A message with no duplicate key is always inserted as a new row.
					var shouldInsert = true;
					// We check for a conflicting duplicate key
					if (!string.IsNullOrEmpty(message.DuplicateCheckKey))
					{
						// Finds an existing queued message with the same key. If one is found, it
						// is overwritten in place rather than queued twice.
						var dataRow = Database.ExecuteDataRow(null, "select Id, version from AmaMessage where duplicateCheckKey = @duplicateCheckKey;", new SQLiteParameter("@duplicateCheckKey", message.DuplicateCheckKey));
						if (dataRow != null && dataRow["id"] != null && !dataRow["id"].Equals(DBNull.Value))
						{
							var oldMessageId = Convert.ToInt32(dataRow["id"]);
							parameters.Add(new SQLiteParameter("@id", oldMessageId));
							shouldInsert = false;
						}
					}

					// The retry-after time is derived by QueueUtility from the last recorded
					// success for this event type and key (null if none) and the message version.
					// Peek will not select the message before that time.
					var retryAfterDtUtc = QueueUtility.GetRetryAfterDateFromLastUniqueEvent(successEvent, message.Version);
					parameters.Add(new SQLiteParameter("@retryAfterDateUtc", retryAfterDtUtc.ToString(TimestampFormat, CultureInfo.InvariantCulture)));
					if (shouldInsert)
					{
						// New rows start with retryCount 0 and take skipCount from the message.
						Database.ExecuteScalar(transaction, "insert into AmaMessage(registrationId, remoteApplication, message, eventName, uri, httpMethod, mediaType, duplicateCheckKey, deviceId, eventTypeId, retryCount, version, skipCount, retryAfterDtUtc) \r\n                            values(@registrationId, @remoteApplication, @message, @eventName, @uri, @httpMethod, @mediaType, @duplicateCheckKey, @deviceId, @eventTypeId, 0, @version, @skipCount, @retryAfterDateUtc);", parameters.ToArray());
					}
					else
					{
						var cmd = new StringBuilder();
						// Replacing a pending duplicate resets retryCount to 0 and adds one to the
						// stored skipCount, ignoring the message's own value. For example, a row
						// at skipCount 2 becomes 3. dateUtc is refreshed, which changes its place
						// within a category in Peek.
						cmd.Append("update AmaMessage set\r\n                                        registrationId = @registrationId,\r\n                                        remoteApplication = @remoteApplication,\r\n                                        message = @message,\r\n                                        eventName = @eventName,\r\n                                        uri = @uri,\r\n                                        httpMethod = @httpMethod,\r\n                                        mediaType = @mediaType,\r\n                                        retryCount = 0,\r\n                                        deviceId = @deviceId,\r\n                                        eventTypeId = @eventTypeId,\r\n                                        dateUtc = @now,\r\n                                        version = @version,\r\n                                        skipCount = skipCount + 1,\r\n                                        retryAfterDtUtc = @retryAfterDateUtc\r\n                                    where Id = @id; ");
						Database.ExecuteScalar(transaction, cmd.ToString(), parameters.ToArray());
					}
					transaction.Commit();
				}
			}
		}

		public AmaMessage Peek()
		{
			lock (Database.SyncRoot)
			{
				// Current UTC time is passed in the same text format, so the retryAfterDtUtc
				// comparison in SQL is a string comparison.
				var sqlite_now_param = new[] { new SQLiteParameter("@now", QueueUtility.GetCurrentUtcTime().ToString(TimestampFormat, CultureInfo.InvariantCulture)) };
				// nextEligible is the message with the earliest retryAfterDtUtc that is not after
				// now. If it has no category, it is returned. Otherwise the oldest message by
				// dateUtc in that category is returned, even if that message's own retry time has
				// not arrived. For example, if B (category X, due) is picked and A (category X,
				// older, not due) exists, A is returned.
				var row = Database.ExecuteDataRow(
					null,
					"WITH\r\n                          categorized AS (\r\n                              SELECT *\r\n                              FROM AmaMessage m\r\n                              LEFT JOIN EventType e\r\n                                  ON m.eventTypeId == e.id\r\n                          ),\r\n                          nextEligible AS (\r\n                              SELECT *\r\n                              FROM categorized\r\n                              WHERE retryAfterDtUtc <= @now\r\n                              ORDER BY retryAfterDtUtc\r\n                              LIMIT 1\r\n                          )\r\n                      -- If the next eligible message has no category, then it should be immediately sent\r\n                      SELECT *\r\n                      FROM nextEligible\r\n                      WHERE categoryName IS NULL\r\n                      UNION\r\n                      -- If the next eligible message has a category, then send the first message in that group\r\n                      SELECT *\r\n                      FROM categorized\r\n                      WHERE\r\n                          categoryName IS NOT NULL\r\n                          AND categoryName == (SELECT categoryName FROM nextEligible)\r\n                      ORDER BY dateUtc\r\n                      LIMIT 1;",
					sqlite_now_param);
				// No row means nothing is due yet.
				if (row == null)
				{
					return null;
				}

				// Unparseable timestamps fall back: DateUtc becomes MinValue and RetryAfterDtUtc
				// becomes the current UTC time. Enum.Parse throws if the stored names don't match
				// the enums.
				var amaMessage = new AmaMessage
				{
					DateUtc = TryParseDateTime(row["dateUtc"], DateTime.MinValue),
					DeviceId = ToStringOrNull(row["deviceId"]),
					DuplicateCheckKey = ToStringOrNull(row["duplicateCheckKey"]),
					EventName = row["eventName"].ToString(),
					EventType = ToNullableInt32(row["eventTypeId"]),
					HttpMethod = new HttpMethod(ToStringOrNull(row["httpMethod"])),
					Id = Convert.ToInt64(row["Id"]),
					MediaType = (MediaType)Enum.Parse(typeof(MediaType), row["mediaType"].ToString()),
					Message = row["message"].ToString(),
					RegistrationId = row["registrationId"].ToString(),
					RemoteApplication = (RemoteApplication)Enum.Parse(typeof(RemoteApplication), row["remoteApplication"].ToString()),
					RetryAfterDtUtc = TryParseDateTime(row["retryAfterDtUtc"], DateTime.UtcNow),
					RetryCount = ToNullableInt32(row["retryCount"]).GetValueOrDefault(),
					SkipCount = Convert.ToInt32(row["skipCount"]),
					Uri = new Uri(row["uri"].ToString()),
					Version = ToStringOrNull(row["version"])
				};

				return amaMessage;
			}
		}

		public void Remove(AmaMessage message)
		{
			// Deletes by Id only. Nothing is copied to the dead table.
			SQLiteParameter[] parameters = { new SQLiteParameter("@id", message.Id) };
			lock (Database.SyncRoot)
			{
				Database.ExecuteNonQuery(null, "delete from AmaMessage where Id = @id", parameters);
			}
		}

		public void IncrementRetryCount(AmaMessage message)
		{
			lock (Database.SyncRoot)
			{
				// Pushes the message back by the configured number of minutes from now. With 5
				// minutes, Peek skips it until then, unless its category pulls it in first.
				var retryAfter = QueueUtility.GetCurrentUtcTime() + TimeSpan.FromMinutes(AssetManagementSettings.GetSettings().QueueRetryMinutes);
				var parameters = new[] { new SQLiteParameter("@id", message.Id), new SQLiteParameter("@retryAfter", retryAfter.ToString(TimestampFormat, CultureInfo.InvariantCulture)) };
				var cmd = new StringBuilder("update AmaMessage set retryCount = retryCount + 1, retryAfterDtUtc = @retryAfter where Id = @id;");
				Database.ExecuteScalar(null, cmd.ToString(), parameters);
			}
		}

		public void MoveDeadMessage(AmaMessage message, string errorMessage)
		{
			SQLiteParameter[] parameters = { new SQLiteParameter("@id", message.Id), new SQLiteParameter("@errorMessage", errorMessage) };
			lock (Database.SyncRoot)
			{
				using (var transaction = Database.BeginTransaction())
				{
					// The copy and the delete share a transaction, so the message is never in both
					// tables or in neither. Only some columns are carried over, along with the
					// error text.
					Database.ExecuteNonQuery(transaction, "insert into DeadAmaMessage(registrationId, remoteApplication, message, eventName, uri, httpMethod, mediaType, duplicateCheckKey, errorMessage) \r\n                      select registrationId, remoteApplication, message, eventName, uri, httpMethod, mediaType, duplicateCheckKey, @errorMessage from AmaMessage where AmaMessage.Id = @id;\r\n                      delete from AmaMessage where Id = @id;", parameters);
					transaction.Commit();
				}
			}
		}

		public void PurgeOldMessages()
		{
			var currentUtcTime = DateTime.UtcNow;
			// Maintenance is skipped if it ran within the last 24 hours in this process. Note that
			// it runs before the lock is taken.
			if (currentUtcTime.Subtract(_lastMaintenancePerformedAt) > MaintenanceInterval)
			{
				_amaDb.PerformMaintenance();
				_lastMaintenancePerformedAt = DateTime.UtcNow;
			}

			// Both purges disabled: there is nothing to delete, so no transaction is opened.
			if (_messagePurgeDays <= 0 && _deadMessagePurgeDays <= 0)
			{
				return;
			}

			lock (Database.SyncRoot)
			{
				// One "now" is used for both cutoffs, so they are consistent within this call.
				var now = DateTime.UtcNow;

				using (var transaction = Database.BeginTransaction())
				{
					if (_messagePurgeDays > 0)
					{
						// With 7 purge days, rows whose dateUtc is more than 7 days before now are
						// deleted, compared as second-precision strings.
						var messagePruneDate = now.AddDays(-_messagePurgeDays);
						Database.ExecuteNonQuery(transaction, "delete from AmaMessage where dateUtc < @messagePruneDate;", new SQLiteParameter("@messagePruneDate", messagePruneDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
					}

					if (_deadMessagePurgeDays > 0)
					{
						var deadMessagePruneDate = now.AddDays(-_deadMessagePurgeDays);
						Database.ExecuteNonQuery(transaction, "delete from DeadAmaMessage where dateUtc < @deadMessagePruneDate;", new SQLiteParameter("@deadMessagePruneDate", deadMessagePruneDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
					}

					transaction.Commit();
				}
			}
		}

		public void PurgeOldFiles()
		{
			// Zero or negative days disables file cache purging.
			if (_fileCachePurgeDays <= 0)
			{
				return;
			}

			lock (Database.SyncRoot)
			{
				var now = DateTime.UtcNow;
				// Only rows older than now minus the configured days are removed. CacheFile
				// refreshes dateUtc when a url is overwritten.
				var fileCachePruneDate = now.AddDays(-_fileCachePurgeDays);

				using (var transaction = Database.BeginTransaction())
				{
					Database.ExecuteNonQuery(transaction, "delete from FileCache where dateUtc < @fileCachePruneDate;", new SQLiteParameter("@fileCachePruneDate", fileCachePruneDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
					transaction.Commit();
				}
			}
		}

		public void MoveAllMessagesForDeviceToDead(string deviceId, int eventType)
		{
			SQLiteParameter[] parameters =
				{new SQLiteParameter("@deviceId", deviceId), new SQLiteParameter("@eventTypeId", eventType)};
			lock (Database.SyncRoot)
			{
				lock (Database.SyncRoot)
				{
					using (var transaction = Database.BeginTransaction())
					{
						// Every pending message for this device and event type is moved to the
						// dead table with a fixed error text. The copy and delete happen in one
						// transaction.
						Database.ExecuteNonQuery(transaction, "insert into DeadAmaMessage(registrationId, remoteApplication, message, eventName, uri, httpMethod, mediaType, duplicateCheckKey, errorMessage) \r\n                           select registrationId, remoteApplication, message, eventName, uri, httpMethod, mediaType, duplicateCheckKey, 'Device updated, out of date messages being dropped.' from AmaMessage \r\n                            where AmaMessage.deviceId = @deviceId and eventTypeId = @eventTypeId;\r\n                        delete from AmaMessage where deviceId = @deviceId and eventTypeId = @eventTypeId;", parameters);
						transaction.Commit();
					}
				}
			}
		}

		public void AddSuccessEvent(AmaMessage message)
		{
			if (message == null)
			{
				throw new ArgumentNullException(nameof(message));
			}

			// Messages without an event type record no success, so they never affect later retry
			// scheduling.
			if (message.EventType == null)
			{
				return;
			}

			lock (Database.SyncRoot)
			{
				var parameters = new[]
				{
						new SQLiteParameter("@previousMessage", message.Message), new SQLiteParameter("@eventTypeId", message.EventType),
						new SQLiteParameter("@duplicateCheckKey", message.DuplicateCheckKey), new SQLiteParameter("@version", message.Version),
						new SQLiteParameter("@now", QueueUtility.GetCurrentUtcTime().ToString(TimestampFormat, CultureInfo.InvariantCulture))
					};
				// This is an upsert operation
				using (var transaction = Database.BeginTransaction())
				{
					// The same where clause is used for the lookup and the update, so both address
					// the same row.
					var whereClause = GenerateEventSqlWhere(message.DuplicateCheckKey);
					var selectQuery = new StringBuilder("select Id from AmaEvent ");
					selectQuery.Append(whereClause);
					// A null scalar means no row exists, so the next step chooses between insert
					// and update. The result is one AmaEvent row per event type and duplicate key.
					var eventRowId = Database.ExecuteScalar(transaction, selectQuery.ToString(), parameters);
					if (eventRowId == null || eventRowId.Equals(DBNull.Value))
					{
						Database.ExecuteScalar(transaction, "insert into AmaEvent(previousMessage, replayDtUtc, eventTypeId, duplicateCheckKey, version) \r\n                            values(@previousMessage, @now, @eventTypeId, @duplicateCheckKey, @version);", parameters);
					}
					else
					{
						// The update rewrites every column and moves replayDtUtc to now, so later
						// lookups see the most recent success.
						var updateQuery = new StringBuilder("update AmaEvent set previousMessage=@previousMessage, replayDtUtc = @now, eventTypeId=@eventTypeId, duplicateCheckKey=@duplicateCheckKey, version=@version ");
						updateQuery.Append(whereClause);
						Database.ExecuteScalar(transaction, updateQuery.ToString(), parameters);
					}

					transaction.Commit();
				}
			}
		}

		public AmaEvent FindSuccessEvent(int? eventTypeId, string duplicateCheckKey)
		{
			// A null key must be matched with "is null" because "= null" never matches in SQL. The
			// generated clause switches on this.
			var sqlWhere = GenerateEventSqlWhere(duplicateCheckKey);
			var parameters = new[] { new SQLiteParameter("@duplicateCheckKey", duplicateCheckKey), new SQLiteParameter("@eventTypeId", eventTypeId) };
			DataRow row;
			lock (Database.SyncRoot)
			{
				var query = new StringBuilder("select * from AmaEvent ");
				query.Append(sqlWhere);
				query.Append(" limit 1;");
				row = Database.ExecuteDataRow(null, query.ToString(), parameters);
				// Returns null when no success has been recorded for this type and key.
				if (row == null)
				{
					return null;
				}
			}

			// Built after the lock is released, from the row already read. ReplayDtUtc falls back
			// to MinValue if it cannot be parsed.
			var amaEvent = new AmaEvent
			{
				Id = Convert.ToInt64(row["Id"]),
				PreviousMessage = row["previousMessage"].ToString(),
				ReplayDtUtc = TryParseDateTime(row["replayDtUtc"], DateTime.MinValue),
				EventType = Convert.ToInt32(row["eventTypeId"]),
				DuplicateCheckKey = row["duplicateCheckKey"].ToString(),
				Version = row["version"].ToString()
			};

			return amaEvent;
		}

		public AmaEvent FindSuccessEvent(AmaMessage message)
		{
			if (message == null)
			{
				throw new ArgumentNullException(nameof(message));
			}

			// A message without an event type searches with a null @eventTypeId.
			return FindSuccessEvent(message.EventType, message.DuplicateCheckKey);
		}

		private static string GenerateEventSqlWhere(string duplicateCheckKey)
		{
			var sqlWhere = new StringBuilder(" where eventTypeId=@eventTypeId and ");
			sqlWhere.Append(duplicateCheckKey == null ? "duplicateCheckKey is null " : "duplicateCheckKey=@duplicateCheckKey ");
			return sqlWhere.ToString();
		}

		/// <summary>
		/// Only TimestampFormat text is accepted. Text without milliseconds, or DBNull whose text
		/// does not match the format, throws FormatException and returns the fallback.
		/// </summary>
		private static DateTime TryParseDateTime(object columnValue, DateTime ifCantParse)
		{
			if (columnValue == null)
			{
				return ifCantParse;
			}

			try
			{
				return DateTime.ParseExact(columnValue.ToString(), TimestampFormat, CultureInfo.InvariantCulture);
			}
			catch (FormatException)
			{
				return ifCantParse;
			}
		}

		/// <summary>
		/// Explicit interface members forward to the public methods, so each interface shares one
		/// implementation. IFileCache.Truncate therefore clears the message tables too.
		/// </summary>
		void IEcosystemEventMessageQueue.Truncate()
		{
			Truncate();
		}

		void IEcosystemEventMessageQueue.DeleteBeforeDate(DateTime pruneDate)
		{
			DeleteBeforeDate(pruneDate);
		}

		void IFileCache.Truncate()
		{
			Truncate();
		}

		/// <summary>
		/// Maps SQL NULL (DBNull) and null to null; any other value is converted to an int.
		/// </summary>
		internal static int? ToNullableInt32(object value)
		{
			if (value == null || Convert.IsDBNull(value))
			{
				return null;
			}

			return Convert.ToInt32(value);
		}

		/// <summary>
		/// Maps SQL NULL (DBNull) and null to null instead of the empty text DBNull would give.
		/// </summary>
		internal static string ToStringOrNull(object value)
		{
			if (value == null || Convert.IsDBNull(value))
			{
				return null;
			}

			return value.ToString();
		}
	}
}
