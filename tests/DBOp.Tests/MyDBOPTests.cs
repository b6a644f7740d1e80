/*
 * Checks that MyDBOP.GetObject returns DBOPSql for the type "SQL" and DBOPOleDb for "OLEDB", and
 * that the helper's strConn is the connection string passed in, or the one set on MyDBOP
 * beforehand.
 */
using Xunit;

namespace DBOp.Tests
{
    // MyDBOP picks the helper; nothing connects here.
    public class MyDBOPTests
    {
        private const string strConnText = "data source=127.0.0.1,1433;User ID=sa;pwd=sa;Initial Catalog=DBOp";

        [Fact]
        public void SqlTypeGivesSqlHelper()
        {
            IDBOP myDb = MyDBOP.GetObject(strConnText, "SQL");
            Assert.IsType<DBOPSql>(myDb);
            Assert.Equal(strConnText, myDb.strConn);
        }

        [Fact]
        public void OtherTypeGivesOleDbHelper()
        {
            IDBOP myDb = MyDBOP.GetObject("Provider=SQLOLEDB;" + strConnText, "OLEDB");
            Assert.IsType<DBOPOleDb>(myDb);
            Assert.Equal("Provider=SQLOLEDB;" + strConnText, myDb.strConn);
        }

        [Fact]
        public void OwnValuesAreUsedWhenSet()
        {
            // strType and strConn are static, so these values stay set for any later code in the
            // same process.
            MyDBOP.strType = "SQL";
            MyDBOP.strConn = strConnText;
            IDBOP myDb = MyDBOP.GetObject();
            Assert.IsType<DBOPSql>(myDb);
            Assert.Equal(strConnText, myDb.strConn);
        }
    }
}
