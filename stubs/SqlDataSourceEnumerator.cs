// Stand-in for System.Data.Sql.SqlDataSourceEnumerator, which System.Data.SqlClient lacks on .NET and
// other packages throw for off Windows. The real SQL Server Resolution Protocol search: 0x02 by UDP to
// port 1434 of 255.255.255.255, or of the address SQLBROWSER_ADDRESS names, and a row an instance.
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
                        // 0x05, a 2-byte little-endian length, then key;value; pairs, each instance ending in ;;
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
                                    row[parts[i]] = parts[i + 1];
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
