// Stand-in for System.Data.Sql.SqlDataSourceEnumerator, which System.Data.SqlClient lacks on .NET: the SQL
// Server Resolution Protocol's 0x02 to UDP 1434 of 255.255.255.255 or SQLBROWSER_ADDRESS, a row an instance.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace System.Data.Sql
{
    public sealed class SqlDataSourceEnumerator
    {
        public static SqlDataSourceEnumerator Instance { get; } = new SqlDataSourceEnumerator();

        public DataTable GetDataSources()
        {
            DataTable table = new DataTable();
            // Only ServerName and InstanceName are kept. The .NET Framework class also fills
            // IsClustered and Version.
            table.Columns.Add("ServerName");
            table.Columns.Add("InstanceName");
            string named = Environment.GetEnvironmentVariable("SQLBROWSER_ADDRESS");
            IPAddress address = IPAddress.Parse(String.IsNullOrEmpty(named) ? "255.255.255.255" : named);
            using (UdpClient udp = new UdpClient(address.AddressFamily) { EnableBroadcast = true })
            {
                udp.Client.ReceiveTimeout = 1000;
                udp.Send(new byte[] { 0x02 }, 1, new IPEndPoint(address, 1434));
                IPEndPoint from = null;
                try
                {
                    while (true)
                    {
                        // 0x05, a 2-byte length, then key;value; pairs, ;; after each instance
                        byte[] reply = udp.Receive(ref from);
                        string text = reply[0] == 0x05 ? Encoding.ASCII.GetString(reply, 3, reply.Length - 3) : "";
                        foreach (string server in text.Split(";;", StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] parts = server.Split(';');
                            DataRow row = table.Rows.Add();
                            for (int i = 0; i + 1 < parts.Length; i += 2)
                            {
                                if (table.Columns.Contains(parts[i]))
                                {
                                    // MSSQLSERVER, the default instance, is left blank.
                                    row[parts[i]] = parts[i] == "InstanceName" && parts[i + 1] == "MSSQLSERVER" ? "" : parts[i + 1];
                                }
                            }
                        }
                    }
                }
                catch (SocketException)
                {
                    // A second without a reply ends the search.
                }
            }
            return table;
        }
    }
}
