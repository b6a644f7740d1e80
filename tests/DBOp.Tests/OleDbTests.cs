/*
 * Runs the kinds of checks SqlTests runs, this time through DBOPOleDb: statement results and row
 * counts, a committed transaction, and two runs of a stored procedure on one helper followed by
 * plain text. This class shares the Server collection fixture with SqlTests, and with it the
 * database file, so its table names must differ from those in SqlTests.
 */
using System;
using System.Data;
using Xunit;

namespace DBOp.Tests
{
    // Statements, transactions and procedures through DBOPOleDb and the OLE DB stand-in, on the
    // SQL Server stand-in.
    [Collection("Server")]
    public class OleDbTests
    {
        private readonly string strConnText;

        public OleDbTests(ServerFixture myServer)
        {
            // The fixture's string has no Provider key, so one is put in front, as an OLE DB
            // connection string needs.
            strConnText = "Provider=SQLOLEDB;" + myServer.strConnText;
        }

        private IDBOP NewDb()
        {
            return MyDBOP.GetObject(strConnText, "OLEDB");
        }

        [Fact]
        public void StatementsAndQueries()
        {
            IDBOP myDb = NewDb();
            Assert.True(myDb.ExecuteSql("CREATE TABLE OleItems (Id INT, Name NVARCHAR(20))"));
            Assert.Equal(2, myDb.GetExecuteRows("INSERT INTO OleItems VALUES (1, 'a'), (2, 'b')"));
            // For a SELECT, GetExecuteRows is expected to give the number of rows read, here the
            // one row with Id 2.
            Assert.Equal(1, myDb.GetExecuteRows("SELECT Id FROM OleItems WHERE Id = 2"));
            // Copies rows 1 and 2 as Ids 3 and 4, so two rows are counted here and COUNT(*) below
            // gives 4.
            Assert.Equal(2, myDb.GetExecuteRows("INSERT INTO OleItems SELECT Id + 2, Name FROM OleItems"));
            Assert.Equal("b", myDb.ExecCommText("SELECT Name FROM OleItems WHERE Id = 2").Rows[0]["Name"]);
            Assert.Equal(4, myDb.GetZeroRowData("SELECT COUNT(*) FROM OleItems"));
            Assert.Equal("", myDb.strErrMessage);
        }

        [Fact]
        public void TransactionIsCommitted()
        {
            IDBOP myDb = NewDb();
            myDb.ExecuteSql("CREATE TABLE OleCommitted (Id INT)");
            myDb.OpenTran();
            Assert.True(myDb.BindTran("INSERT INTO OleCommitted VALUES (1)"));
            myDb.SetProcText("INSERT INTO OleCommitted VALUES (@Id)");
            myDb.AddInProcParam("@Id", DBOPDbType.Integer, 2);
            Assert.True(myDb.ExecProc(true));
            Assert.True(myDb.SubmitTran());
            // A new helper, with its own connection, must see both rows, which holds only if
            // SubmitTran committed.
            Assert.Equal(2, NewDb().GetZeroRowData("SELECT COUNT(*) FROM OleCommitted"));
        }

        [Fact]
        public void ProcedureRunsTwiceOnOneHelper()
        {
            IDBOP myDb = NewDb();
            myDb.ExecuteSql("CREATE TABLE OleGoods (Id INT, Name VARCHAR(20), Made DATETIME, Data IMAGE, Price FLOAT)");
            myDb.ExecuteSql("CREATE PROCEDURE OleGoodsAdd @Id INT, @Name VARCHAR(20), @Made DATETIME, @Data IMAGE, @Price FLOAT AS " +
                "INSERT INTO OleGoods VALUES (@Id, @Name, @Made, @Data, @Price)");
            myDb.ExecuteSql("CREATE PROCEDURE OleGoodsGet @Id INT AS SELECT Name, Made, Data, Price FROM OleGoods WHERE Id = @Id");
            for (int i = 1; i <= 2; i++)
            {
                myDb.SetProcName("OleGoodsAdd");
                myDb.AddInProcParam("@Id", DBOPDbType.Integer, i);
                myDb.AddInProcParam("@Name", DBOPDbType.String, "Tea" + i);
                myDb.AddInProcParam("@Made", DBOPDbType.Date, new DateTime(2026, 12, i));
                myDb.AddInProcParam("@Data", DBOPDbType.Binary, new byte[] { (byte)i });
                myDb.AddInProcParam("@Price", DBOPDbType.Cursor, 2.5 * i);
                Assert.True(myDb.ExecProc(false), myDb.strErrMessage);
            }
            myDb.SetProcName("OleGoodsGet");
            myDb.AddInProcParam("@Id", DBOPDbType.Integer, 2);
            DataRow myRow = myDb.ExecProc().Rows[0];
            Assert.Equal("Tea2", myRow["Name"]);
            Assert.Equal(new DateTime(2026, 12, 2), myRow["Made"]);
            Assert.Equal(new byte[] { 2 }, myRow["Data"]);
            Assert.Equal(5.0, myRow["Price"]);
            // Plain text on the same helper after a procedure.
            Assert.True(myDb.ExecuteSql("DELETE FROM OleGoods"), myDb.strErrMessage);
        }
    }
}
