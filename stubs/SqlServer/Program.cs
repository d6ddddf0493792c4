// Stand-in for SQL Server and its SQL Browser (TDS 7.4, UDP 1434) on loopback: SQLList's statements,
// every answer computed from a data file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RalreVan.SQLLibrary.Stubs
{
    public class SqlServer
    {
        private static readonly byte[] COLLATION = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Regex ALTER_INDEX = new Regex(@"^ALTER INDEX \[((?:[^\]]|\]\])*)\] ON (?:\[((?:[^\]]|\]\])*)\]\.)?\[((?:[^\]]|\]\])*)\] (REORGANIZE|REBUILD)$");
        private static readonly Regex AT_LEAST = new Regex(@"sys\.dm_db_index_physical_stats.*>= (-?[0-9.]+)", RegexOptions.Singleline);

        private static SqlServer[] servers = new SqlServer[0];
        // An index a row: object_id, index_id, name, fragmentation, table, schema, database.
        private readonly List<object[]> indexes = new List<object[]>();
        private readonly string instance, user, password;

        public int Port { get; private set; }

        public static void Main(string[] args)
        {
            new SqlServer(args[0], int.Parse(args[1]), args[2], args[3], args[4]);
            Thread.Sleep(Timeout.Infinite);
        }

        // Port 0 takes a free port.
        public SqlServer(string dataFile, int port, string instance, string user, string password)
        {
            this.instance = instance;
            this.user = user;
            this.password = password;
            foreach (string[] f in File.ReadAllLines(dataFile).Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)))
            {
                if (f.Length == 5)
                {
                    // object_id counts tables from 1 in file order and index_id counts a table's
                    // indexes from 1, so the test data gives Orders 1 and Clients 2; SQL Server
                    // assigns object ids of its own.
                    object[] table = indexes.LastOrDefault(i => i[6].Equals(f[0]) && i[5].Equals(f[1]) && i[4].Equals(f[2]));
                    indexes.Add(new object[] { table != null ? table[0] : indexes.Count(i => i[1].Equals(1)) + 1, table != null ? (int)table[1] + 1 : 1,
                        f[3], double.Parse(f[4], CultureInfo.InvariantCulture), f[2], f[1], f[0] });
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            if (servers.Length == 0)
            {
                Socket browser = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp) { DualMode = true };
                browser.Bind(new IPEndPoint(IPAddress.IPv6Any, 1434));
                Run(() => Browse(browser));
            }
            servers = servers.Append(this).ToArray();
            Run(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Run(() => Serve(client));
                }
            });
        }

        private static void Run(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        private List<string> Databases()
        {
            return new[] { "master" }.Concat(indexes.Select(i => (string)i[6])).Distinct().ToList();
        }

        // 0x02 asks for every instance of this process, 0x04 and a name for one; only loopback is answered.
        private static void Browse(Socket browser)
        {
            byte[] request = new byte[1024];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.IPv6Any, 0);
                int length = browser.ReceiveFrom(request, ref from);
                IPAddress address = ((IPEndPoint)from).Address;
                string name = Encoding.ASCII.GetString(request, 1, length - 1).TrimEnd('\0');
                // ServerName is always localhost and Version is the same fixed value for every
                // instance, whereas the SQL Server Browser reports the machine's name and each
                // instance's own version.
                byte[] text = Encoding.ASCII.GetBytes(String.Concat(servers.Where(s => request[0] == 0x02 || request[0] == 0x04 && name.Equals(s.instance, StringComparison.OrdinalIgnoreCase))
                    .Select(s => String.Format("ServerName;localhost;InstanceName;{0};IsClustered;No;Version;15.0.2000.5;tcp;{1};;", s.instance, s.Port))));
                if (IPAddress.IsLoopback(address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address) && text.Length > 0)
                {
                    browser.SendTo(new byte[] { 0x05, (byte)text.Length, (byte)(text.Length >> 8) }.Concat(text).ToArray(), from);
                }
            }
        }

        private void Serve(TcpClient client)
        {
            Stream stream = client.GetStream();
            string database = null;
            byte[] header = new byte[8];
            MemoryStream message = new MemoryStream();
            try
            {
                while (stream.ReadAtLeast(header, 8, false) == 8)
                {
                    byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
                    stream.ReadExactly(part);
                    message.Write(part);
                    if ((header[1] & 0x01) == 0)
                    {
                        continue;
                    }
                    byte[] m = message.ToArray();
                    message.SetLength(0);
                    MemoryStream answer = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(answer);
                    if (header[0] == 0x12)
                    {
                        // PRELOGIN: VERSION 15.0.2000.0, ENCRYPTION 0x02 (not supported).
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
                    } else if (header[0] == 0x10) {
                        database = Login(w, m);
                    } else if (header[0] == 0x01 || header[0] == 0x03) {
                        Execute(w, database, header[0] == 0x01 ? Unicode(m, BitConverter.ToInt32(m, 0), -1) : RpcText(m));
                    }
                    byte[] payload = answer.ToArray();
                    for (int offset = 0, size = 0; offset < payload.Length; offset += size)
                    {
                        size = Math.Min(4096 - 8, payload.Length - offset);
                        stream.Write(new byte[] { 0x04, (byte)(offset + size == payload.Length ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, (byte)(offset / 4088 + 1), 0 });
                        stream.Write(payload, offset, size);
                    }
                }
            }
            catch (IOException)
            {
            }
            client.Close();
        }

        // LOGIN7: each password byte was nibble-swapped, then XORed with 0xA5.
        private string Login(BinaryWriter w, byte[] login)
        {
            for (int i = UShort(login, 44); i < UShort(login, 44) + 2 * UShort(login, 46); i++)
            {
                login[i] = (byte)((login[i] ^ 0xA5) << 4 | (login[i] ^ 0xA5) >> 4);
            }
            string name = Unicode(login, UShort(login, 40), UShort(login, 42));
            string wanted = Unicode(login, UShort(login, 68), UShort(login, 70));
            // With no database in the login this falls back to master, where SQL Server would use
            // the login's default database.
            string database = Databases().FirstOrDefault(d => d.Equals(wanted.Length > 0 ? wanted : "master", StringComparison.OrdinalIgnoreCase));
            // Only the one user and password given to the constructor are accepted, where SQL
            // Server checks its own logins.
            if (name != user || Unicode(login, UShort(login, 44), UShort(login, 46)) != password)
            {
                Error(w, 18456, 14, String.Format("Login failed for user '{0}'.", name));
                return null;
            } else if (database == null) {
                Error(w, 4060, 11, String.Format("Cannot open database \"{0}\".", wanted));
                return null;
            }
            Token(w, 0xE3, b => { b.Write((byte)1); Name(b, database); Name(b, "master"); });
            Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(COLLATION); b.Write((byte)0); });
            Token(w, 0xAD, b => { b.Write(new byte[] { 1, 0x74, 0, 0, 4 }); Name(b, "Microsoft SQL Server"); b.Write(new byte[] { 15, 0, 0x07, 0xD0 }); });
            Done(w, 0, 0);
            return database;
        }

        private static int UShort(byte[] data, int at)
        {
            return BitConverter.ToUInt16(data, at);
        }

        private static string Unicode(byte[] data, int at, int characters)
        {
            return Encoding.Unicode.GetString(data, at, characters < 0 ? data.Length - at : 2 * characters);
        }

        // RPC: headers, procedure, flags, then the statement: name, status, type, size, collation, text.
        private static string RpcText(byte[] rpc)
        {
            int at = BitConverter.ToInt32(rpc, 0);
            at += UShort(rpc, at) == 0xFFFF ? 6 : 4 + 2 * UShort(rpc, at);
            at += 1 + 2 * rpc[at] + 1 + 1 + 2 + 5;
            return Unicode(rpc, at + 2, UShort(rpc, at) / 2);
        }

        private void Execute(BinaryWriter w, string database, string sql)
        {
            Match alter = ALTER_INDEX.Match(sql);
            Match atLeast = AT_LEAST.Match(sql);
            // Statements are recognised only by their text, in three shapes; any other statement
            // gets error 50000, where SQL Server would run it.
            if (sql.Contains(" from master..sysdatabases "))
            {
                Result(w, "s", new[] { "database_name" }, Databases().Select(d => new object[] { d }).ToList());
            } else if (atLeast.Success) {
                // Only the last number after a ">=" that follows sys.dm_db_index_physical_stats is
                // used; the query's other clauses are not evaluated, and rows come highest
                // fragmentation first.
                double least = double.Parse(atLeast.Groups[1].Value, CultureInfo.InvariantCulture);
                Result(w, "iisfss", new[] { "object_id", "index_id", "name", "Avg_Fragmentation_In_Percent", "tableName", "schemaName" },
                    indexes.Where(i => i[6].Equals(database) && (double)i[3] >= least)
                        .OrderByDescending(i => i[3]).ToList());
            } else if (alter.Success) {
                string name = alter.Groups[1].Value.Replace("]]", "]");
                string schema = alter.Groups[2].Success ? alter.Groups[2].Value.Replace("]]", "]") : "dbo";
                string table = alter.Groups[3].Value.Replace("]]", "]");
                object[] index = indexes.FirstOrDefault(i => i[6].Equals(database) && i[5].Equals(schema) && i[4].Equals(table) && i[2].Equals(name));
                if (index != null)
                {
                    // REBUILD and REORGANIZE both set fragmentation to exactly 0; on SQL Server
                    // the value afterwards comes from the index itself, and a reorganise can leave
                    // some fragmentation.
                    index[3] = 0.0;
                    Done(w, 0, 0);
                } else {
                    Error(w, 2727, 16, String.Format("Cannot find index '{0}' on table '{1}'.", name, table));
                }
            } else {
                Error(w, 50000, 16, "Unknown statement: " + sql);
            }
        }

        // Types: i INT, f FLOAT, s NVARCHAR.
        private static void Result(BinaryWriter w, string types, string[] names, List<object[]> rows)
        {
            w.Write((byte)0x81);
            w.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                w.Write(0);
                w.Write((ushort)0);
                w.Write((byte)(types[i] == 'i' ? 0x38 : types[i] == 'f' ? 0x3E : 0xE7));
                if (types[i] == 's')
                {
                    w.Write((ushort)256);
                    w.Write(COLLATION);
                }
                Name(w, names[i]);
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < names.Length; i++)
                {
                    if (row[i] is string)
                    {
                        w.Write((ushort)(2 * ((string)row[i]).Length));
                        w.Write(Encoding.Unicode.GetBytes((string)row[i]));
                    } else if (row[i] is int) {
                        w.Write((int)row[i]);
                    } else {
                        w.Write((double)row[i]);
                    }
                }
            }
            Done(w, 0x10, rows.Count);
        }

        private static void Error(BinaryWriter w, int number, byte severity, string message)
        {
            Token(w, 0xAA, b =>
            {
                b.Write(number);
                b.Write((byte)1);
                b.Write(severity);
                b.Write((ushort)message.Length);
                b.Write(Encoding.Unicode.GetBytes(message));
                b.Write((ushort)0);
                b.Write(1);
            });
            Done(w, 0x02, 0);
        }

        private static void Done(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            body(new BinaryWriter(data));
            w.Write(token);
            w.Write((ushort)data.Length);
            w.Write(data.ToArray());
        }

        private static void Name(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
