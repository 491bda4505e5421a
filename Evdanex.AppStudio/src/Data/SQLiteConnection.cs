using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Evdanex.AppStudio.Data
{
    /// <summary>
    /// Connection to one SQLite database file. Commands created from it bind both nameless
    /// positional '?' placeholders and named '@x' parameters; the work is handed on to
    /// Microsoft.Data.Sqlite.
    /// </summary>
    public class SQLiteConnection : DbConnection
    {
        private readonly SqliteConnection _connection;

        /// <summary>
        /// The transaction begun last and not yet finished; commands executed without an explicit
        /// transaction join it, as the provider refuses to run them otherwise.
        /// </summary>
        internal SQLiteTransaction CurrentTransaction { get; set; }

        /// <summary>
        /// The file is created on Open when it does not exist yet.
        /// </summary>
        public SQLiteConnection(string path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            _connection = new SqliteConnection(new SqliteConnectionStringBuilder {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
            }.ToString());
        }

        internal SqliteConnection InnerConnection => _connection;

        /// <summary>
        /// Taken while the provider's connection state changes (commands, transactions).
        /// </summary>
        internal object SyncRoot { get; } = new object();

        public bool IsOpened => _connection.State == ConnectionState.Open;

        public override string ConnectionString {
            get => _connection.ConnectionString;
            set => _connection.ConnectionString = value;
        }

        public override string Database => _connection.Database;

        public override string DataSource => _connection.DataSource;

        public override string ServerVersion => _connection.ServerVersion;

        public override ConnectionState State => _connection.State;

        public override void ChangeDatabase(string databaseName) => _connection.ChangeDatabase(databaseName);

        public override void Open()
        {
            // A new machine has no storage folder yet; SQLite creates the file but not its folder.
            var dir = Path.GetDirectoryName(Path.GetFullPath(_connection.DataSource));
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            _connection.Open();
        }

        public override void Close()
        {
            CurrentTransaction = null;
            _connection.Close();
        }

        public new SQLiteCommand CreateCommand()
        {
            return new SQLiteCommand { Connection = this };
        }

        public SQLiteCommand CreateCommand(string commandText)
        {
            return new SQLiteCommand { Connection = this, CommandText = commandText };
        }

        protected override DbCommand CreateDbCommand() => CreateCommand();

        public new SQLiteTransaction BeginTransaction() => (SQLiteTransaction)BeginDbTransaction(IsolationLevel.Unspecified);

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            lock (SyncRoot) {
                var tr = new SQLiteTransaction(this, _connection.BeginTransaction(isolationLevel));
                CurrentTransaction = tr;
                return tr;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                CurrentTransaction = null;
                // Disposing the provider's connection disposes its commands, changing its list of
                // them, which SQLiteCommand changes under the same lock.
                lock (SyncRoot)
                    _connection.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public class SQLiteTransaction : DbTransaction
    {
        private readonly SQLiteConnection _connection;
        private SqliteTransaction _transaction;

        internal SQLiteTransaction(SQLiteConnection connection, SqliteTransaction transaction)
        {
            _connection = connection;
            _transaction = transaction;
        }

        internal SqliteTransaction InnerTransaction => _transaction;

        public override IsolationLevel IsolationLevel => _transaction?.IsolationLevel ?? IsolationLevel.Unspecified;

        protected override DbConnection DbConnection => _connection;

        public override void Commit()
        {
            lock (_connection.SyncRoot) {
                _transaction.Commit();
                Finish();
            }
        }

        public override void Rollback()
        {
            lock (_connection.SyncRoot) {
                _transaction.Rollback();
                Finish();
            }
        }

        private void Finish()
        {
            if (_connection.CurrentTransaction == this)
                _connection.CurrentTransaction = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _transaction != null) {
                lock (_connection.SyncRoot) {
                    // Disposing an unfinished transaction rolls it back.
                    _transaction.Dispose();
                    _transaction = null;
                    Finish();
                }
            }
            base.Dispose(disposing);
        }
    }
}
