using System;
using System.IO;
using Evdanex.AppStudio.Data;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    public sealed class LocalDatabaseTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "evdanex-db-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        [Fact]
        public void WrapperBindsNamelessAndNamedParametersInsideATransaction()
        {
            // The folder does not exist yet: opening creates it and the file.
            using var conn = new SQLiteConnection(Path.Combine(_folder, "sub", "w.sqlite3"));
            conn.Open();
            Assert.True(conn.IsOpened);
            conn.ExecuteNonQuery("CREATE TABLE [T] ([Id] INTEGER, [Name] TEXT, [Data] BLOB, [Flag] INTEGER)");

            using (var tr = conn.BeginTransaction()) {
                // A '?' inside a literal or a bracketed name is no placeholder.
                using (var cmd = conn.CreateCommandWithParameters("INSERT INTO [T] ([Id],[Name],[Data],[Flag]) VALUES (?, '?' || ?, ?, ?)")) {
                    Assert.Equal(4, cmd.Parameters.Count);
                    cmd.Parameters[0].Value = 1;
                    cmd.Parameters[1].Value = "a";
                    cmd.Parameters[2].Value = new byte[] { 1, 2, 3 };
                    cmd.Parameters[3].Value = true;
                    Assert.Equal(1, cmd.ExecuteNonQuery());
                }
                // Nameless and named parameters in one command; a null value binds as NULL.
                using (var cmd = conn.CreateCommand()) {
                    cmd.CommandText = "INSERT INTO [T] ([Id],[Name],[Data]) VALUES (@x1, ?, ?)";
                    cmd.Parameters.Add(new SQLiteParameter { Value = "b" });
                    cmd.Parameters.Add(new SQLiteParameter { ParameterName = "@x1", Value = 2 });
                    cmd.Parameters.Add(new SQLiteParameter { Value = null });
                    cmd.ExecuteNonQuery();
                }
                tr.Commit();
            }

            Assert.Equal(2L, conn.ExecuteScalar("SELECT COUNT(*) FROM [T]"));
            using (var cmd = conn.CreateCommandWithParameters("SELECT [Name],[Data],[Flag] FROM [T] WHERE [Id]=? OR [Id]=? ORDER BY [Id]")) {
                cmd.Parameters[0].Value = 1;
                cmd.Parameters[1].Value = 2;
                using var dr = cmd.ExecuteReader();
                Assert.True(dr.Read());
                Assert.Equal("?a", dr.GetNullableString(0));
                Assert.Equal(new byte[] { 1, 2, 3 }, dr.GetBLOB(1));
                Assert.Equal(1, dr.GetInt32(2));
                Assert.True(dr.Read());
                Assert.Equal("b", dr.GetNullableString(0));
                Assert.Null(dr.GetBLOB(1));
                Assert.Null(dr.GetNullableString(2));
                Assert.False(dr.Read());
            }

            // A transaction disposed without commit rolls back.
            using (var tr = conn.BeginTransaction()) {
                conn.ExecuteNonQuery("DELETE FROM [T]", tr);
            }
            Assert.Equal(2L, conn.ExecuteScalar("SELECT COUNT(*) FROM [T]"));
        }
    }
}
