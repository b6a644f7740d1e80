/*
 * Declares the provider-neutral parameter type tags and the IDBOP contract that DBOPSql and
 * DBOPOleDb both implement, so callers obtained through MyDBOP never touch provider classes.
 */
using System;
using System.Data;

namespace DBOp
{
    public enum DBOPDbType
    {
        Integer,
        String,
        Binary,
        Date,
        Float,
        /// <summary>
        /// Neither ConvertCommDbType has a case for Cursor, so it receives that method's default
        /// type.
        /// </summary>
        Cursor,
    }

    //数据库接口
    public interface IDBOP
    {
        string strConn { get;set;}
        string strErrMessage { get;}
        void OpenDB();
        void ColsedDB();

        //基本操作
        DataTable ExecCommText(string strCommText);
        bool ExecuteSql(string strSql);
        int GetZeroRowData(string strCommText);
        int GetExecuteRows(string strCommText);

        //事务
        void OpenTran();
        bool BindTran(string strCommText);
        bool SubmitTran();
        void RollBack();

        //存储过程
        void SetProcText(string strSql);
        void AddInProcParam(string strParamName, DBOPDbType dbType, object obValues);
        DataTable ExecProc();
        bool ExecProc(bool bBindTrain);
        void SetProcName(string strProcName);
    }
}
