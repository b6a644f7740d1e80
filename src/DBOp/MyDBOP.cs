/*
 利用工厂方法类实现数据库的链接
 * 工厂方法类的实现成为OOP的基础 */
using System;
using System.Windows.Forms;
using System.Xml ;

namespace DBOp{
	internal class MyDBOP
	{
        public MyDBOP()
       		{
		}
        //数据库数据连接字符串
        private static string strConnectionString = @"data source=203.0.113.10,1433;User ID=<user>;pwd=<password>;Initial Catalog=<database>";
        //数据库的类型
        private static string strTypeValues = "SQL";
        //数据库数据连接字符串
        public static string strConn
        {
            get
            {
                return strConnectionString;
            }
            set
            {
                strConnectionString = value;
            }
        }
        //数据库的类型
        public static string strType
        {
            get
            {
                return strTypeValues;
            }
            set
            {
                strTypeValues = value;
            }
        }
        //返回要创建的对象
        public static IDBOP GetObject()
        {
            // If either value is empty, both are replaced from the config file before the object
            // is built.
            if (strTypeValues == "" || strConnectionString == "")
            {
                GetConnection();
            }
            // Exact, case-sensitive match: "SQL" yields DBOPSql, while any other value, even
            // "sql", yields DBOPOleDb.
            if (strType == "SQL")
            {
                return new DBOPSql(strConn);
            }
            else
            {
                return new DBOPOleDb(strConn);
            }
        }
        //可指定连接的类型的数据库
        public static IDBOP GetObject(string Conn, string Type)
        {
            // Uses the arguments only and leaves the static strConn and strType untouched.
            if (Type == "SQL")
            {
                return new DBOPSql(Conn);
            }
            else
            {
                return new DBOPOleDb(Conn);
            }
        }
        //连接Access数据库
        private static string GetConnection(string strDataBaseUrl)
        {
            // Places the given path into an OLE DB connection string as its data source, stores it
            // in the static field and returns it.
            strConnectionString = @"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" +
                strDataBaseUrl + ";Persist Security Info=False;Jet OLEDB:Database Password=<password>;";
            return strConnectionString;
        }
        //得到连接字符串
        private static void GetConnection()
		{ 
            // Expects Config.xml beside the executable; a missing file makes Load throw.
            string strXMLPathName = Application.StartupPath + "\\Config.xml";
			XmlDocument conFigDoc = new XmlDocument();
			conFigDoc.Load(strXMLPathName);
           		XmlNodeList mySet = conFigDoc.SelectNodes("/Set/ConnectionSet/ConnectionString");
			// Only the first matching ConnectionString node is read, and it must carry a Type
			// attribute.
			strTypeValues = mySet[0].Attributes["Type"].Value;
			// InnerText decodes entities such as &amp; to their characters.
			strConnectionString = mySet[0].InnerText;
		}
		
	}
}
