/*
 * Tests the Sqlite wrapper against a fresh temporary database per test object: the constructor
 * opens it and creates Item, and Dispose closes and deletes it. Failing statements are expected to
 * print to standard error and return -1 or null instead of throwing, while ExecuteNonQueryEx
 * rethrows. Further tests cover passwords, transactions, shrinking, and the static helpers keyed
 * by table name.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using Xunit;

namespace ZalneNex.Db.Tests
{
    // One class: the shared instance is one per process, so these tests must not run in parallel.
    public class SqliteTests : IDisposable
    {
        /// <summary>
        /// A GUID file name keeps each test's database apart from every other test and run.
        /// </summary>
        private string m_strPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        /// <summary>
        /// The static helpers in these tests act on this object's table without calling SetInstance
        /// first.
        /// </summary>
        private Sqlite m_db = new Sqlite();

        public SqliteTests()
        {
            m_db.OpenDb(m_strPath);
            // Kind exists so the helper tests can pass an extra where condition.
            m_db.ExecuteNonQuery("create table Item(ID integer, Name text, Kind text)");
        }

        public void Dispose()
        {
            m_db.CloseDb();
            // The file is deleted only after CloseDb so no open connection still holds it.
            File.Delete(m_strPath);
        }

        private void Add(long nID, string strName, string strKind)
        {
            m_db.ExecuteNonQuery("insert into Item(ID, Name, Kind) values(?, ?, ?)", nID, strName, strKind);
        }

        private long Count()
        {
            // SQLite integers come back as Int64, so count(1) is unboxed as long.
            return (long)m_db.ExecuteScale("select count(1) from Item");
        }

        /// <summary>
        /// Swaps standard error for a StringWriter while the action runs and returns what was
        /// written there, which is where ShowExceptionErr prints.
        /// </summary>
        private static string CaptureError(Action action)
        {
            TextWriter old = Console.Error;
            StringWriter writer = new StringWriter();
            Console.SetError(writer);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so a failed assertion inside the action does not leave
                // standard error redirected for later tests.
                Console.SetError(old);
            }
            return writer.ToString();
        }

        [Fact]
        public void OpenAndClose()
        {
            Assert.True(m_db.IsOpened);
            Assert.True(m_db.CloseDb());
            Assert.False(m_db.IsOpened);
            // Closing an already closed database still returns true.
            Assert.True(m_db.CloseDb());
            Assert.True(m_db.OpenDb(m_strPath));
            // The parent folder does not exist, so the open fails and the wrapper is left closed.
            CaptureError(() => Assert.False(m_db.OpenDb(Path.Combine(m_strPath + ".missing", "x.db"))));
            Assert.False(m_db.IsOpened);
        }

        [Fact]
        public void OpenWithPassword()
        {
            // A separate file keeps the unencrypted fixture database as it was.
            string strPath = m_strPath + ".enc";
            m_db.OpenDb(strPath, "pw");
            m_db.ExecuteNonQuery("create table Secret(Text text)");
            m_db.ExecuteNonQuery("insert into Secret(Text) values(?)", "plain words");
            m_db.CloseDb();
            // The raw bytes must not contain the inserted text, showing that the password encrypts
            // the file.
            Assert.DoesNotContain("plain words", Encoding.ASCII.GetString(File.ReadAllBytes(strPath)));

            Assert.True(m_db.OpenDb(strPath, "pw"));
            Assert.Equal("plain words", m_db.ExecuteScale("select Text from Secret"));

            string strErr = CaptureError(() =>
            {
                // Opening without the password or with the wrong one returns false, and later
                // queries return null.
                Assert.False(m_db.OpenDb(strPath));
                Assert.Null(m_db.ExecuteScale("select Text from Secret"));
                Assert.False(m_db.OpenDb(strPath, "other"));
                Assert.Null(m_db.ExecuteScale("select Text from Secret"));
            });
            Assert.NotEqual("", strErr);
            m_db.CloseDb();
            File.Delete(strPath);
        }

        [Fact]
        public void ExecuteNonQueryBindsValuesAndParameters()
        {
            Assert.Equal(1, m_db.ExecuteNonQuery("insert into Item(ID, Name) values(?, ?)", 1, "apple"));
            // Ready-made SQLiteParameter objects are accepted as well as plain values.
            Assert.Equal(1, m_db.ExecuteNonQuery("insert into Item(ID, Name) values(?, ?)",
                new SQLiteParameter { Value = 2 }, new SQLiteParameter { Value = "pear" }));
            // The update has no where clause, so both rows change and 2 is returned.
            Assert.Equal(2, m_db.ExecuteNonQuery("update Item set Kind = ?", "fruit"));

            DataTable dt = m_db.ExecuteForTable("select ID, Name, Kind from Item order by ID");
            Assert.Equal("apple", dt.Rows[0]["Name"]);
            // An integer column reads back as long, hence 2L.
            Assert.Equal(2L, dt.Rows[1]["ID"]);
            Assert.Equal("pear", dt.Rows[1]["Name"]);
            Assert.Equal("fruit", dt.Rows[1]["Kind"]);
        }

        [Fact]
        public void ExecuteNonQueryExRethrowsSoCallerCanRollBack()
        {
            m_db.BeginTrans();
            Assert.Equal(1, m_db.ExecuteNonQueryEx("insert into Item(ID, Name) values(?, ?)", 1, "apple"));
            // The exception reaches the caller, which then rolls back, so the earlier insert is
            // undone and the count is 0.
            CaptureError(() => Assert.ThrowsAny<SQLiteException>(() => m_db.ExecuteNonQueryEx("insert into Missing values(?)", 1)));
            m_db.Rollback();
            Assert.Equal(0L, Count());
        }

        [Fact]
        public void ExecuteForTableAndScale()
        {
            Add(1, "apple", "fruit");
            Add(2, "leek", "vegetable");

            DataTable dt = m_db.ExecuteForTable("select Name, Kind from Item order by ID");
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(2, dt.Columns.Count);
            Assert.Equal("leek", dt.Rows[1]["Name"]);
            Assert.Equal("vegetable", m_db.ExecuteScale("select Kind from Item where Name = ?", "leek"));
        }

        [Fact]
        public void Transactions()
        {
            // Commit and Rollback without an open transaction must do nothing.
            m_db.Commit();
            m_db.Rollback();
            Assert.False(m_db.IsInTrans);

            m_db.BeginTrans();
            Assert.True(m_db.IsInTrans);
            // While a transaction is open, the static Trans points to this object's transaction;
            // Commit and Rollback clear it.
            Assert.Same(m_db.m_instanceTrans, Sqlite.Trans);
            Add(1, "apple", "fruit");
            m_db.Commit();
            Assert.False(m_db.IsInTrans);
            Assert.Null(Sqlite.Trans);

            m_db.BeginTrans();
            Add(2, "pear", "fruit");
            m_db.Rollback();
            Assert.False(m_db.IsInTrans);
            Assert.Null(Sqlite.Trans);
            Assert.Equal(1L, Count());
        }

        [Fact]
        public void ShrinkDbMakesFileSmaller()
        {
            m_db.BeginTrans();
            // 500 rows of about 1000 bytes each make the file large; doing them in one transaction
            // keeps the loop fast.
            for (int n = 1; n <= 500; n++)
                Add(n, new string('x', 1000), "");
            m_db.Commit();
            // Deleting rows leaves their freed pages inside the file, so only ShrinkDb can make it
            // smaller.
            m_db.ExecuteNonQuery("delete from Item");
            long nBefore = new FileInfo(m_strPath).Length;

            m_db.ShrinkDb();

            Assert.True(new FileInfo(m_strPath).Length < nBefore);
        }

        [Fact]
        public void StaticHelpersUseSetInstance()
        {
            Add(7, "apple", "fruit");
            Assert.Equal(7, Sqlite.GetMaxID("Item"));

            string strPath = m_strPath + ".other";
            SQLiteConnection conn = new SQLiteConnection("Data Source=" + strPath);
            conn.Open();
            // The second database is opened by hand and wrapped through the connection
            // constructor.
            Sqlite other = new Sqlite(conn);
            other.ExecuteNonQuery("create table Item(ID integer, Name text)");
            other.ExecuteNonQuery("insert into Item(ID, Name) values(?, ?)", 3, "pear");

            Sqlite.SetInstance(other);
            // After SetInstance the helper reads the other file, returning 3 rather than 7.
            Assert.Equal(3, Sqlite.GetMaxID("Item"));
            conn.Close();
            File.Delete(strPath);
        }

        [Fact]
        public void GetMaxID()
        {
            Assert.Equal(0, Sqlite.GetMaxID("Item"));
            Add(3, "apple", "fruit");
            Add(9, "pear", "fruit");
            Add(5, "leek", "vegetable");
            // The largest ID is returned, here 9, not the last one inserted, which is 5.
            Assert.Equal(9, Sqlite.GetMaxID("Item"));
        }

        [Fact]
        public void IsExistToAddAndEdit()
        {
            Add(1, "apple", "fruit");
            Add(2, "pear", "fruit");

            Assert.True(Sqlite.IsExistToAdd("Item", "Name", "apple"));
            Assert.False(Sqlite.IsExistToAdd("Item", "Name", "plum"));
            Assert.True(Sqlite.IsExistToAdd("Item", "Name", "apple", "Kind = 'fruit'"));
            // The extra condition narrows the search: apple is a fruit, so nothing matches Kind =
            // 'vegetable'.
            Assert.False(Sqlite.IsExistToAdd("Item", "Name", "apple", "Kind = 'vegetable'"));

            // The row with the given ID is excluded: row 1 is apple itself, so no clash, but
            // renaming row 2 to apple clashes with row 1.
            Assert.False(Sqlite.IsExistToEdit("Item", 1, "Name", "apple"));
            Assert.True(Sqlite.IsExistToEdit("Item", 2, "Name", "apple"));
            Assert.False(Sqlite.IsExistToEdit("Item", 2, "Name", "apple", "Kind = 'vegetable'"));
        }

        [Fact]
        public void DeleteRecordByID()
        {
            Add(1, "apple", "fruit");
            Assert.True(Sqlite.DeleteRecordByID("Item", 1));
            // The row is already gone, so the second delete reports false.
            Assert.False(Sqlite.DeleteRecordByID("Item", 1));
            Assert.Equal(0L, Count());
        }

        [Fact]
        public void GetRecordID()
        {
            Add(4, "apple", "fruit");
            Add(6, "pear", "fruit");
            Assert.Equal(6, Sqlite.GetRecordID("Item", "Name", "pear"));
            // An unmatched value gives 0, just as GetMaxID does on an empty table.
            Assert.Equal(0, Sqlite.GetRecordID("Item", "Name", "plum"));
        }

        [Fact]
        public void FailingStatementIsShownNotThrown()
        {
            string strSql = "insert into Missing values(?)";
            string strErr = CaptureError(() =>
            {
                Assert.Equal(-1, m_db.ExecuteNonQuery(strSql, 1));
                Assert.Null(m_db.ExecuteForTable("select * from Missing"));
                Assert.Null(m_db.ExecuteScale("select * from Missing"));
            });
            // The message carries the method name, the SQLite error text and the SQL, in the
            // format ShowExceptionErr writes.
            Assert.Contains("ExecuteNonQuery", strErr);
            Assert.Contains("no such table", strErr);
            Assert.Contains(strSql, strErr);
        }

        [Fact]
        public void ClosedConnectionReturnsNothing()
        {
            Add(1, "apple", "fruit");
            m_db.CloseDb();

            // On a closed connection ExecuteNonQuery returns 0, unlike the -1 of a failing
            // statement; the helpers give 0 or false.
            Assert.Equal(0, m_db.ExecuteNonQuery("delete from Item"));
            Assert.Null(m_db.ExecuteForTable("select * from Item"));
            Assert.Null(m_db.ExecuteScale("select count(1) from Item"));
            Assert.Equal(0, Sqlite.GetMaxID("Item"));
            Assert.False(Sqlite.IsExistToAdd("Item", "Name", "apple"));
            Assert.False(Sqlite.IsExistToEdit("Item", 2, "Name", "apple"));
            Assert.False(Sqlite.DeleteRecordByID("Item", 1));
            Assert.Equal(0, Sqlite.GetRecordID("Item", "Name", "apple"));
        }
    }
}
