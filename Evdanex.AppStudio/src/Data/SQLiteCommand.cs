/*
 * Lets callers write nameless '?' placeholders on top of Microsoft.Data.Sqlite. Every execution
 * and Prepare builds a fresh provider command through GetCommand. GetCommand creates it under the
 * connection's lock and attaches either the explicit transaction or the connection's current one.
 * It then rewrites the text with NumberPlaceholders, which uses CopyQuoted to step over quoted
 * runs, and copies the parameters, binding nameless ones to @__p0, @__p1, … in the order they were
 * added. SQLiteParameterCollection is a plain ordered list of SQLiteParameter that GetCommand
 * reads front to back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Evdanex.AppStudio.Data
{
    /// <summary>
    /// Command of an SQLiteConnection. On execution the nameless '?' placeholders are numbered
    /// and bound, in order, to the parameters that have no name; named placeholders bind by name.
    /// </summary>
    public class SQLiteCommand : DbCommand
    {
        /// <summary>
        /// Order matters: nameless parameters bind to the '?' placeholders by their position among
        /// the nameless ones only.
        /// </summary>
        private readonly SQLiteParameterCollection _parameters = new SQLiteParameterCollection();
        /// <summary>
        /// The provider command from the latest build; it is replaced on every build and is what
        /// Cancel reaches. It is null before the first build and after Dispose.
        /// </summary>
        private SqliteCommand _command;
        private SQLiteConnection _connection;

        public override string CommandText { get; set; }

        /// <summary>
        /// Copied onto each provider command that GetCommand builds.
        /// </summary>
        public override int CommandTimeout { get; set; } = 30;

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new SQLiteConnection Connection {
            get => _connection;
            set => _connection = value;
        }

        protected override DbConnection DbConnection {
            get => _connection;
            // Assigning a DbConnection of another type throws InvalidCastException.
            set => _connection = (SQLiteConnection)value;
        }

        public new SQLiteParameterCollection Parameters => _parameters;

        protected override DbParameterCollection DbParameterCollection => _parameters;

        /// <summary>
        /// When null, GetCommand falls back to the connection's CurrentTransaction.
        /// </summary>
        public new SQLiteTransaction Transaction { get; set; }

        protected override DbTransaction DbTransaction {
            get => Transaction;
            set => Transaction = (SQLiteTransaction)value;
        }

        public new SQLiteParameter CreateParameter() => new SQLiteParameter();

        protected override DbParameter CreateDbParameter() => CreateParameter();

        /// <summary>
        /// Nothing happens before the first execution, since no provider command exists yet.
        /// </summary>
        public override void Cancel() => _command?.Cancel();

        public override void Prepare() => GetCommand().Prepare();

        public override int ExecuteNonQuery() => Execute(c => c.ExecuteNonQuery());

        public override object ExecuteScalar() => Execute(c => c.ExecuteScalar());

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Execute(c => c.ExecuteReader(behavior));

        /// <summary>
        /// Builds and runs the command under the connection's lock, so a transaction that another
        /// flow sharing the connection begins or ends meanwhile cannot leave it outside (the
        /// provider refuses a command not in the connection's pending transaction).
        /// </summary>
        private T Execute<T>(Func<SqliteCommand, T> run)
        {
            // With no connection the lock falls back to this command, and GetCommand then throws.
            // Monitor locks are re-entrant, so GetCommand taking SyncRoot again does not deadlock.
            // For ExecuteReader the lock covers opening the reader, not the later reads.
            lock (_connection?.SyncRoot ?? this)
                return run(GetCommand());
        }

        /// <summary>
        /// Builds the provider's command from the current text and parameters.
        /// </summary>
        private SqliteCommand GetCommand()
        {
            if (_connection == null)
                throw new InvalidOperationException("SQLiteCommand.Connection is not set");

            SqliteCommand cmd;
            // The provider's connection keeps a list of its commands, which flows sharing the
            // connection must not change at the same time.
            lock (_connection.SyncRoot) {
                // The previous provider command is disposed before a new one is created, so at
                // most one per SQLiteCommand stays alive.
                _command?.Dispose();
                cmd = _connection.InnerConnection.CreateCommand();
                // An explicit Transaction wins over the connection's current one; with neither,
                // the command runs outside any transaction.
                cmd.Transaction = (Transaction ?? _connection.CurrentTransaction)?.InnerTransaction;
            }
            cmd.CommandTimeout = CommandTimeout;
            cmd.CommandType = CommandType;
            // A null CommandText is treated as empty text with zero placeholders.
            cmd.CommandText = NumberPlaceholders(CommandText ?? "", out int placeholderCount);

            int positional = 0;
            foreach (SQLiteParameter p in _parameters) {
                string name = p.ParameterName;
                // Null and empty names both count as nameless.
                if (string.IsNullOrEmpty(name)) {
                    // Nameless parameters beyond the placeholders have nothing to bind to.
                    if (positional >= placeholderCount)
                        continue;
                    // For example, the third nameless parameter becomes @__p2, matching the third
                    // rewritten '?'. Named parameters keep their name exactly as written.
                    name = PositionalName(positional++);
                }
                // A null Value is sent as DBNull.Value, so SQL NULL is bound.
                var sp = new SqliteParameter(name, p.Value ?? DBNull.Value) {
                    Direction = p.Direction,
                };
                // The provider cuts text and blobs to a set size, 0 included.
                if (p.Size > 0)
                    sp.Size = p.Size;
                // DbType is copied only when set explicitly; otherwise the provider infers it from
                // the value.
                if (p.HasDbType)
                    sp.DbType = p.DbType;
                cmd.Parameters.Add(sp);
            }
            _command = cmd;
            return cmd;
        }

        /// <summary>
        /// NumberPlaceholders and GetCommand both call this, so the rewritten text and the bound
        /// names always agree.
        /// </summary>
        private static string PositionalName(int index) => "@__p" + index;

        /// <summary>
        /// Counts the nameless '?' placeholders of the text, skipping string literals, quoted
        /// identifiers and comments.
        /// </summary>
        internal static int CountPlaceholders(string sql)
        {
            // Runs the full rewrite and keeps only the count.
            NumberPlaceholders(sql, out int count);
            return count;
        }

        /// <summary>
        /// Replaces each nameless '?' (not followed by a digit, which would make it a numbered
        /// parameter) by @__p0, @__p1, … in order of appearance.
        /// </summary>
        private static string NumberPlaceholders(string sql, out int count)
        {
            count = 0;
            // Text with no '?' at all comes back unchanged with a count of 0.
            if (sql.IndexOf('?') < 0)
                return sql;

            // Each '?' grows to at least five characters, hence the extra room.
            var sb = new StringBuilder(sql.Length + 16);
            int i = 0;
            while (i < sql.Length) {
                char c = sql[i];
                switch (c) {
                    case '\'':
                    case '"':
                    case '`':
                        // A '?' inside a string literal or a quoted identifier is copied as is and
                        // not counted.
                        i = CopyQuoted(sql, i, c, sb);
                        continue;
                    case '[':
                        // A bracketed identifier ends at the first ']'.
                        i = CopyQuoted(sql, i, ']', sb);
                        continue;
                    case '-':
                        if (i + 1 < sql.Length && sql[i + 1] == '-') {
                            int end = sql.IndexOf('\n', i);
                            end = end < 0 ? sql.Length : end;
                            sb.Append(sql, i, end - i);
                            // Stops at the '\n', which the main loop then copies on its next pass;
                            // a comment without a newline runs to the end of the text.
                            i = end;
                            continue;
                        }
                        break;
                    case '/':
                        if (i + 1 < sql.Length && sql[i + 1] == '*') {
                            int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                            // An unterminated block comment runs to the end of the text.
                            end = end < 0 ? sql.Length : end + 2;
                            sb.Append(sql, i, end - i);
                            i = end;
                            continue;
                        }
                        break;
                    case '?':
                        // Forms such as "?1" or "?12" are left for the provider; the '?' and the
                        // digits are copied by the default path.
                        if (i + 1 < sql.Length && char.IsDigit(sql[i + 1]))
                            break;
                        // For example, "a=? and b=?" becomes "a=@__p0 and b=@__p1" with a count of
                        // 2.
                        sb.Append(PositionalName(count++));
                        i++;
                        continue;
                }
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Copies a quoted run from its opening character through its closing one; a doubled
        /// closing character inside the run stands for itself.
        /// </summary>
        private static int CopyQuoted(string sql, int start, char close, StringBuilder sb)
        {
            // Returns the index just past the closing character, or the text length when the run
            // never closes.
            int i = start + 1;
            while (i < sql.Length) {
                if (sql[i] == close) {
                    // Example: "'it''s' ?" has a doubled quote at index 3, so i jumps to 5, then
                    // closes at 6 and returns 7. The whole literal is copied once.
                    if (close != ']' && i + 1 < sql.Length && sql[i + 1] == close) {
                        i += 2;
                        continue;
                    }
                    i++;
                    break;
                }
                i++;
            }
            sb.Append(sql, start, i - start);
            return i;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _command != null) {
                // Taken because disposing the provider command changes the connection's list of
                // commands.
                lock (_connection.SyncRoot) {
                    _command.Dispose();
                    _command = null;
                }
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// No name-uniqueness check is made. A lookup by name uses the first match and compares
    /// ordinally and case-sensitively, including any '@'. A missing name gives an index of -1, so
    /// RemoveAt and the indexer throw ArgumentOutOfRangeException.
    /// </summary>
    public class SQLiteParameterCollection : DbParameterCollection
    {
        private readonly List<SQLiteParameter> _items = new List<SQLiteParameter>();

        public override int Count => _items.Count;

        public override object SyncRoot => ((ICollection)_items).SyncRoot;

        public new SQLiteParameter this[int index] {
            get => _items[index];
            set => _items[index] = value;
        }

        public SQLiteParameter Add(SQLiteParameter parameter)
        {
            _items.Add(parameter);
            return parameter;
        }

        public override int Add(object value)
        {
            // A value that is not an SQLiteParameter throws InvalidCastException; the new item's
            // index is returned.
            _items.Add((SQLiteParameter)value);
            return _items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (var v in values)
                Add(v);
        }

        public override void Clear() => _items.Clear();

        public override bool Contains(object value) => _items.Contains(value as SQLiteParameter);

        public override bool Contains(string value) => IndexOf(value) >= 0;

        public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);

        public override IEnumerator GetEnumerator() => _items.GetEnumerator();

        public override int IndexOf(object value) => _items.IndexOf(value as SQLiteParameter);

        public override int IndexOf(string parameterName) => _items.FindIndex(p => p.ParameterName == parameterName);

        public override void Insert(int index, object value) => _items.Insert(index, (SQLiteParameter)value);

        public override void Remove(object value) => _items.Remove(value as SQLiteParameter);

        public override void RemoveAt(int index) => _items.RemoveAt(index);

        public override void RemoveAt(string parameterName) => RemoveAt(IndexOf(parameterName));

        protected override DbParameter GetParameter(int index) => _items[index];

        protected override DbParameter GetParameter(string parameterName) => _items[IndexOf(parameterName)];

        protected override void SetParameter(int index, DbParameter value) => _items[index] = (SQLiteParameter)value;

        protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOf(parameterName)] = (SQLiteParameter)value;
    }
}
