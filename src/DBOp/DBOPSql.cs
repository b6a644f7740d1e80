/*
 * Implements IDBOP over System.Data.SqlClient with the same flow as the OLE DB variant: each
 * method opens the connection on demand through OpenDB and mostly closes it through ColsedDB. One
 * SqlCommand lives as long as the object, so procedure calls go SetProcName or SetProcText, then
 * AddInProcParam, then ExecProc, and transactions go OpenTran, BindTran, then SubmitTran or
 * RollBack. Execution errors are mostly appended to strErr and reported by return values, while
 * Fill errors in ExecCommText, ExecProc() and GetZeroRowData propagate to the caller.
 */
using System;
using System.Data.SqlClient ;
using System.Data;

namespace DBOp
{
    class DBOPSql : IDBOP 
    {
        private SqlConnection myConn;
        /// <summary>
        /// Shared by every method, so command text, type, transaction and parameters carry over
        /// between calls unless the next method overwrites them.
        /// </summary>
        private SqlCommand myComm;
        /// <summary>
        /// Non-null only after OpenTran; the transaction methods refuse to run while it is null.
        /// </summary>
        private SqlTransaction myTran;
        private string strConnText = "";
        /// <summary>
        /// Grows with each failure and is never cleared in this class; strErrMessage returns the
        /// whole concatenation.
        /// </summary>
        private string strErr = "";
        //构造函数
        public DBOPSql(string strConnText)
        {
            strConn = strConnText;
            myConn = new SqlConnection();
            myComm = new SqlCommand();
        }
        //连接字符串
        public string strConn
        {
            get
            {
                return strConnText;
            }
            set
            {
                strConnText = value;
            }
        }
        /// <summary>
        /// 打开事务
        /// </summary>
        public void OpenTran()
        {
            if (myConn.State == ConnectionState.Closed)
            {
                OpenDB();
            }
            // ReadCommitted transaction; attaching it to the shared command lets later BindTran
            // and ExecProc(true) calls run inside it.
            myTran = myConn.BeginTransaction(IsolationLevel.ReadCommitted);
            myComm.Connection = myConn;
            myComm.Transaction = myTran;
        }
        /// <summary>
        /// 数据插入更新到数据库
        /// </summary>
        /// <param name="strSql">sql语句</param>
        /// <returns>成功为真，失败为假</returns>
        public bool BindTran(string strSql)
        {
            // The connection must already be open from OpenTran; this method never opens one.
            if (myConn.State == ConnectionState.Closed)
            {
                strErr += "数据连接已经关闭！";
                return false;
            }
            if (myTran == null)
            {
                strErr += "事务还未定义";
                return false;
            }
            try
            {
                myComm.CommandType = CommandType.Text;
                myComm.CommandText = strSql;
                // Executes within the open transaction; nothing is committed until SubmitTran.
                myComm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                strErr += ex.Message;
                return false;
            }
            return true;
        }
        /// <summary>
        /// 事务提交（确实要保存到数据库）
        /// </summary>
        /// <returns>成功为真，失败为假</returns>
        public bool SubmitTran()
        {
            if (myConn.State == ConnectionState.Closed)
            {
                strErr += "数据连接已经关闭！";
                return false;
            }
            if (myTran == null)
            {
                strErr += "事务还未定义";
                // No transaction exists, so the open connection is closed before failing.
                ColsedDB();
                return false;
            }
            try
            {
                // On success the connection is closed below; if Commit throws, false is returned
                // and the connection stays open.
                myTran.Commit();
            }
            catch (Exception ex)
            {
                strErr += ex.Message;
                return false;
            }
            ColsedDB();
            return true;
        }
        /// <summary>
        /// 数据还原回滚
        /// </summary>
        public void RollBack()
        {
            if (myConn.State == ConnectionState.Closed)
            {
                strErr += "数据连接已经关闭！";
                return;
            }
            if (myTran == null)
            {
                strErr += "事务还未定义";
                ColsedDB();
                
                return;
            }
            try
            {
                // A failed rollback only appends to strErr.
                myTran.Rollback();
            }
            catch (Exception ex)
            {
                strErr += ex.Message;
            }
        }

        //错误信息
        public string strErrMessage
        {
            get
            {
                return strErr;
            }
        }

        //打开连接
        public void  OpenDB()
        {
            // Copies strConn into the connection on each open, so a changed strConn is used from
            // the next open onward; Open exceptions are not caught.
            if (myConn.State == ConnectionState.Closed || myConn.State == ConnectionState.Broken)
            {
                myConn.ConnectionString = strConn;
                myConn.Open();
            }
        }      
        //关闭连接
        public void ColsedDB()
        {
            // Skips Close and Dispose when already Closed or Broken, so repeated calls are
            // harmless.
            if (myConn.State != ConnectionState.Closed && myConn.State != ConnectionState.Broken)
            {
                myConn.Close();
                myConn.Dispose();
            }
        }
        /// <summary>
        /// 获得sql语言的Datatable
        /// </summary>
        /// <param name="strCommText">sql语句</param>
        /// <returns>返回正确数据集</returns>
        public DataTable ExecCommText(string strCommText)
        {
            DataTable  myDataTable = new DataTable();
            OpenDB();
            // Filled on the open connection; the finally closes it even when Fill throws, and that
            // exception is passed to the caller.
            SqlDataAdapter myData = new SqlDataAdapter(strCommText, myConn);
            try
            {
                myData.Fill(myDataTable);
            }
            finally
            {
                ColsedDB();
            }
            return myDataTable;
        }

