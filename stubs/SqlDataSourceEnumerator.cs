// Stand-in for System.Data.Sql.SqlDataSourceEnumerator: System.Data.SqlClient lacks it on .NET,
// and the other served packages throw off Windows. It does the real work of the SQL Server
// Resolution Protocol: 0x02 by UDP to port 1434 of the broadcast address, and a row for each
// instance in the replies. The address is 255.255.255.255 unless SQLBROWSER_ADDRESS names another.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace System.Data.Sql
{
    public sealed class SqlDataSourceEnumerator
    {
        private const int BROWSER_PORT = 1434;
        private const int QUIET_MS = 1000;
        private const string BROADCAST = "255.255.255.255";

        public static SqlDataSourceEnumerator Instance { get; } = new SqlDataSourceEnumerator();

        public DataTable GetDataSources()
        {
            DataTable table = new DataTable("SqlDataSources");
            table.Columns.Add("ServerName", typeof(string));
            table.Columns.Add("InstanceName", typeof(string));
            string address = Environment.GetEnvironmentVariable("SQLBROWSER_ADDRESS");
            IPAddress target = IPAddress.Parse(String.IsNullOrEmpty(address) ? BROADCAST : address);
            using (UdpClient udp = new UdpClient(target.AddressFamily))
            {
                udp.EnableBroadcast = true;
                udp.Client.ReceiveTimeout = QUIET_MS;
                udp.Send(new byte[] { 0x02 }, 1, new IPEndPoint(target, BROWSER_PORT));
                IPEndPoint from = null;
                byte[] reply;
                while ((reply = Receive(udp, ref from)) != null)
                {
                    if (reply.Length < 3 || reply[0] != 0x05)
                    {
                        continue;
                    }
                    string text = Encoding.ASCII.GetString(reply, 3, Math.Min(reply[1] | reply[2] << 8, reply.Length - 3));
                    foreach (string server in text.Split(";;", StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] parts = server.Split(';');
                        DataRow row = table.NewRow();
                        for (int i = 0; i + 1 < parts.Length; i += 2)
                        {
                            if (table.Columns.Contains(parts[i]))
                            {
                                row[parts[i]] = parts[i + 1];
                            }
                        }
                        table.Rows.Add(row);
                    }
                }
            }
            return table;
        }

        private static byte[] Receive(UdpClient udp, ref IPEndPoint from)
        {
            try
            {
                return udp.Receive(ref from);
            }
            catch (SocketException)
            {
                return null;
            }
        }
    }
}
