/*
 OLE DB stand-in for DBOp, not OLE DB: the System.Data.OleDb types that DBOPOleDb calls, with only
 * the members it calls. src/DBOp.csproj compiles them into DBOp where the OS is not Windows, since
 * Mono has no OLE DB. They serve the SQL Server provider, a connection string such as
 * Provider=SQLOLEDB;Data Source=127.0.0.1,1433;User ID=sa;Password=sa;Initial Catalog=DBOp,
 * by handing the work on to System.Data.SqlClient: the Provider key is dropped. */
using System.Data.Common;
using System.Data.SqlClient;

namespace System.Data.OleDb
{
    //每个值就是对应的 SqlDbType；Empty 由参数值决定类型
    internal enum OleDbType
    {
        /// <summary>
        /// Real OleDbType values are OLE DB type codes, with Empty as 0; these are SqlDbType
        /// numbers and Empty is -1, so an int cast gives other numbers than System.Data.OleDb.
        /// </summary>
        Empty = -1,
        Integer = SqlDbType.Int,
        VarChar = SqlDbType.VarChar,
        VarBinary = SqlDbType.VarBinary,
        DBTimeStamp = SqlDbType.DateTime,
        Double = SqlDbType.Float,
    }

    internal class OleDbConnection : IDisposable
    {
        internal SqlConnection mySql = new SqlConnection();

        public string ConnectionString { get; set; }

        public ConnectionState State
        {
            get { return mySql.State; }
        }

        //去掉 Provider，其余交给 SqlClient；Dispose 之后也可再打开
        public void Open()
        {
            DbConnectionStringBuilder myBuilder = new DbConnectionStringBuilder();
            myBuilder.ConnectionString = ConnectionString;
            myBuilder.Remove("Provider");
            mySql.ConnectionString = myBuilder.ConnectionString;
            mySql.Open();
        }

        public void Close()
        {
            mySql.Close();
        }

        public void Dispose()
        {
            mySql.Dispose();
        }

        public OleDbTransaction BeginTransaction(IsolationLevel isoLevel)
        {
            return new OleDbTransaction { mySql = mySql.BeginTransaction(isoLevel) };
        }
    }

    internal class OleDbTransaction
    {
        internal SqlTransaction mySql;

        public void Commit()
        {
            mySql.Commit();
        }

        public void Rollback()
        {
            mySql.Rollback();
        }
    }

    internal class OleDbCommand
    {
        internal SqlCommand mySql = new SqlCommand();

        public OleDbCommand()
        {
            Parameters = new OleDbParameterCollection { mySql = mySql.Parameters };
        }

        /// <summary>
        /// This property is set-only here, and setting it to null throws, while the real
        /// OleDbCommand.Connection can be read and set to null.
        /// </summary>
        public OleDbConnection Connection
        {
            set { mySql.Connection = value.mySql; }
        }

        public OleDbTransaction Transaction
        {
            set { mySql.Transaction = value.mySql; }
        }

        public string CommandText
        {
            set { mySql.CommandText = value; }
        }

        public CommandType CommandType
        {
            set { mySql.CommandType = value; }
        }

        public OleDbParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            return mySql.ExecuteNonQuery();
        }
    }

    internal class OleDbParameterCollection
    {
        internal SqlParameterCollection mySql;

        /// <summary>
        /// Gives a SqlParameter, where the real collection gives an OleDbParameter.
        /// </summary>
        public SqlParameter Add(string strName, OleDbType dbType)
        {
            SqlParameter myParam = mySql.Add(new SqlParameter { ParameterName = strName });
            if (dbType != OleDbType.Empty)
            {
                myParam.SqlDbType = (SqlDbType)dbType;
            }
            return myParam;
        }

        public void Clear()
        {
            mySql.Clear();
        }
    }

    internal class OleDbDataAdapter
    {
        private SqlDataAdapter mySql;

        public OleDbDataAdapter(string strSql, OleDbConnection myConn)
        {
            mySql = new SqlDataAdapter(strSql, myConn.mySql);
        }

        public OleDbDataAdapter(OleDbCommand myComm)
        {
            mySql = new SqlDataAdapter(myComm.mySql);
        }

        public int Fill(DataTable myTable)
        {
            return mySql.Fill(myTable);
        }

        public int Fill(DataSet mySet)
        {
            return mySql.Fill(mySet);
        }
    }
}