        //设置存储过程名字,没有执行
        public void SetProcText(string strSql)
        {
             // Prepares a text command and leaves the connection open for ExecProc.
             OpenDB();
             myComm.Connection = myConn;
             myComm.CommandType = CommandType.Text;
             myComm.CommandText = strSql;
        }
        //存储过程
        public void SetProcName(string strProcName)
        {
            OpenDB();
            myComm.Connection = myConn;
            // CommandText is the procedure name, and SqlClient matches parameters to it by the
            // names given to AddInProcParam.
            myComm.CommandType = CommandType.StoredProcedure ;
            myComm.CommandText = strProcName;
           
        }
        //增加存储过程参数
        public void AddInProcParam(string strParamName,DBOPDbType dbType,object obValues)
        {
             // Appends to the shared parameter list, which only ExecProc clears.
             myComm.Parameters.Add( strParamName, ConvertCommDbType(dbType)).Value = obValues;
        }
        //执行，将执行结果返回到表中
        public DataTable ExecProc()
        {
            DataTable myDataTable = new DataTable();
            // Runs the command exactly as SetProcText or SetProcName left it, on the connection
            // they opened.
            SqlDataAdapter myData = new SqlDataAdapter(myComm);
            try
            {
                myData.Fill(myDataTable );
            }
            finally
            {
                // Parameters are cleared after each run, failed or not, so the next procedure
                // starts with an empty list.
                myComm.Parameters.Clear();
                ColsedDB();
            }
            return myDataTable;   
        }
        //执行，不返回数据
        public bool ExecProc(bool bBindTrain )
        {
             // bBindTrain true keeps the connection open for a surrounding transaction; false
             // closes it after the call.
             bool  bFlag =false;
            try
            {
                myComm.ExecuteNonQuery();
                bFlag = true;
            }
            catch (Exception ex)
            {
                strErr += ex.Message;
            }
            if (!bBindTrain)
            {
                ColsedDB();
            }
            // Cleared whatever the outcome so the next call starts with no parameters.
            myComm.Parameters.Clear();
             return bFlag ;
        }

        //类型转换
        public static SqlDbType ConvertCommDbType(DBOPDbType dbType)
        {
            // BigInt is what Cursor, which has no case, returns; String maps to NVarChar and
            // Binary to Image.
            SqlDbType cType = SqlDbType.BigInt;
            switch (dbType )
            {
                case DBOPDbType.String:
                    cType = SqlDbType.NVarChar;
                    break;
                case DBOPDbType.Integer:
                    cType = SqlDbType.Int ;
                    break;
                case DBOPDbType.Binary:
                    cType = SqlDbType.Image;
                    break;
                case DBOPDbType.Date:
                    cType = SqlDbType.DateTime ;
                    break  ;
                case DBOPDbType.Float:
                    cType = SqlDbType.Float ;
                    break;
            }
            return cType;
        }

        /// <summary>
        /// 执行参数不带行数返回
        /// </summary>
        /// <param name="strSql">sql语句</param>
        /// <returns></returns>
        public bool ExecuteSql(string strSql)
        {
            // Returns false on an execution error, with the message appended; the connection is
            // closed after either outcome.
            bool bFlag =false;
            OpenDB();
            try
            {
                myComm.Connection = myConn;
                myComm.CommandType = CommandType.Text;
                myComm.CommandText = strSql;
                myComm.ExecuteNonQuery();
                bFlag = true;
            }
            catch (Exception ex)
            {
                strErr += ex.Message;
            }
            ColsedDB();
            return bFlag ;
        }
        //获得行数
        public int GetZeroRowData(string strCommText)
        {
            int nValues = 0;
            DataTable myDataTable = new DataTable();
            OpenDB();
            SqlDataAdapter myData = new SqlDataAdapter(strCommText, myConn);
            try
            {
                myData.Fill(myDataTable);
            }
            finally
            {
                ColsedDB();
            }
            if (myDataTable.Rows.Count > 0 && myDataTable.Rows[0][0] != DBNull.Value)
            {
                // Example: "SELECT MAX(Id) FROM T" returning 17 gives 17; an empty result or a
                // null cell leaves 0.
                nValues = int.Parse(myDataTable.Rows[0][0].ToString());
            }
            return nValues;
        }
        //更新行数
        public int GetExecuteRows(string strSql)
        {
            OpenDB();
            int nRows = 0;
            // Leading spaces are trimmed and case ignored, so "  select * from T" is counted as
            // rows while an UPDATE goes to ExecuteNonQuery.
            if (strSql.Trim().ToUpper().StartsWith("SELECT"))
            {
                DataSet myDataSet = new DataSet();
                try
                {
                    SqlDataAdapter myData = new SqlDataAdapter(strSql, myConn);
                    myData.Fill(myDataSet);
                    nRows = myDataSet.Tables[0].Rows.Count;
                }
                catch (Exception ex)
                {
                    strErr += ex.Message;
                    nRows = -1;
                }
                // Each branch closes the connection and returns on its own, failures included.
                ColsedDB();
                return nRows;
            }
            else
            {
                try
                {
                    myComm.Connection = myConn;
                    myComm.CommandType = CommandType.Text;
                    myComm.CommandText = strSql;
                    nRows = myComm.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    strErr += ex.Message;
                    // Quotes in the whole accumulated error text, not only the new message, are
                    // replaced with full-width quotes.
                    strErr = strErr.Replace("'", "＇");
                    strErr = strErr.Replace("\"", "＂");
                    nRows = -1;
                }
                ColsedDB();
                return nRows;
            }
        }
    }
}
