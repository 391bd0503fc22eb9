// Stand-in for Microsoft SQL Server (not part of the setup program): listens on 127.0.0.1:<port>, speaks enough TDS
// for System.Data.SqlClient and keeps its databases as SQLite files under --data.
//   dotnet run --project stubs/SqlServerStandIn -- --port 14330 --data /tmp/sqldata --sa-password 'Secret#1'
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 14330;
            string data = "sqldata";
            string saPassword = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": data = args[i + 1]; break;
                    case "--sa-password": saPassword = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            if (saPassword == null)
            {
                Console.Error.WriteLine("usage: SqlServerStandIn --port N --data DIR --sa-password P");
                return 2;
            }

            var server = new Server(data, saPassword);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", data in " + server.DataDirectory);

            int sessionId = 50;
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                int id = Interlocked.Increment(ref sessionId);
                new Thread(() => new TdsSession(server, client, id).Run()) { IsBackground = true }.Start();
            }
        }
    }
}
