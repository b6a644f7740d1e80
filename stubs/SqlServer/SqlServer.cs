/*
 SQL Server stand-in for DBOp's tests and example, not SQL Server: a small TDS 7.4 server on
 * 127.0.0.1 that hands every statement to SQLite (Mono.Data.Sqlite), one SQLite connection per
 * client connection, all on one database file. It serves only what SqlClient sends for DBOPSql:
 * prelogin, login (no check), SQL batch, RPC, and begin/commit/rollback.
 * Start: mono SqlServer.exe <database file> [port, 1433 when none is given] */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal class SqlServer
    {
        //数据库文件
        private static string strDbFile;
        //结果中 nvarchar 列的排序规则
        private static readonly byte[] bCollation = { 9, 4, 0xd0, 0, 0x34 };
        private Stream myStream;
        private SqliteConnection myConn;
        private MemoryStream myReply = new MemoryStream();
        private BinaryWriter myOut;

        public static void Main(string[] args)
        {
            strDbFile = args[0];
            int nPort = args.Length > 1 ? int.Parse(args[1]) : 1433;
            using (SqliteConnection myDb = Open())
            {
                // 存储过程：SQLite 没有，由这张表保存
                new SqliteCommand("CREATE TABLE IF NOT EXISTS sys_procs (name TEXT PRIMARY KEY, body TEXT)", myDb).ExecuteNonQuery();
            }
            // Accepts connections on loopback only, unlike SQL Server, which can listen on other
            // addresses.
            TcpListener myListener = new TcpListener(IPAddress.Loopback, nPort);
            myListener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + nPort);
            while (true)
            {
                TcpClient myClient = myListener.AcceptTcpClient();
                new Thread(() => new SqlServer().Serve(myClient)) { IsBackground = true }.Start();
            }
        }

        private static SqliteConnection Open()
        {
            SqliteConnection myDb = new SqliteConnection("Data Source=" + strDbFile);
            myDb.Open();
            return myDb;
        }

        //一个客户连接：读请求，回复
        private void Serve(TcpClient myClient)
        {
            myStream = myClient.GetStream();
            myOut = new BinaryWriter(myReply);
            using (myConn = Open())
            {
                byte nType;
                byte[] bData;
                try
                {
                    while ((bData = Read(out nType)) != null)
                    {
                        Answer(nType, bData);
                        Send();
                    }
                }
                catch (IOException)
                {
                }
            }
            myClient.Close();
        }

        //读一个请求，各包的数据连在一起；连接关闭时为 null
        private byte[] Read(out byte nType)
        {
            MemoryStream myData = new MemoryStream();
            byte[] bHead = new byte[8];
            nType = 0;
            do
            {
                if (!ReadAll(bHead))
                {
                    return null;
                }
                byte[] bBody = new byte[(bHead[2] << 8 | bHead[3]) - 8];
                if (!ReadAll(bBody))
                {
                    return null;
                }
                myData.Write(bBody, 0, bBody.Length);
            } while ((bHead[1] & 1) == 0);
            nType = bHead[0];
            return myData.ToArray();
        }

        private bool ReadAll(byte[] bBuf)
        {
            for (int nPos = 0, nRead; nPos < bBuf.Length; nPos += nRead)
            {
                if ((nRead = myStream.Read(bBuf, nPos, bBuf.Length - nPos)) <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        //发送回复，按 4096 字节分包
        private void Send()
        {
            byte[] bData = myReply.ToArray();
            myReply.SetLength(0);
            int nPos = 0;
            byte nId = 1;
            do
            {
                int nLen = Math.Min(4088, bData.Length - nPos);
                byte bLast = (byte)(nPos + nLen == bData.Length ? 1 : 0);
                byte[] bHead = { 4, bLast, (byte)((nLen + 8) >> 8), (byte)(nLen + 8), 0, 0, nId++, 0 };
                myStream.Write(bHead, 0, 8);
                myStream.Write(bData, nPos, nLen);
                nPos += nLen;
            } while (nPos < bData.Length);
        }

        //按请求类型回复
        private void Answer(byte nType, byte[] bData)
        {
            if (nType == 0x12)
            {
                // PRELOGIN: VERSION, ENCRYPTION = 2 (不支持), INSTOPT, MARS
                myOut.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                    16, 0, 0, 0, 0, 0, 2, 0, 0 });
                return;
            }
            if (nType == 0x10)
            {
                // LOGIN7: 不检查用户和密码
                EnvChange(1, BVarChar(Path.GetFileNameWithoutExtension(strDbFile)), BVarChar(""));
                EnvChange(7, BVarByte(bCollation), BVarChar(""));
                Token(0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 });
                    w.Write(BVarChar("DBOp SqlServer stand-in")); w.Write(new byte[] { 1, 0, 0, 0 }); });
                // The packet size is reported as 4096, and Send splits replies at that size,
                // whatever size the client asked for.
                EnvChange(4, BVarChar("4096"), BVarChar("4096"));
                Done(0xFD, 0, 0, 0);
                return;
            }
            int nPos = BitConverter.ToInt32(bData, 0);
            if (nType == 0x0E)
            {
                // 事务：5 开始，7 提交，8 回滚
                int nReq = BitConverter.ToInt16(bData, nPos);
                try
                {
                    // The requested isolation level is never read, and any request other than 5 or
                    // 7 runs ROLLBACK. SQL Server applies the isolation level and has more kinds
                    // of request.
                    new SqliteCommand(nReq == 5 ? "BEGIN" : nReq == 7 ? "COMMIT" : "ROLLBACK", myConn).ExecuteNonQuery();
                }
                catch (SqliteException ex)
                {
                    Error(ex.Message, false);
                    return;
                }
                byte[] bTran = BVarByte(BitConverter.GetBytes(1L));
                EnvChange((byte)(nReq == 5 ? 8 : nReq == 7 ? 9 : 10), nReq == 5 ? bTran : BVarChar(""), nReq == 5 ? BVarChar("") : bTran);
                Done(0xFD, 0, 0, 0);
                return;
            }
            List<SqliteParameter> myParams = new List<SqliteParameter>();
            if (nType == 1)
            {
                string strSql = Encoding.Unicode.GetString(bData, nPos, bData.Length - nPos);
                // Unlike SQL Server, CREATE PROCEDURE is not compiled. The name and the text after
                // AS are stored, the parameter list is dropped, and the body later runs as SQLite
                // SQL with the call's named parameters.
                Match myProc = Regex.Match(strSql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+([\w.\[\]]+)[\s\S]*?\bAS\s+([\s\S]*)$", RegexOptions.IgnoreCase);
                if (myProc.Success)
                {
                    strSql = "INSERT INTO sys_procs (name, body) VALUES (@name, @body)";
                    myParams.Add(new SqliteParameter("@name", myProc.Groups[1].Value));
                    myParams.Add(new SqliteParameter("@body", myProc.Groups[2].Value));
                }
                Run(strSql, myParams, false);
                return;
            }
            // RPC: 过程名 (或 0xFFFF + 10，即 sp_executesql)，选项，然后参数
            int nNameLen = BitConverter.ToUInt16(bData, nPos);
            string strName = nNameLen == 0xFFFF ? null : Encoding.Unicode.GetString(bData, nPos + 2, nNameLen * 2);
            nPos += (strName == null ? 4 : 2 + nNameLen * 2) + 2;
            while (nPos < bData.Length)
            {
                string strParam = Encoding.Unicode.GetString(bData, nPos + 1, bData[nPos] * 2);
                nPos += 2 + bData[nPos] * 2;
                if (strParam != "" && myParams.Exists(p => p.ParameterName == strParam))
                {
                    Error("Parameter '" + strParam + "' was supplied multiple times.", true);
                    return;
                }
                myParams.Add(new SqliteParameter(strParam, ReadValue(bData, ref nPos)));
            }
            string strBody;
            if (strName == null)
            {
                // For sp_executesql, the statement and the parameter declaration string are taken
                // off the list, and the declarations are never checked against the values as SQL
                // Server would check them.
                strBody = (string)myParams[0].Value;
                myParams.RemoveRange(0, 2);
            }
            else
            {
                SqliteCommand myFind = new SqliteCommand("SELECT body FROM sys_procs WHERE name = @name", myConn);
                myFind.Parameters.Add(new SqliteParameter("@name", strName));
                strBody = myFind.ExecuteScalar() as string;
                if (strBody == null)
                {
                    Error("Could not find stored procedure '" + strName + "'.", true);
                    return;
                }
            }
            Run(strBody, myParams, true);
        }

        //读一个参数值 (TYPE_INFO 之后是值)
        private static object ReadValue(byte[] bData, ref int nPos)
        {
            byte nType = bData[nPos++];
            int nLen;
            if (nType == 0x26 || nType == 0x6D || nType == 0x6F)
            {
                nLen = bData[nPos + 1];
                nPos += 2 + nLen;
                if (nLen == 0)
                {
                    return DBNull.Value;
                }
                if (nType == 0x6D)
                {
                    return nLen == 8 ? BitConverter.ToDouble(bData, nPos - 8) : BitConverter.ToSingle(bData, nPos - 4);
                }
                if (nType == 0x6F)
                {
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bData, nPos - 8))
                        .AddMilliseconds(BitConverter.ToInt32(bData, nPos - 4) / 0.3);
                }
                return nLen == 8 ? BitConverter.ToInt64(bData, nPos - 8) : nLen == 4 ? BitConverter.ToInt32(bData, nPos - 4)
                    : nLen == 2 ? BitConverter.ToInt16(bData, nPos - 2) : bData[nPos - 1];
            }
            if (nType == 0x22)
            {
                nLen = BitConverter.ToInt32(bData, nPos + 4);
                nPos += 8;
            }
            else
            {
                // 0xE7 nvarchar 和 0xA7 varchar 带排序规则，0xA5 varbinary 不带
                nPos += nType == 0xA5 ? 2 : 7;
                nLen = BitConverter.ToUInt16(bData, nPos);
                nLen = nLen == 0xFFFF ? -1 : nLen;
                nPos += 2;
            }
            if (nLen < 0)
            {
                return DBNull.Value;
            }
            nPos += nLen;
            if (nType == 0xE7)
            {
                return Encoding.Unicode.GetString(bData, nPos - nLen, nLen);
            }
            if (nType == 0xA7)
            {
                // Decoded as code page 1252 whatever collation the client sent, where SQL Server
                // uses the collation's code page.
                return Encoding.GetEncoding(1252).GetString(bData, nPos - nLen, nLen);
            }
            byte[] bValue = new byte[nLen];
            Array.Copy(bData, nPos - nLen, bValue, 0, nLen);
            return bValue;
        }

        //执行语句，结果全部取自 SQLite；出错时回复 ERROR
        private void Run(string strSql, List<SqliteParameter> myParams, bool bRpc)
        {
            int nCount;
            try
            {
                SqliteCommand myComm = new SqliteCommand(strSql, myConn);
                myParams.ForEach(p => myComm.Parameters.Add(p));
                using (SqliteDataReader myReader = myComm.ExecuteReader())
                {
                    do
                    {
                        if (myReader.FieldCount > 0)
                        {
                            Rows(myReader, bRpc);
                        }
                    } while (myReader.NextResult());
                    myReader.Close();
                    nCount = myReader.RecordsAffected;
                }
            }
            catch (Exception ex)
            {
                myReply.SetLength(0);
                Error(ex.Message, bRpc);
                return;
            }
            if (bRpc)
            {
                myOut.Write((byte)0x79);
                myOut.Write(0);
            }
            Done((byte)(bRpc ? 0xFE : 0xFD), (short)(nCount >= 0 ? 0x10 : 0), 0, nCount);
        }

        //一个结果集：每列的类型取自 SQLite 给的第一个非空值
        private void Rows(SqliteDataReader myReader, bool bRpc)
        {
            int nCols = myReader.FieldCount;
            Type[] myTypes = new Type[nCols];
            for (int i = 0; i < nCols; i++)
            {
                myTypes[i] = myReader.GetFieldType(i);
            }
            List<object[]> myRows = new List<object[]>();
            while (myReader.Read())
            {
                object[] obRow = new object[nCols];
                myReader.GetValues(obRow);
                myRows.Add(obRow);
            }
            byte[] bTypes = new byte[nCols];
            myOut.Write((byte)0x81);
            myOut.Write((short)nCols);
            for (int i = 0; i < nCols; i++)
            {
                // Column types come from the values, not from the table: an INT column comes back
                // as bigint, so a DataRow holds a long, whereas SQL Server reports the declared
                // int.
                object[] obFirst = myRows.Find(r => !(r[i] is DBNull));
                bTypes[i] = TypeOf(obFirst == null ? myTypes[i] : obFirst[i].GetType());
                myOut.Write(0);
                myOut.Write((short)9);
                myOut.Write(bTypes[i]);
                if (bTypes[i] == 0xE7 || bTypes[i] == 0xA5)
                {
                    myOut.Write((short)8000);
                }
                else
                {
                    myOut.Write((byte)8);
                }
                if (bTypes[i] == 0xE7)
                {
                    myOut.Write(bCollation);
                }
                myOut.Write(BVarChar(myReader.GetName(i)));
            }
            foreach (object[] obRow in myRows)
            {
                myOut.Write((byte)0xD1);
                for (int i = 0; i < nCols; i++)
                {
                    WriteValue(bTypes[i], obRow[i]);
                }
            }
            Done((byte)(bRpc ? 0xFF : 0xFD), 0x11, 0xC1, myRows.Count);
        }

        //.NET 类型对应的结果类型：bigint, float, datetime, varbinary, 其余 nvarchar
        private static byte TypeOf(Type myType)
        {
            TypeCode nCode = Type.GetTypeCode(myType);
            if (nCode == TypeCode.Boolean || (nCode >= TypeCode.SByte && nCode <= TypeCode.UInt64))
            {
                return 0x26;
            }
            if (nCode >= TypeCode.Single && nCode <= TypeCode.Decimal)
            {
                return 0x6D;
            }
            return nCode == TypeCode.DateTime ? (byte)0x6F : myType == typeof(byte[]) ? (byte)0xA5 : (byte)0xE7;
        }

        private void WriteValue(byte nType, object obValue)
        {
            bool bNull = obValue is DBNull;
            if (nType == 0x26 || nType == 0x6D || nType == 0x6F)
            {
                myOut.Write((byte)(bNull ? 0 : 8));
                if (bNull)
                {
                    return;
                }
                if (nType == 0x26)
                {
                    myOut.Write(Convert.ToInt64(obValue));
                }
                else if (nType == 0x6D)
                {
                    myOut.Write(Convert.ToDouble(obValue));
                }
                else
                {
                    DateTime dtValue = Convert.ToDateTime(obValue);
                    myOut.Write((int)(dtValue.Date - new DateTime(1900, 1, 1)).TotalDays);
                    myOut.Write((int)Math.Round(dtValue.TimeOfDay.TotalMilliseconds * 0.3));
                }
                return;
            }
            byte[] bValue = bNull ? null : nType == 0xA5 ? (byte[])obValue : Encoding.Unicode.GetBytes(Convert.ToString(obValue));
            myOut.Write((ushort)(bNull ? 0xFFFF : bValue.Length));
            if (!bNull)
            {
                myOut.Write(bValue);
            }
        }

        private void Done(byte nToken, short nStatus, short nCmd, long nCount)
        {
            myOut.Write(nToken);
            myOut.Write(nStatus);
            myOut.Write(nCmd);
            myOut.Write(nCount);
        }

        //ERROR (class 16，SqlClient 会抛出 SqlException)，然后 DONE 带错误位
        private void Error(string strMessage, bool bRpc)
        {
            // Every error gets number 50000, state 1 and class 16, whatever the SQLite message is,
            // while SQL Server sends the number that belongs to each error.
            Token(0xAA, w => { w.Write(50000); w.Write((byte)1); w.Write((byte)16);
                w.Write((short)strMessage.Length); w.Write(Encoding.Unicode.GetBytes(strMessage));
                w.Write(BVarChar("DBOp")); w.Write(BVarChar("")); w.Write(0); });
            Done((byte)(bRpc ? 0xFE : 0xFD), 2, 0, 0);
        }

        private void EnvChange(byte nType, byte[] bNew, byte[] bOld)
        {
            Token(0xE3, w => { w.Write(nType); w.Write(bNew); w.Write(bOld); });
        }

        //带长度 (2) 的标记
        private void Token(byte nToken, Action<BinaryWriter> myBody)
        {
            MemoryStream myData = new MemoryStream();
            myBody(new BinaryWriter(myData));
            myOut.Write(nToken);
            myOut.Write((short)myData.Length);
            myOut.Write(myData.ToArray());
        }

        private static byte[] BVarChar(string strValue)
        {
            byte[] bText = Encoding.Unicode.GetBytes(strValue);
            byte[] bValue = new byte[bText.Length + 1];
            bValue[0] = (byte)strValue.Length;
            bText.CopyTo(bValue, 1);
            return bValue;
        }

        private static byte[] BVarByte(byte[] bData)
        {
            byte[] bValue = new byte[bData.Length + 1];
            bValue[0] = (byte)bData.Length;
            bData.CopyTo(bValue, 1);
            return bValue;
        }
    }
}
