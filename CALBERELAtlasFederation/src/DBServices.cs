/*
 * Stores and reads federation contact requests in a SQL Server database, plus a few generic
 * helpers that check, drop, empty or extend a table by name. Each contact request method builds a
 * parameterized SqlCommand in a private builder, then runs it on a connection taken from
 * ATDataServices under the "Main" identifier, inside a StartDataAccess scope that is disposed
 * before the connection. Upserts and reads open their own connection and return null when anything
 * throws. State changes and the new-request count go through two shared runners that retry
 * deadlocked commands, log other failures and return a sentinel instead of throwing. Rows always
 * come back filtered by receiver, so one user's calls cannot touch another receiver's requests.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Threading;

using CALBEREL.Atlas;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Data.MSSQL;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.Federation
{
    static class DBServices
    {
        #region Table Management

        /// <summary>
        /// Seconds allowed for every command issued here; 300 gives five minutes before the client
        /// gives up on a statement.
        /// </summary>
        private const int CommandTimeout = 300;
        /// <summary>
        /// Number of attempts a deadlocked command gets in the retry runners: the counter is
        /// decremented before each retry check, so at most 99 retries follow the first try.
        /// </summary>
        private const int FailedQueryRetryCount = 100;
        /// <summary>
        /// Upper bound, exclusive, of the random pause in milliseconds between deadlock retries, so
        /// a pause lies in 0..999 ms.
        /// </summary>
        private const int MaxRetryIntervalInMSec = 1000;
        /// <summary>
        /// Key passed to ATDataServices.GetDBConnection to pick the database connection used by
        /// every contact request method.
        /// </summary>
        private const string DbIdentifier = "Main";

        /// <summary>
        /// Brackets each dot-separated part of a name so it can be pasted into DDL, where a table
        /// name cannot be a parameter. Existing brackets are trimmed first and any inner ']' is
        /// doubled, so "dbo.[My]Table" becomes "[dbo].[My]]Table]". A null or empty name yields
        /// "[]".
        /// </summary>
        private static string QuoteIdentifier(string a_name)
        {
            string[] parts = (a_name ?? string.Empty).Split('.');
            for (int i = 0; i < parts.Length; i++)
                parts[i] = "[" + parts[i].Trim('[', ']').Replace("]", "]]") + "]";
            return string.Join(".", parts);
        }

        /// <summary>
        /// Asks SQL Server whether a user table ('U') with this name exists, passing the name as a
        /// parameter; the batch selects the string 'true' or 'false', which Convert.ToBoolean turns
        /// into the result. The caller owns the connection and must have it open.
        /// </summary>
        internal static bool TableExists(SqlConnection a_connection, string a_tableName)
        {
            using (SqlCommand command = new SqlCommand() { Connection = a_connection })
            {
                command.CommandTimeout = CommandTimeout;
                // OBJECT_ID returns NULL both for a missing object and for an object of another
                // type, so a view with this name reports false.
                command.CommandText = "IF OBJECT_ID(@TableName, 'U') IS NOT NULL SELECT 'true' ELSE SELECT 'false'";
                command.Parameters.AddWithValue("@TableName", a_tableName ?? string.Empty);
                bool exists = Convert.ToBoolean(command.ExecuteScalar());

                Log.Common.TRACE(() => $"Table '{a_tableName}' exists: '{exists}'");

                return exists;
            }
        }

        /// <summary>
        /// Drops the table only if it exists, so a missing table is not an error. The existence
        /// test uses the parameter while the DROP needs the quoted literal name, so both must refer
        /// to the same table.
        /// </summary>
        internal static void DeleteTable(SqlConnection a_connection, string a_tableName)
        {
            using (SqlCommand command = new SqlCommand() { Connection = a_connection })
            {
                command.CommandTimeout = CommandTimeout;
                command.CommandText = "IF OBJECT_ID(@TableName, 'U') IS NOT NULL DROP TABLE " + QuoteIdentifier(a_tableName);
                command.Parameters.AddWithValue("@TableName", a_tableName ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Empties the table with TRUNCATE when it exists and does nothing otherwise. The caller
        /// supplies and opens the connection; the count returned by ExecuteNonQuery is only traced,
        /// not returned.
        /// </summary>
        public static void ClearTable(SqlConnection a_connection, string a_tableName)
        {
            Log.Common.TRACE(() => "Truncating table '" + a_tableName + "'");

            using (SqlCommand command = new SqlCommand() { Connection = a_connection })
            {
                command.CommandTimeout = CommandTimeout;
                command.CommandText = "IF OBJECT_ID(@TableName, 'U') IS NOT NULL TRUNCATE TABLE " + QuoteIdentifier(a_tableName);
                command.Parameters.AddWithValue("@TableName", a_tableName ?? string.Empty);
                int removedCount = command.ExecuteNonQuery();
                Log.Common.TRACE(() => $"'{removedCount}' records were removed from '{a_tableName}'");
            }
        }

        // Note: this method should be called when the tables are already created.
        // It ensures that the created tables are updated in case we add new fields to already existing tables.
        internal static void CheckTableStructure(SqlConnection a_connection, string a_tableName, List<ATMSSQLColumnInfo> a_columns)
        {
            // The always-false WHERE fetches the column schema without reading any rows, so the
            // cost does not grow with the table size.
            using (SqlDataAdapter adapter = new SqlDataAdapter("Select * from " + QuoteIdentifier(a_tableName) + " WHERE 1=0", a_connection))
            {
                DataSet set = new DataSet();
                adapter.Fill(set);
                foreach (ATMSSQLColumnInfo column in a_columns)
                {
                    // Only columns missing from the table are added; columns already present are
                    // never altered, even when their type differs from the list, and extra table
                    // columns are left alone.
                    if (!set.Tables[0].Columns.Contains(column.m_name))
                    {
                        // The column type text is appended as given, so it must be a complete SQL
                        // type clause such as "nvarchar(256) NULL"; only the table and column
                        // names are quoted.
                        using (SqlCommand command = new SqlCommand("Alter Table " + QuoteIdentifier(a_tableName) + " ADD " + QuoteIdentifier(column.m_name) + " " + column.m_type, a_connection))
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Runs a command that has no connection yet, opening a fresh one for each attempt, and
        /// returns the affected row count. SQL error 1205 marks this session as a deadlock victim,
        /// so the same command is tried again after a pause; any other failure, or the 100th
        /// deadlock in a row, is logged and yields -1 rather than an exception. Callers must treat
        /// -1 as failure.
        /// </summary>
        private static int ExecuteNonQueryCommand(SqlCommand a_command)
        {
            int retryCount = FailedQueryRetryCount;
            while (true)
            {
                try
                {
                    ATDataConnection dbConnection = ATDataServices.GetDBConnection(DbIdentifier);
                    using (SqlConnection connection = dbConnection.SqlConnection)
                    {
                        using (dbConnection.StartDataAccess(true))
                        {
                            // The command is rebound to the new connection on every attempt
                            // because the previous one was disposed by its using block.
                            a_command.Connection = connection;
                            a_command.CommandTimeout = CommandTimeout;
                            // Returning from inside both using blocks disposes the data-access
                            // scope and then the connection before control leaves the method.
                            return a_command.ExecuteNonQuery();
                        }
                    }
                }
                catch (SqlException ex)
                {
                    if (ex.Number == 1205)
                    {
                        // Countdown trace: the first deadlock leaves 99 and retries; once the
                        // 100th deadlock drops it to 0 the loop logs and stops.
                        retryCount--;
                        if (retryCount != 0)
                        {
                            // Deadlock: retry after a short random delay
                            Thread.Sleep(new Random(retryCount).Next(MaxRetryIntervalInMSec));
                            continue;
                        }
                    }
                    Log.Common.ERROR(() => $"Failed Command: {a_command.CommandText}. Exception: {ex}");
                    break;
                }
                catch (Exception ex)
                {
                    Log.Common.ERROR(() => $"Failed Command: {a_command.CommandText}. Exception: {ex}");
                    break;
                }
            }
            return -1;
        }

        /// <summary>
        /// Same retry pattern as ExecuteNonQueryCommand but for single-value queries; it returns
        /// the first column of the first row, and null when the command fails or after the last
        /// deadlock retry.
        /// </summary>
        private static object ExecuteScalarCommand(SqlCommand a_command)
        {
            int retryCount = FailedQueryRetryCount;
            while (true)
            {
                try
                {
                    ATDataConnection dbConnection = ATDataServices.GetDBConnection(DbIdentifier);
                    using (SqlConnection connection = dbConnection.SqlConnection)
                    {
                        using (dbConnection.StartDataAccess(true))
                        {
                            a_command.Connection = connection;
                            a_command.CommandTimeout = CommandTimeout;
                            return a_command.ExecuteScalar();
                        }
                    }
                }
                catch (SqlException ex)
                {
                    if (ex.Number == 1205)
                    {
                        retryCount--;
                        if (retryCount != 0)
                        {
                            // Deadlock: retry after a short random delay
                            Thread.Sleep(new Random(retryCount).Next(MaxRetryIntervalInMSec));
                            continue;
                        }
                    }
                    Log.Common.ERROR(() => $"Failed Command: {a_command.CommandText}. Exception: {ex}");
                    break;
                }
                catch (Exception ex)
                {
                    Log.Common.ERROR(() => $"Failed Command: {a_command.CommandText}. Exception: {ex}");
                    break;
                }
            }
            return null;
        }

        #endregion

        #region ContactRequest State

        /// <summary>
        /// MERGE keyed on the sender and receiver pair: an existing pair only gets LastAttempt
        /// refreshed to the current UTC time, while a new pair is inserted with state NewIncoming
        /// and both attempt times set to now. OUTPUT INSERTED.* returns the full row in both
        /// branches, since for an update INSERTED holds the new values. Names are fixed when the
        /// class is initialized.
        /// </summary>
        private static readonly string ContactRequestUpsertCommandText = $@"
MERGE INTO {FederationContactRequest.TableName} AS TARGET
USING (VALUES (@{FederationContactRequest.FieldName_SenderId},@{FederationContactRequest.FieldName_SenderName},@{FederationContactRequest.FieldName_ReceiverId}))
AS SOURCE ({FederationContactRequest.FieldName_SenderId},{FederationContactRequest.FieldName_SenderName},{FederationContactRequest.FieldName_ReceiverId})
ON TARGET.{FederationContactRequest.FieldName_SenderId}=SOURCE.{FederationContactRequest.FieldName_SenderId}
    AND TARGET.{FederationContactRequest.FieldName_ReceiverId}=SOURCE.{FederationContactRequest.FieldName_ReceiverId}
WHEN MATCHED THEN
    UPDATE SET TARGET.{FederationContactRequest.FieldName_LastAttempt}=GETUTCDATE()
WHEN NOT MATCHED THEN
    INSERT ({FederationContactRequest.FieldName_SenderId},
        {FederationContactRequest.FieldName_SenderName},
        {FederationContactRequest.FieldName_ReceiverId},
        {FederationContactRequest.FieldName_State},
        {FederationContactRequest.FieldName_FirstAttempt},
        {FederationContactRequest.FieldName_LastAttempt})
    VALUES (SOURCE.{FederationContactRequest.FieldName_SenderId},
        SOURCE.{FederationContactRequest.FieldName_SenderName},
        SOURCE.{FederationContactRequest.FieldName_ReceiverId},
        {(int)FederationContactRequestState.NewIncoming},
        GETUTCDATE(),
        GETUTCDATE())
OUTPUT INSERTED.*;";

        /// <summary>
        /// Records a contact attempt from sender to receiver through the upsert and turns the
        /// returned row into a FederationContactRequest. Id, DN, state and timestamps come from the
        /// row, but sender and receiver are the arguments, so on a repeat attempt the returned name
        /// is the new argument even though the stored name stays unchanged. Returns null when no
        /// row comes back or anything throws, after logging the exception.
        /// </summary>
        internal static FederationContactRequest UpdateContactRequestState(
            ATUri a_senderId,
            string a_senderName,
            ATUri a_receiverId)
        {
            FederationContactRequest result = null;
            try
            {
                ATDataConnection dbConnection = ATDataServices.GetDBConnection(DbIdentifier);
                using (SqlConnection connection = dbConnection.SqlConnection)
                {
                    using (dbConnection.StartDataAccess(true))
                    {
                        // The builder leaves the command without a connection, which is why the
                        // timeout and the connection are assigned here.
                        SqlCommand command = GetContactRequestUpsertCommand(
                            a_senderId,
                            a_senderName,
                            a_receiverId);
                        command.CommandTimeout = CommandTimeout;
                        command.Connection = connection;
                        // Executing as Reader, because update updates the
                        // timestamp updated and upsert returns the updated row
                        // data.
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                long id = (long)reader[FederationContactRequest.FieldName_Id];
                                string senderDN = reader[FederationContactRequest.FieldName_SenderDN]?.ToString();
                                // The state column holds the enum's integer value; Enum.Parse
                                // accepts that numeric text, so "1" maps to the member whose value
                                // is 1.
                                FederationContactRequestState state = (FederationContactRequestState)Enum.Parse(
                                    typeof(FederationContactRequestState),
                                    reader[FederationContactRequest.FieldName_State].ToString());
                                DateTime firstAttempt = (DateTime)reader[FederationContactRequest.FieldName_FirstAttempt];
                                // GETUTCDATE wrote these values, but SQL datetime comes back with
                                // an unspecified kind, so the kind is set to UTC without shifting
                                // the time.
                                firstAttempt = DateTime.SpecifyKind(firstAttempt, DateTimeKind.Utc);
                                DateTime lastAttempt = (DateTime)reader[FederationContactRequest.FieldName_LastAttempt];
                                lastAttempt = DateTime.SpecifyKind(lastAttempt, DateTimeKind.Utc);
                                result = new FederationContactRequest(
                                    id,
                                    a_senderId,
                                    a_senderName,
                                    senderDN,
                                    a_receiverId,
                                    state,
                                    firstAttempt,
                                    lastAttempt);
                                // MERGE on one source row yields at most one output row, so the
                                // first one is the result.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Common.ERROR(ex);
            }
            return result;
        }

        /// <summary>
        /// Builds the upsert command with the three source values as parameters. The hard-coded
        /// parameter names must equal "@" plus the field name constants that
        /// ContactRequestUpsertCommandText interpolates, or SQL Server will report undeclared
        /// variables.
        /// </summary>
        private static SqlCommand GetContactRequestUpsertCommand(
            ATUri a_senderId,
            string a_senderName,
            ATUri a_receiverId)
        {
            SqlCommand command = new SqlCommand(ContactRequestUpsertCommandText);
            // The sender URI is stored lower-cased, so senders that differ only in letter case map
            // to one row per receiver.
            command.Parameters.AddWithValue($"@SenderId", a_senderId.Uri.ToLower());
            command.Parameters.AddWithValue($"@SenderName", a_senderName ?? String.Empty);
            command.Parameters.AddWithValue($"@ReceiverId", a_receiverId.Value);
            return command;
        }

        #endregion


        #region ContactRequest

        /// <summary>
        /// Yields each defined enum member whose bits are all set in the input, in the order
        /// Enum.GetValues returns them. A member with value 0 would be yielded for every input,
        /// because HasFlag with zero is always true, and combined members are yielded alongside
        /// their parts.
        /// </summary>
        private static IEnumerable<FederationContactRequestState> GetFlags(this FederationContactRequestState a_input)
        {
            foreach (FederationContactRequestState value in Enum.GetValues(a_input.GetType()))
            {
                if (a_input.HasFlag(value)) yield return value;
            }
        }

        private static SqlCommand GetContactRequestsCommand(
            ATUri a_user,
            int a_maxCount,
            long a_maxId,
            FederationContactRequestState a_state)
        {
            StringBuilder querySb = new StringBuilder("(");
            int counter = 0;
            foreach (var state in GetFlags(a_state))
            {
                if (counter != 0)
                    querySb.Append(" OR ");
                querySb.Append(
                    String.Format(
                        "{0}=@{1}{2}",
                        FederationContactRequest.FieldName_State,
                        FederationContactRequest.FieldName_State,
                        counter));
                counter++;
            }
            querySb.Append(")");
            SqlCommand command = new SqlCommand(
                String.Format(
                    "SELECT TOP (@MaxCount) * FROM {0} WHERE {1}=@{1} AND {2} AND {3}<@{3} ORDER BY {3} DESC",
                    FederationContactRequest.TableName,
                    FederationContactRequest.FieldName_ReceiverId,
                    querySb,
                    FederationContactRequest.FieldName_Id));
            // One row more than requested is fetched so GetContactRequests can tell whether
            // another page exists without running a second query.
            command.Parameters.AddWithValue("@MaxCount", a_maxCount + 1);
            // As in the upsert builder, these literal names must match "@" plus the receiver and
            // id field constants used in the text above.
            command.Parameters.AddWithValue("@ReceiverId", a_user.Value);
            command.Parameters.AddWithValue("@Id", a_maxId);
            // The counter is reset so the parameter suffixes repeat the 0, 1, ... numbering
            // produced in the WHERE clause; both loops enumerate GetFlags in the same order.
            counter = 0;
            foreach (var state in GetFlags(a_state))
            {
                command.Parameters.AddWithValue(
                    String.Format(
                        "@{0}{1}",
                        FederationContactRequest.FieldName_State,
                        counter), (int)state);
                counter++;
            }
            return command;
        }

        /// <summary>
        /// Returns one page of a user's contact requests, newest id first, together with a flag
        /// that is true when no older rows remain. To fetch the next page a caller passes the
        /// smallest id of this page as a_maxId, since the query keeps ids strictly below it.
        /// Returns null, after logging, on any exception.
        /// </summary>
        internal static Tuple<List<FederationContactRequest>, bool> GetContactRequests(
            ATUri a_user,
            int a_maxCount,
            long a_maxId,
            FederationContactRequestState a_state)
        {
            try
            {
                List<FederationContactRequest> result = new List<FederationContactRequest>();
                bool reachedEnd = true;
                ATDataConnection dbConnection = ATDataServices.GetDBConnection(DbIdentifier);
                using (SqlConnection connection = dbConnection.SqlConnection)
                {
                    using (dbConnection.StartDataAccess(true))
                    {
                        SqlCommand command = GetContactRequestsCommand(a_user, a_maxCount, a_maxId, a_state);
                        command.CommandTimeout = CommandTimeout;
                        command.Connection = connection;
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            // Column ordinals are looked up once before the loop so each row is
                            // read by index rather than by name.
                            int idIndex = reader.GetOrdinal(FederationContactRequest.FieldName_Id);
                            int senderIdIndex = reader.GetOrdinal(FederationContactRequest.FieldName_SenderId);
                            int senderNameIndex = reader.GetOrdinal(FederationContactRequest.FieldName_SenderName);
                            int senderDNIndex = reader.GetOrdinal(FederationContactRequest.FieldName_SenderDN);
                            int stateIndex = reader.GetOrdinal(FederationContactRequest.FieldName_State);
                            int firstAttemptIndex = reader.GetOrdinal(FederationContactRequest.FieldName_FirstAttempt);
                            int lastAttemptIndex = reader.GetOrdinal(FederationContactRequest.FieldName_LastAttempt);
                            while (reader.Read())
                            {
                                // The query asked for a_maxCount + 1 rows; with a_maxCount 20,
                                // reaching a 21st row proves more data exists, so that row is
                                // dropped and reachedEnd is cleared.
                                if (result.Count >= a_maxCount)
                                {
                                    reachedEnd = false;
                                    break;
                                }

                                long id = (long)reader.GetValue(idIndex);
                                // Unlike the upsert path, the sender comes from the stored,
                                // lower-cased column, so the returned ATUri reflects that stored
                                // form.
                                string senderId = (string)reader.GetValue(senderIdIndex);
                                string senderName = reader.GetValue(senderNameIndex)?.ToString();
                                string senderDN = reader.GetValue(senderDNIndex)?.ToString();
                                FederationContactRequestState state = (FederationContactRequestState)Enum.Parse(
                                    typeof(FederationContactRequestState),
                                    reader.GetValue(stateIndex).ToString());
                                DateTime firstAttempt = (DateTime)reader.GetValue(firstAttemptIndex);
                                firstAttempt = DateTime.SpecifyKind(firstAttempt, DateTimeKind.Utc);
                                DateTime lastAttempt = (DateTime)reader.GetValue(lastAttemptIndex);
                                lastAttempt = DateTime.SpecifyKind(lastAttempt, DateTimeKind.Utc);
                                result.Add(
                                    new FederationContactRequest(
                                        id,
                                        ATUri.Parse(senderId),
                                        senderName,
                                        senderDN,
                                        a_user,
                                        state,
                                        firstAttempt,
                                        lastAttempt));
                            }
                        }
                    }
                }
                return Tuple.Create(result, reachedEnd);
            }
            catch (Exception ex)
            {
                Log.Common.ERROR(ex);
                return null;
            }
        }

        private static SqlCommand GetSetContactRequestsStateCommand(
            ATUri a_user,
            List<long> a_requestIds,
            FederationContactRequestState a_state)
        {
            StringBuilder querySb = new StringBuilder();
            for (int i = 0; i < a_requestIds.Count; i++)
            {
                if (i != 0)
                    querySb.Append(",");
                querySb.Append($"@{FederationContactRequest.FieldName_Id}{i}");
            }
            string commandText;
            if (a_state == FederationContactRequestState.Deleted)
            {
                commandText = String.Format(
                    "DELETE FROM {0} WHERE {1}=@{1} AND {2} IN ({3})",
                    FederationContactRequest.TableName,
                    FederationContactRequest.FieldName_ReceiverId,
                    FederationContactRequest.FieldName_Id,
                    querySb);
            }
            else
            {
                commandText = String.Format(
                    "UPDATE {0} SET {1}=@{1} WHERE {2}=@{2} AND {3} IN ({4})",
                    FederationContactRequest.TableName,
                    FederationContactRequest.FieldName_State,
                    FederationContactRequest.FieldName_ReceiverId,
                    FederationContactRequest.FieldName_Id,
                    querySb);
            }
            SqlCommand command = new SqlCommand(commandText);
            // Filtering by receiver limits the change to requests addressed to this user; ids that
            // belong to someone else are left untouched.
            command.Parameters.AddWithValue($"@{FederationContactRequest.FieldName_ReceiverId}", a_user.Value);
            if (a_state != FederationContactRequestState.Deleted)
                command.Parameters.AddWithValue($"@{FederationContactRequest.FieldName_State}", (int)a_state);
            int counter = 0;
            foreach(long id in a_requestIds)
            {
                command.Parameters.AddWithValue($"@{FederationContactRequest.FieldName_Id}{counter}", id);
                counter++;
            }
            return command;
        }

        /// <summary>
        /// Applies a state to several requests of one user and returns the affected row count,
        /// which can be smaller than the list when ids are unknown or belong to another receiver.
        /// Empty or null lists return 0 without a database call, which also avoids an empty IN
        /// list. Failures surface as -1 from the runner or 0 from this catch. SQL Server caps a
        /// request at 2100 parameters, which bounds how many ids one call can carry.
        /// </summary>
        internal static int SetContactRequestsState(
            ATUri a_user,
            List<long> a_requestIds,
            FederationContactRequestState a_state)
        {
            if (a_requestIds == null || a_requestIds.Count == 0)
                return 0;

            try
            {
                return ExecuteNonQueryCommand(GetSetContactRequestsStateCommand(a_user, a_requestIds, a_state));
            }
            catch (Exception ex)
            {
                Log.Common.ERROR(ex);
                return 0;
            }
        }

        /// <summary>
        /// Builds the single-row update; null sender name or DN is stored as an empty string, so
        /// these columns are cleared rather than left as they were.
        /// </summary>
        private static SqlCommand GetUpdateContactRequestCommand(
            ATUri a_user,
            long a_requestId,
            FederationContactRequestState a_state,
            string a_senderName,
            string a_senderDN)
        {
            SqlCommand command = new SqlCommand(UpdateContactRequestCommandText);
            command.Parameters.AddWithValue($"@{FederationContactRequest.FieldName_State}", (int)a_state);
            command.Parameters.AddWithValue($"@{FederationContactRequest.FieldName_SenderName}", a_senderName ?? string.Empty);
            command.Parameters.AddWithValue($"@{FederationContactRequest.FieldName_SenderDN}", a_senderDN ?? string.Empty);
            command.Parameters.AddWithValue($"@{FederationContactRequest.FieldName_ReceiverId}", a_user.Value);
            command.Parameters.AddWithValue($"@{FederationContactRequest.FieldName_Id}", a_requestId);
            return command;
        }

        /// <summary>
        /// Overwrites state, sender name and sender DN of one request, matched on both receiver and
        /// id so a request can only be changed by its receiver. Static readonly fields are
        /// initialized before any static method of the class can run, so this one being declared
        /// after its builder is harmless.
        /// </summary>
        private static readonly string UpdateContactRequestCommandText = $@"
UPDATE {FederationContactRequest.TableName} SET
    {FederationContactRequest.FieldName_State}=@{FederationContactRequest.FieldName_State},
    {FederationContactRequest.FieldName_SenderName}=@{FederationContactRequest.FieldName_SenderName},
    {FederationContactRequest.FieldName_SenderDN}=@{FederationContactRequest.FieldName_SenderDN}
WHERE {FederationContactRequest.FieldName_ReceiverId}=@{FederationContactRequest.FieldName_ReceiverId}
    AND {FederationContactRequest.FieldName_Id}=@{FederationContactRequest.FieldName_Id}";

        /// <summary>
        /// Updates one request and returns the affected row count: 1 on success, 0 for a
        /// non-positive id, an unmatched id or a caught exception, and -1 when the retry runner
        /// gives up.
        /// </summary>
        internal static int UpdateContactRequest(
            ATUri a_user,
            long a_requestId,
            FederationContactRequestState a_state,
            string a_senderName,
            string a_senderDN)
        {
            if (a_requestId <= 0)
                return 0;

            try
            {
                return ExecuteNonQueryCommand(
                    GetUpdateContactRequestCommand(
                        a_user,
                        a_requestId,
                        a_state,
                        a_senderName,
                        a_senderDN));
            }
            catch (Exception ex)
            {
                Log.Common.ERROR(ex);
                return 0;
            }
        }

        #endregion

        #region Counter

        /// <summary>
        /// Counts one receiver's requests whose state column equals the single value bound to the
        /// state parameter; combined flag values are not expanded here.
        /// </summary>
        private static readonly string GetNewContactRequestsCountCommandText = $@"
SELECT COUNT(*)
FROM {FederationContactRequest.TableName}
WHERE {FederationContactRequest.FieldName_ReceiverId}=@{FederationContactRequest.FieldName_ReceiverId}
AND {FederationContactRequest.FieldName_State}=@{FederationContactRequest.FieldName_State}";

        /// <summary>
        /// Binds the state parameter to NewIncoming, so only requests still awaiting the receiver
        /// are counted.
        /// </summary>
        private static SqlCommand GetNewContactRequestsCountCommand(ATUri a_user)
        {
            SqlCommand command = new SqlCommand(GetNewContactRequestsCountCommandText);
            command.Parameters.AddWithValue($"@{FederationContactRequest.FieldName_ReceiverId}", a_user.Value);
            command.Parameters.AddWithValue($"@{FederationContactRequest.FieldName_State}", (int)FederationContactRequestState.NewIncoming);
            return command;
        }

        /// <summary>
        /// Returns the number of new incoming requests for the user. When the runner fails it
        /// returns null, and Convert.ToInt32 turns null into 0, so -1 appears only when an
        /// exception is thrown in this method itself.
        /// </summary>
        internal static int GetNewContactRequestsCount(ATUri a_user)
        {
            try
            {
                return Convert.ToInt32(ExecuteScalarCommand(GetNewContactRequestsCountCommand(a_user)));
            }
            catch (Exception ex)
            {
                Log.Common.ERROR(ex);
                return -1;
            }
        }

        #endregion


        /// <summary>
        /// Loads the listed requests of one user in the order the server returns them, with no
        /// paging or count cap. Ids that do not exist or belong to another receiver are simply
        /// missing from the result. The list must be non-null and non-empty for the IN clause to be
        /// valid; otherwise the exception is logged and null is returned, the same result as any
        /// other failure.
        /// </summary>
        internal static List<FederationContactRequest> GetContactRequestsByIds(ATUri a_user,
                                                                               List<long> a_requestIds)
        {
            try
            {
                List<FederationContactRequest> result = new List<FederationContactRequest>();
                ATDataConnection dbConnection = ATDataServices.GetDBConnection(DbIdentifier);
                using (SqlConnection connection = dbConnection.SqlConnection)
                {
                    using (dbConnection.StartDataAccess(true))
                    {
                        SqlCommand command = GetContactRequestsByIdsCommand(a_user, a_requestIds);
                        command.CommandTimeout = CommandTimeout;
                        command.Connection = connection;
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            int idIndex = reader.GetOrdinal(FederationContactRequest.FieldName_Id);
                            int senderIdIndex = reader.GetOrdinal(FederationContactRequest.FieldName_SenderId);
                            int senderNameIndex = reader.GetOrdinal(FederationContactRequest.FieldName_SenderName);
                            int senderDNIndex = reader.GetOrdinal(FederationContactRequest.FieldName_SenderDN);
                            int stateIndex = reader.GetOrdinal(FederationContactRequest.FieldName_State);
                            int firstAttemptIndex = reader.GetOrdinal(FederationContactRequest.FieldName_FirstAttempt);
                            int lastAttemptIndex = reader.GetOrdinal(FederationContactRequest.FieldName_LastAttempt);
                            // Every returned row is kept, since the id list already bounds the
                            // result size.
                            while (reader.Read())
                            {
                                long id = (long)reader.GetValue(idIndex);
                                string senderId = (string)reader.GetValue(senderIdIndex);
                                string senderName = reader.GetValue(senderNameIndex)?.ToString();
                                string senderDN = reader.GetValue(senderDNIndex)?.ToString();
                                FederationContactRequestState state = (FederationContactRequestState)Enum.Parse(
                                    typeof(FederationContactRequestState),
                                    reader.GetValue(stateIndex).ToString());
                                DateTime firstAttempt = (DateTime)reader.GetValue(firstAttemptIndex);
                                firstAttempt = DateTime.SpecifyKind(firstAttempt, DateTimeKind.Utc);
                                DateTime lastAttempt = (DateTime)reader.GetValue(lastAttemptIndex);
                                lastAttempt = DateTime.SpecifyKind(lastAttempt, DateTimeKind.Utc);
                                result.Add(
                                    new FederationContactRequest(
                                        id,
                                        ATUri.Parse(senderId),
                                        senderName,
                                        senderDN,
                                        a_user,
                                        state,
                                        firstAttempt,
                                        lastAttempt));
                            }
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Log.Common.ERROR(ex);
                return null;
            }
        }

        private static SqlCommand GetContactRequestsByIdsCommand(
            ATUri a_user,
            List<long> a_requestIds)
        {
            StringBuilder querySb = new StringBuilder();
            for (int i = 0; i < a_requestIds.Count; i++)
            {
                if (i != 0)
                    querySb.Append(",");
                querySb.Append($"@{FederationContactRequest.FieldName_Id}{i}");
            }

            SqlCommand command = new SqlCommand(String.Format(
                    "SELECT * FROM {0} WHERE {1}=@{1} AND {2} IN ({3})",
                    FederationContactRequest.TableName,
                    FederationContactRequest.FieldName_ReceiverId,
                    FederationContactRequest.FieldName_Id,
                    querySb));
            command.Parameters.AddWithValue($"@{FederationContactRequest.FieldName_ReceiverId}", a_user.Value);
            int counter = 0;
            foreach (long id in a_requestIds)
            {
                command.Parameters.AddWithValue($"@{FederationContactRequest.FieldName_Id}{counter}", id);
                counter++;
            }
            return command;
        }
    }
}
