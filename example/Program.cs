/*
 The program that holds DBOp, played in short: reads Config.xml beside it, writes a few rows in a
 * transaction, reads them back, and keeps one setting in the registry. */
using System;
using System.Data;

namespace DBOp.Example
{
    internal class Program
    {
        public static void Main()
        {
            // 连接字符串为空时，GetObject 读程序目录下的 Config.xml
            MyDBOP.strConn = "";
            IDBOP myDb = MyDBOP.GetObject();
            myDb.ExecuteSql("CREATE TABLE Goods (Id INT, Name NVARCHAR(50), Price FLOAT)");
            string[] strNames = { "Tea", "Rice", "Salt" };
            myDb.OpenTran();
            for (int i = 0; i < strNames.Length; i++)
            {
                // Text and all three parameters are given again for every row.
                myDb.SetProcText("INSERT INTO Goods (Id, Name, Price) VALUES (@Id, @Name, @Price)");
                myDb.AddInProcParam("@Id", DBOPDbType.Integer, i + 1);
                myDb.AddInProcParam("@Name", DBOPDbType.String, strNames[i]);
                // Prices 2.5, 5 and 7.5 for Ids 1, 2 and 3.
                myDb.AddInProcParam("@Price", DBOPDbType.Float, 2.5 * (i + 1));
                myDb.ExecProc(true);
            }
            myDb.SubmitTran();
            foreach (DataRow myRow in myDb.ExecCommText("SELECT Id, Name, Price FROM Goods ORDER BY Id").Rows)
            {
                Console.WriteLine(myRow["Id"] + " " + myRow["Name"] + " " + myRow["Price"]);
            }
            Console.WriteLine("rows: " + myDb.GetZeroRowData("SELECT COUNT(*) FROM Goods"));
            Pub_Oper_Regedit.SetRegValue("LastRun", DateTime.Now.ToString("s"), @"Software\DBOp.Example");
            Console.WriteLine("LastRun: " + Pub_Oper_Regedit.GetRegValue("LastRun", "", @"Software\DBOp.Example"));
            // Messages from failed calls pile up here, so an empty line means none failed.
            Console.WriteLine(myDb.strErrMessage);
        }
    }
}
