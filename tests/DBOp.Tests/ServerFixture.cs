using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DBOp.Tests
{
    // Starts the SQL Server stand-in (stubs/SqlServer, built with the solution) on a free loopback
    // port with a temporary database file, and stops it when the tests of the collection end.
    public class ServerFixture : IDisposable
    {
        private readonly Process myServer;
        private readonly string strDbFile = Path.GetTempFileName();
        public readonly string strConnText;

        public ServerFixture()
        {
            TcpListener myListener = new TcpListener(IPAddress.Loopback, 0);
            myListener.Start();
            int nPort = ((IPEndPoint)myListener.LocalEndpoint).Port;
            myListener.Stop();
            string strExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe");
            myServer = Process.Start(new ProcessStartInfo("mono", "\"" + strExe + "\" \"" + strDbFile + "\" " + nPort)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            myServer.StandardOutput.ReadLine();
            strConnText = "data source=127.0.0.1," + nPort + ";User ID=sa;pwd=sa;Initial Catalog=DBOp";
        }

        public void Dispose()
        {
            myServer.Kill();
            myServer.WaitForExit();
            File.Delete(strDbFile);
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
