/*
 * Wraps one OLE DB connection and one reusable command behind IDBOP, giving query, non-query,
 * transaction and stored-procedure calls that open the connection on demand and mostly close it
 * when done. The command object is shared state: SetProcText or SetProcName fill it,
 * AddInProcParam appends parameters, and ExecProc runs it and clears them, so calls must come in
 * that order. A transaction runs OpenTran, any number of BindTran calls, then SubmitTran or
 * RollBack. Most execution failures are appended to an error string and reported through return
 * values, but ExecCommText, ExecProc() and GetZeroRowData let Fill exceptions reach the caller.
 */
using System;
using System.Data.OleDb;
using System.Data;

namespace DBOp
{
    class DBOPOleDb: IDBOP    
    {
        //实现的接口
        protected OleDbConnection myConn;
        /// <summary>
        /// The single command reused by every method; its Connection, CommandType, CommandText,
        /// Transaction and Parameters persist from one call to the next, so each method sets what
        /// it needs before executing.
        /// </summary>
        private OleDbCommand myComm;
        /// <summary>
        /// Set only by OpenTran and never reset here; BindTran, SubmitTran and RollBack test it for
        /// null to tell that no transaction was begun.
        /// </summary>
        private OleDbTransaction myTran;
        /// <summary>
        /// Each failure appends to this text and nothing in the class clears it, so strErrMessage
        /// returns every message since construction, run together without separators.
        /// </summary>
        private string strErr = "";
        private string strConnText = "";
        //构造函数
        public DBOPOleDb(string strConnText)
        {
            // Only stores the string; nothing is opened until OpenDB copies strConn into the
            // connection.
            strConn = strConnText;
            myConn = new OleDbConnection();
            myComm = new OleDbCommand();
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
            // Opens only from Closed; a connection already left open, for example by SetProcName,
            // carries the transaction instead.
            if (myConn.State == ConnectionState.Closed)
            {
                OpenDB();
            }
            // The command is bound to both the connection and the transaction here, so BindTran
            // can execute without setting either.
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
            // Does not open anything itself: OpenTran must have run first, otherwise this returns
            // false and records a message.
            if(myConn.State == ConnectionState.Closed)
             {
                 strErr += "数据连接已经关闭！" ;
                 return false;
             }
            if(myTran == null)
            {
                strErr += "事务还未定义";
                return false;
            }
            try
            {
                myComm.CommandType = CommandType.Text;
                myComm.CommandText = strSql;
                // The statement runs inside myTran and the connection stays open, so further
                // BindTran calls join the same transaction until SubmitTran or RollBack.
                myComm.ExecuteNonQuery();
            }
            catch ( Exception ex )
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
                // With the connection open but no transaction begun, the connection is closed
                // before false is returned.
                ColsedDB();
                return false;
            }
            try
            {
                myTran.Commit();
            }
            catch (Exception ex)
            {
                strErr += ex.Message;
                return false;
            }
            // Closing happens only on this success path; when Commit throws, false is returned
            // with the connection still open.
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
                return ;
            }
            if (myTran == null)
            {
                strErr += "事务还未定义";
                ColsedDB();
                return ;
            }
            try
            {
                myTran.Rollback();
            }
            catch (Exception ex)
            {
                // Rollback failures are recorded, not thrown, so the caller learns of them only
                // through strErrMessage.
                strErr += ex.Message ;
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
        public void OpenDB()
        {
            // Also reopens a Broken connection. Open is not wrapped in try, so a bad connection
            // string throws to whichever method called OpenDB.
            if (myConn.State == ConnectionState.Closed || myConn.State == ConnectionState.Broken)
            {
                // Reassigned on every open, so a change to strConn takes effect the next time the
                // connection is opened.
                myConn.ConnectionString = strConn;
                myConn.Open();
            }

        }
        //关闭连接
        public void ColsedDB()
        {
            // Runs only when the connection is open, so calling this twice or on a never-opened
            // connection does nothing.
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
            DataTable myDataTable = new DataTable();
            OpenDB(); 
            // The adapter uses the connection opened just above; the finally closes it whether or
            // not Fill throws, and a Fill exception goes to the caller rather than into strErr.
            OleDbDataAdapter myData = new OleDbDataAdapter(strCommText, myConn);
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
            // Only prepares the command and leaves the connection open, so ExecProc can run it
            // without another OpenDB.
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
            myComm.CommandType = CommandType.StoredProcedure ;
            myComm.CommandText = strProcName ;
        }
        //增加存储过程参数
        public void AddInProcParam(string strParamName,DBOPDbType dbType,object obValues)
        {
            // Parameters pile up on the shared command until an ExecProc overload clears them; OLE
            // DB binds them by position, so add them in the order the statement or procedure
            // expects.
            myComm.Parameters.Add(strParamName, ConvertCommDbType(dbType)).Value = obValues;
        }
        //执行，将执行结果返回到表中
        public DataTable ExecProc()
        {
           
            DataTable myDataTable = new DataTable();
            // No OpenDB call here: it relies on SetProcText or SetProcName having opened the
            // connection and set the command text.
            OleDbDataAdapter myData = new OleDbDataAdapter(myComm);
            try
            {
                myData.Fill(myDataTable);
            }
            finally
            {
                myComm.Parameters.Clear();
                ColsedDB();
            }
            return myDataTable ;
        }
        //执行，不返回数据
        public bool ExecProc(bool bBindTrain )
        {
            // Returns false and records the message on failure; with bBindTrain true the
            // connection stays open so the call can join a transaction begun by OpenTran.
            bool  bFlag =false;
            try
            {
                myComm.ExecuteNonQuery();
                bFlag = true;
            }
            catch( Exception ex )
            {
                strErr += ex.Message ;
            }
            if(!bBindTrain )
            {
                ColsedDB();
            }
            // Cleared on success and failure alike, so parameters never leak into the next
            // procedure call.
            myComm.Parameters.Clear();
            return bFlag;
        }
        /// <summary>
        /// 执行参数不带行数返回
        /// </summary>
        /// <param name="strSql">sql语句</param>
        /// <returns></returns>
        public bool ExecuteSql(string strSql)
        {
            // An execution error yields false with its message appended, and the connection is
            // closed either way; only a failure inside OpenDB escapes as an exception.
            bool bFlag = false;
            OpenDB();
            try
            {
                myComm.Connection = myConn;
                myComm.CommandType = CommandType.Text;
                myComm.CommandText = strSql;
                myComm.ExecuteNonQuery();
                bFlag = true;
            }
            catch( Exception ex )
            {
                strErr += ex.Message ;
            }
            ColsedDB();
            return bFlag ;
        }
        /// <summary>
        /// 转换类型
        /// </summary>
        /// <param name="dbType"></param>
        /// <returns></returns>
        private static OleDbType   ConvertCommDbType(DBOPDbType dbType)
        {
           // Starts as Empty, which is what Cursor, the one DBOPDbType member without a case,
           // returns; for example Date maps to DBTimeStamp and Float to Double.
           OleDbType cType = OleDbType.Empty ;
           
           switch (dbType)
           {
               case DBOPDbType.String :
                   cType = OleDbType.VarChar ;
                    break;

               case DBOPDbType.Integer :
                    cType = OleDbType.Integer ;
                    break;
                case DBOPDbType.Binary:
                    cType = OleDbType.VarBinary;
                    break;
                case DBOPDbType.Date:
                    cType = OleDbType.DBTimeStamp ;
                    break  ;
                case DBOPDbType.Float :
                    cType = OleDbType.Double ;
                    break;
           }
           return cType;
        }

        //获得行数
        public int GetZeroRowData(string strCommText)
        {
            // Example: for "SELECT COUNT(*) FROM T" returning the single cell 42, the result is
            // 42.
            int nValues = 0;
            DataTable myDataTable = new DataTable();
            OpenDB();
            OleDbDataAdapter myData = new OleDbDataAdapter(strCommText, myConn);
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
                // Reads the first cell of the first row; no row or a null value gives 0, and a
                // non-integer value makes int.Parse throw.
                nValues = int.Parse(myDataTable.Rows[0][0].ToString());
            }
            return nValues;
        }
        //更新行数
        public int GetExecuteRows(string strSql)
        {
            OpenDB();
            int nRows = 0;
            // Only a statement that begins with SELECT is filled and counted as rows; any other,
            // such as an INSERT ... SELECT, is executed.
            if (strSql.Trim().ToUpper().StartsWith("SELECT"))
            {
                // A SELECT that brings back 3 rows into the first table gives 3; a failure to fill
                // gives -1.
                DataSet myDataSet = new DataSet();
                try
                {
                    OleDbDataAdapter myData = new OleDbDataAdapter(strSql, myConn);
                    myData.Fill(myDataSet);
                    nRows = myDataSet.Tables[0].Rows.Count;
                }
                catch (Exception ex)
                {
                    strErr += ex.Message;
                    nRows = -1;
                }
            }
            else
            {
                try
                {
                    myComm.Connection = myConn;
                    myComm.CommandType = CommandType.Text;
                    myComm.CommandText = strSql;
                    // Gives the provider's affected-row count, for example 5 for an UPDATE
                    // touching five rows; -1 is assigned on failure.
                    nRows = myComm.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    strErr += ex.Message;
                    // After a failed non-SELECT statement, straight single and double quotes
                    // anywhere in the accumulated error text, earlier messages included, become
                    // full-width quotes.
                    strErr = strErr.Replace("'", "＇");
                    strErr = strErr.Replace("\"", "＂");
                    nRows = -1;
                }
            }
            // Both branches reach this close, failures included.
            ColsedDB();
            return nRows;
        }
    }
    
}
