using System;
using System.Data;
using Xunit;

namespace DBOp.Tests
{
    // Statements, transactions and procedures through DBOPSql, against the SQL Server stand-in.
    [Collection("Server")]
    public class SqlTests
    {
        private readonly string strConnText;

        public SqlTests(ServerFixture myServer)
        {
            strConnText = myServer.strConnText;
        }

        private IDBOP NewDb()
        {
            return MyDBOP.GetObject(strConnText, "SQL");
        }

        [Fact]
        public void StatementsAndQueries()
        {
            IDBOP myDb = NewDb();
            Assert.True(myDb.ExecuteSql("CREATE TABLE Items (Id INT, Name NVARCHAR(20))"));
            Assert.Equal(2, myDb.GetExecuteRows("INSERT INTO Items VALUES (1, 'a'), (2, 'b')"));
            Assert.Equal(1, myDb.GetExecuteRows("SELECT Id FROM Items WHERE Id = 2"));
            Assert.Equal(2, myDb.GetExecuteRows("INSERT INTO Items SELECT Id + 2, Name FROM Items"));
            DataTable myTable = myDb.ExecCommText("SELECT Id, Name FROM Items ORDER BY Id");
            Assert.Equal("b", myTable.Rows[1]["Name"]);
            Assert.Equal(4, myDb.GetZeroRowData("SELECT COUNT(*) FROM Items"));
            Assert.Equal("", myDb.strErrMessage);
        }

        [Fact]
        public void TransactionIsCommitted()
        {
            IDBOP myDb = NewDb();
            myDb.ExecuteSql("CREATE TABLE Committed (Id INT)");
            myDb.OpenTran();
            Assert.True(myDb.BindTran("INSERT INTO Committed VALUES (1)"));
            myDb.SetProcText("INSERT INTO Committed VALUES (@Id)");
            myDb.AddInProcParam("@Id", DBOPDbType.Integer, 2);
            Assert.True(myDb.ExecProc(true));
            Assert.True(myDb.SubmitTran());
            // Counting through a second helper checks that both the BindTran row and the ExecProc
            // row were committed.
            Assert.Equal(2, NewDb().GetZeroRowData("SELECT COUNT(*) FROM Committed"));
        }

        [Fact]
        public void ProceduresWithEachType()
        {
            IDBOP myDb = NewDb();
            myDb.ExecuteSql("CREATE TABLE Kinds (i INT, s NVARCHAR(50), b IMAGE, d DATETIME, f FLOAT)");
            myDb.ExecuteSql("CREATE PROCEDURE KindsAdd @i INT, @s NVARCHAR(50), @b IMAGE, @d DATETIME, @f FLOAT AS " +
                "INSERT INTO Kinds VALUES (@i, @s, @b, @d, @f)");
            myDb.ExecuteSql("CREATE PROCEDURE KindsGet @i INT AS SELECT i, s, b, d, f FROM Kinds WHERE i = @i");
            myDb.SetProcName("KindsAdd");
            myDb.AddInProcParam("@i", DBOPDbType.Integer, 7);
            myDb.AddInProcParam("@s", DBOPDbType.String, "茶叶");
            myDb.AddInProcParam("@b", DBOPDbType.Binary, new byte[] { 1, 2, 3 });
            myDb.AddInProcParam("@d", DBOPDbType.Date, new DateTime(2026, 12, 13, 8, 30, 15));
            myDb.AddInProcParam("@f", DBOPDbType.Float, 1.25);
            Assert.True(myDb.ExecProc(false), myDb.strErrMessage);

            myDb.SetProcName("KindsGet");
            myDb.AddInProcParam("@i", DBOPDbType.Integer, 7);
            DataRow myRow = myDb.ExecProc().Rows[0];
            Assert.Equal(7L, myRow["i"]);
            Assert.Equal("茶叶", myRow["s"]);
            Assert.Equal(new byte[] { 1, 2, 3 }, myRow["b"]);
            // The time 8:30:15 is 30,615,000 ms. datetime keeps time of day in three-hundredths of
            // a second, 9,184,500 here, which is a whole number, so the value comes back equal.
            Assert.Equal(new DateTime(2026, 12, 13, 8, 30, 15), myRow["d"]);
            Assert.Equal(1.25, myRow["f"]);
            // Plain text on the same helper after a procedure.
            Assert.True(myDb.ExecuteSql("DELETE FROM Kinds"), myDb.strErrMessage);
        }

        [Fact]
        public void FailuresGiveFalseOrMinusOneAndMessage()
        {
            IDBOP myDb = NewDb();
            Assert.False(myDb.ExecuteSql("INSERT INTO NoSuchTable VALUES (1)"));
            Assert.Contains("NoSuchTable", myDb.strErrMessage);
            Assert.Equal(-1, myDb.GetExecuteRows("DELETE FROM NoSuchTable"));
            // -1 is expected on failure for a query as well as for a non-query.
            Assert.Equal(-1, myDb.GetExecuteRows("SELECT * FROM NoSuchTable"));
            myDb.SetProcName("NoSuchProc");
            Assert.False(myDb.ExecProc(false));
            Assert.Contains("NoSuchProc", myDb.strErrMessage);
        }

        [Fact]
        public void RolledBackInsertLeavesNoRow()
        {
            IDBOP myDb = NewDb();
            myDb.ExecuteSql("CREATE TABLE RolledBack (Id INT)");
            myDb.OpenTran();
            Assert.True(myDb.BindTran("INSERT INTO RolledBack VALUES (1)"));
            myDb.RollBack();
            // The count runs on the same helper after RollBack and must find no row.
            Assert.Equal(0, myDb.GetZeroRowData("SELECT COUNT(*) FROM RolledBack"));
        }

        [Fact]
        public void TransactionCallsNeedOpenConnectionAndTransaction()
        {
            IDBOP myDb = NewDb();
            Assert.False(myDb.BindTran("SELECT 1"));
            Assert.False(myDb.SubmitTran());
            myDb.RollBack();
            // On a fresh helper, each of the three calls is expected to append the same message,
            // so it appears three times in a row: the text grows rather than being replaced.
            Assert.Equal("数据连接已经关闭！数据连接已经关闭！数据连接已经关闭！", myDb.strErrMessage);
            myDb.SetProcText("SELECT 1");
            Assert.False(myDb.BindTran("SELECT 1"));
            myDb.RollBack();
            myDb.SetProcText("SELECT 1");
            Assert.False(myDb.SubmitTran());
            // After SetProcText, with no OpenTran, the three calls are expected to add a second
            // message three times, after whatever the text held before.
            Assert.EndsWith("事务还未定义事务还未定义事务还未定义", myDb.strErrMessage);
        }

        [Fact]
        public void CountedSelectReleasesConnection()
        {
            // One pooled connection: a counted SELECT that kept it would starve the next helper.
            string strOne = strConnText + ";Max Pool Size=1;Connect Timeout=3";
            // Connect Timeout=3 makes the second call fail within about three seconds, rather than
            // the default fifteen, if the first call kept the only pooled connection.
            Assert.Equal(1, MyDBOP.GetObject(strOne, "SQL").GetExecuteRows("SELECT 1"));
            Assert.Equal(1, MyDBOP.GetObject(strOne, "SQL").GetExecuteRows("SELECT 1"));
        }
    }
}
