/*
 * Checks SqlData's query methods against a real table. The constructor creates a uniquely named
 * table and inserts two rows, the second with a null name, through parameterised commands. Each
 * test then reads the rows back a different way. xUnit makes a new instance per test, so every
 * test gets its own table.
 */
using System;
using Aldabex.PollStudio.Helpers;
using MySql.Data.MySqlClient;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Runs against the MariaDB database that run-tests.sh creates.
    /// </summary>
    public class SqlDataTests
    {
        /// <summary>
        /// The GUID's "N" format has no dashes, keeping the name a plain identifier and unique per
        /// instance.
        /// </summary>
        private readonly string _table = "t_" + Guid.NewGuid().ToString("N");

        public SqlDataTests()
        {
            SqlData.ExecNonQuery("CREATE TABLE " + _table + " (id INT PRIMARY KEY, name VARCHAR(50) NULL, score DOUBLE NULL)");
            foreach (var row in new object[][] { new object[] { 1, "Asha", 7.5 }, new object[] { 2, null, 3.0 } })
            {
                var cmd = new MySqlCommand("INSERT INTO " + _table + " VALUES (@id, @name, @score)");
                cmd.Parameters.AddWithValue("@id", row[0]);
                cmd.Parameters.AddWithValue("@name", row[1]);
                cmd.Parameters.AddWithValue("@score", row[2]);
                // ExecNonQuery returns the affected row count, 1 per insert.
                Assert.Equal(1, SqlData.ExecNonQuery(cmd));
            }
        }

        [Fact]
        public void Queries_ReadBackRowsColumnsNullsAndScalars()
        {
            var dt = SqlData.Select("SELECT id, name FROM " + _table + " ORDER BY id");
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal("Asha", dt.Rows[0]["name"]);
            // In a DataTable, SQL NULL appears as DBNull.Value.
            Assert.Equal(DBNull.Value, dt.Rows[1]["name"]);

            var cmd = new MySqlCommand("SELECT name FROM " + _table + " WHERE id = @id");
            cmd.Parameters.AddWithValue("@id", 1);
            Assert.Equal("Asha", SqlData.Select(cmd).Rows[0][0]);
            Assert.Equal("Asha", SqlData.Select1(cmd).Rows[0][0]);
            Assert.Equal("Asha", SqlData.ExecScalar(cmd));
            // Typed scalar over both scores: 7.5 + 3.0 = 10.5.
            Assert.Equal(10.5, SqlData.ExecScalar<double>("SELECT SUM(score) FROM " + _table));
            // COUNT(*) is converted because its boxed type need not be int.
            Assert.Equal(2L, Convert.ToInt64(SqlData.ExecScalar("SELECT COUNT(*) FROM " + _table)));

            using (var con = new MySqlConnection(SqlData.ConString))
            {
                con.Open();
                // SelectDTable reports column names in Fields and gives null, not DBNull, in Data
                // rows: row 2 is {2, null}.
                var dtable = SqlData.SelectDTable(new MySqlCommand("SELECT id, name FROM " + _table + " ORDER BY id", con));
                Assert.Equal(new[] { "id", "name" }, dtable.Fields);
                Assert.Equal(new object[] { 2, null }, dtable.Data[1]);
                // The connection still works after SelectDTable used it.
                Assert.Equal(2L, Convert.ToInt64(new MySqlCommand("SELECT COUNT(*) FROM " + _table, con).ExecuteScalar()));
            }
            using (var con = new MySqlConnection(SqlData.ConString))
                Assert.Equal(2, SqlData.Select("SELECT * FROM " + _table, con).Rows.Count);
            // GetSingleFieldData gives one column's values in row order.
            Assert.Equal(new object[] { "Asha", null }, SqlData.SelectDTable("SELECT name FROM " + _table + " ORDER BY id", null).GetSingleFieldData("name"));
            // The server date is compared loosely with local time, within five minutes either way.
            Assert.True(Math.Abs((SqlData.GetDBServerDate() - DateTime.Now).TotalMinutes) < 5);
        }

        [Fact]
        public void Select_OnTheCallersConnectionLeavesItToTheCaller()
        {
            using (var con = new MySqlConnection(SqlData.ConString))
            {
                con.Open();
                var cmd = new MySqlCommand("SELECT COUNT(*) FROM " + _table, con);

                // The command already holds an open connection; after Select it is still open and
                // still bound to the command.
                Assert.Equal(2L, Convert.ToInt64(SqlData.Select(cmd).Rows[0][0]));
                Assert.Equal(System.Data.ConnectionState.Open, con.State);
                Assert.Same(con, cmd.Connection);
            }
        }

        [Fact]
        public void ExecScalarOfAQueryWithNoRow_GivesDefault()
        {
            var cmd = new MySqlCommand("SELECT score FROM " + _table + " WHERE id = @id");
            cmd.Parameters.AddWithValue("@id", 99);

            // With no row, ExecScalar gives the default of its type: 0.0 for double, null for
            // string.
            Assert.Equal(0.0, SqlData.ExecScalar<double>(cmd));
            Assert.Null(SqlData.ExecScalar<string>("SELECT name FROM " + _table + " WHERE id = 99", ""));
        }
    }
}
