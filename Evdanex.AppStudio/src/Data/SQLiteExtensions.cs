/*
 * Shortcuts over SQLiteConnection and DbDataReader. One-off commands are built, executed and
 * disposed within a single call. A builder pre-fills one nameless parameter for each '?' that
 * SQLiteCommand.CountPlaceholders finds. The reader getters return null for NULL columns.
 */
using System;
using System.Data.Common;

namespace Evdanex.AppStudio.Data
{
    public static class SQLiteExtensions
    {
        public static object ExecuteScalar(this SQLiteConnection connection, string commandText)
        {
            using (var cmd = connection.CreateCommand(commandText)) {
                return cmd.ExecuteScalar();
            }
        }

        public static int ExecuteNonQuery(this SQLiteConnection connection, string commandText, DbTransaction transaction = null)
        {
            using (var cmd = connection.CreateCommand(commandText)) {
                // A null transaction makes the command fall back to the connection's current
                // transaction. Any other DbTransaction type throws on the cast.
                cmd.Transaction = (SQLiteTransaction)transaction;
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates the command with one nameless parameter for each '?' of the text, to be filled
        /// through Parameters[i].Value.
        /// </summary>
        public static SQLiteCommand CreateCommandWithParameters(this SQLiteConnection connection, string commandText)
        {
            var cmd = connection.CreateCommand(commandText);
            // A '?' inside literals or comments, or followed by digits, is not counted, so "SELECT
            // '?' WHERE a=? AND b=?1" gives 1.
            int n = SQLiteCommand.CountPlaceholders(commandText);
            for (int i = 0; i < n; i++)
                cmd.Parameters.Add(new SQLiteParameter());
            // The command is returned unexecuted and undisposed, so disposing it is left to the
            // caller.
            return cmd;
        }

        public static string GetNullableString(this DbDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }

        /// <summary>
        /// The bytes of a BLOB column, null for a NULL value.
        /// </summary>
        public static byte[] GetBLOB(this DbDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal))
                return null;
            return reader.GetFieldValue<byte[]>(ordinal);
        }
    }
}
