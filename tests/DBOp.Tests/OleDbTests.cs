using System;
using System.Data;
using Xunit;

namespace DBOp.Tests
{
    // Job 5: jobs 2 to 4 through DBOPOleDb and the OLE DB stand-in, on the SQL Server stand-in.
    [Collection("Server")]
    public class OleDbTests
    {
        private readonly string strConnText;

        public OleDbTests(ServerFixture myServer)
        {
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
            Assert.True(myDb.ExecuteSql("CREATE TABLE Ole2 (Id INT, Name NVARCHAR(20))"));
            Assert.Equal(2, myDb.GetExecuteRows("INSERT INTO Ole2 VALUES (1, 'a'), (2, 'b')"));
            Assert.Equal(1, myDb.GetExecuteRows("SELECT Id FROM Ole2 WHERE Id = 2"));
            Assert.Equal(2, myDb.GetExecuteRows("INSERT INTO Ole2 SELECT Id + 2, Name FROM Ole2"));
            Assert.Equal("b", myDb.ExecCommText("SELECT Name FROM Ole2 WHERE Id = 2").Rows[0]["Name"]);
            Assert.Equal(4, myDb.GetZeroRowData("SELECT COUNT(*) FROM Ole2"));
            Assert.Equal("", myDb.strErrMessage);
        }

        [Fact]
        public void TransactionIsCommitted()
        {
            IDBOP myDb = NewDb();
            myDb.ExecuteSql("CREATE TABLE Ole3 (Id INT)");
            myDb.OpenTran();
            Assert.True(myDb.BindTran("INSERT INTO Ole3 VALUES (1)"));
            myDb.SetProcText("INSERT INTO Ole3 VALUES (@Id)");
            myDb.AddInProcParam("@Id", DBOPDbType.Integer, 2);
            Assert.True(myDb.ExecProc(true));
            Assert.True(myDb.SubmitTran());
            Assert.Equal(2, NewDb().GetZeroRowData("SELECT COUNT(*) FROM Ole3"));
        }

        [Fact]
        public void ProcedureRunsTwiceOnOneHelper()
        {
            IDBOP myDb = NewDb();
            myDb.ExecuteSql("CREATE TABLE Ole4 (Id INT, Name VARCHAR(20), Made DATETIME, Data IMAGE, Price FLOAT)");
            myDb.ExecuteSql("CREATE PROCEDURE Ole4Add @Id INT, @Name VARCHAR(20), @Made DATETIME, @Data IMAGE, @Price FLOAT AS " +
                "INSERT INTO Ole4 VALUES (@Id, @Name, @Made, @Data, @Price)");
            myDb.ExecuteSql("CREATE PROCEDURE Ole4Get @Id INT AS SELECT Name, Made, Data, Price FROM Ole4 WHERE Id = @Id");
            for (int i = 1; i <= 2; i++)
            {
                myDb.SetProcName("Ole4Add");
                myDb.AddInProcParam("@Id", DBOPDbType.Integer, i);
                myDb.AddInProcParam("@Name", DBOPDbType.String, "Tea" + i);
                myDb.AddInProcParam("@Made", DBOPDbType.Date, new DateTime(2026, 12, i));
                myDb.AddInProcParam("@Data", DBOPDbType.Binary, new byte[] { (byte)i });
                myDb.AddInProcParam("@Price", DBOPDbType.Cursor, 2.5 * i);
                Assert.True(myDb.ExecProc(false), myDb.strErrMessage);
            }
            myDb.SetProcName("Ole4Get");
            myDb.AddInProcParam("@Id", DBOPDbType.Integer, 2);
            DataRow myRow = myDb.ExecProc().Rows[0];
            Assert.Equal("Tea2", myRow["Name"]);
            Assert.Equal(new DateTime(2026, 12, 2), myRow["Made"]);
            Assert.Equal(new byte[] { 2 }, myRow["Data"]);
            Assert.Equal(5.0, myRow["Price"]);
            // Plain text on the same helper after a procedure.
            Assert.True(myDb.ExecuteSql("DELETE FROM Ole4"), myDb.strErrMessage);
        }
    }
}
