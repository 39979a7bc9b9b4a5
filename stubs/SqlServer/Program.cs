// Stand-in for the SQL Server instance (local)\NORTEDOR, which can't be had here. It answers the
// instance lookup (SSRP) on UDP 127.0.0.1:1434, speaks TDS on a loopback TCP port, accepts the login
// sa with the password given on its command line and refuses any other, and runs each statement on
// an in-memory SQLite database built from the schema file, after a small T-SQL rewrite. While it
// serves, <temp dir>/MSSQL$NORTEDOR.pid holds its process id.
// Usage: dotnet SqlServer.dll <sa password> <schema file>
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

string password = args[0];
byte[] collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

var db = new SqliteConnection("Data Source=:memory:");
db.Open();
using (var schema = db.CreateCommand())
{
    schema.CommandText = Rewrite(File.ReadAllText(args[1]));
    schema.ExecuteNonQuery();
}

var tcp = new TcpListener(IPAddress.Loopback, 0);
tcp.Start();
int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));

string pidFile = Path.Combine(Path.GetTempPath(), "MSSQL$NORTEDOR.pid");
File.WriteAllText(pidFile, Environment.ProcessId.ToString());
using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => File.Delete(pidFile));
using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => File.Delete(pidFile));
Console.WriteLine($"NORTEDOR: TDS on 127.0.0.1:{port}, SSRP on 127.0.0.1:1434");

new Thread(() =>
{
    while (true)
    {
        IPEndPoint? from = null;
        byte[] req = udp.Receive(ref from);
        // CLNT_UCAST_INST: 0x04 and the instance name
        if (req.Length > 1 && req[0] == 0x04 && Encoding.ASCII.GetString(req, 1, req.Length - 1).TrimEnd('\0').Equals("NORTEDOR", StringComparison.OrdinalIgnoreCase))
        {
            byte[] text = Encoding.ASCII.GetBytes($"ServerName;{Environment.MachineName};InstanceName;NORTEDOR;IsClustered;No;Version;16.0.1000.6;tcp;{port};;");
            udp.Send([0x05, (byte)text.Length, (byte)(text.Length >> 8), .. text], from);
        }
    }
}) { IsBackground = true }.Start();

while (true)
{
    TcpClient client = tcp.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

void Serve(TcpClient client)
{
    using var _ = client;
    NetworkStream stream = client.GetStream();
    try
    {
        while (true)
        {
            (byte type, byte[] msg) = ReadMessage(stream);
            var w = new BinaryWriter(new MemoryStream());
            bool open = true;
            try
            {
                switch (type)
                {
                    case 0x12: Prelogin(w); break;
                    case 0x10: open = Login(msg, w); break;
                    case 0x01: Execute(Encoding.Unicode.GetString(msg[BitConverter.ToInt32(msg, 0)..]), [], w); break;
                    case 0x03: Rpc(msg, w); break;
                    // Any packet type other than prelogin, login, batch or RPC ends the
                    // connection, so a client's attention (cancel) drops the session, where SQL
                    // Server would answer with a DONE and keep it.
                    default: return;
                }
            }
            catch (Exception ex) when (ex is not IOException)
            {
                w = new BinaryWriter(new MemoryStream());
                // Every failure, SQLite errors included, reaches the client as error 50000 with
                // severity 16 and the SQLite message, not as SQL Server's own number and text.
                Error(w, 50000, 16, ex.Message);
                Done(w, 0x02, 0, 0);
            }
            Send(stream, ((MemoryStream)w.BaseStream).ToArray());
            if (!open)
                return;
        }
    }
    catch (IOException)
    {
    }
}

// A message is one or more packets; status bit 0x01 marks the last one.
static (byte, byte[]) ReadMessage(Stream s)
{
    var msg = new MemoryStream();
    byte[] head = new byte[8];
    do
    {
        s.ReadExactly(head);
        byte[] body = new byte[(head[2] << 8 | head[3]) - 8];
        s.ReadExactly(body);
        msg.Write(body);
    } while ((head[1] & 0x01) == 0);
    return (head[0], msg.ToArray());
}

// Replies go out as tabular result packets of at most 4096 bytes, the size the client starts with.
static void Send(Stream s, byte[] data)
{
    int at = 0, id = 1;
    do
    {
        int n = Math.Min(4088, data.Length - at);
        s.Write([0x04, (byte)(at + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0]);
        s.Write(data, at, n);
        at += n;
    } while (at < data.Length);
}

// VERSION, ENCRYPTION 0x02 (not supported), INSTOPT, THREADID, MARS 0
static void Prelogin(BinaryWriter w)
{
    byte[][] options = [[16, 0, 0x03, 0xE8, 0, 0], [0x02], [0], [], [0]];
    int offset = options.Length * 5 + 1;
    for (int i = 0; i < options.Length; i++)
    {
        w.Write([(byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length]);
        offset += options[i].Length;
    }
    w.Write((byte)0xFF);
    foreach (byte[] option in options)
        w.Write(option);
}

bool Login(byte[] msg, BinaryWriter w)
{
    // Offset and length (in characters) of a Login7 field; password bytes are XOR 0xA5, then nibble-swapped.
    string Field(int at, bool pwd = false)
    {
        int offset = BitConverter.ToUInt16(msg, at);
        byte[] b = msg[offset..(offset + BitConverter.ToUInt16(msg, at + 2) * 2)];
        for (int i = 0; pwd && i < b.Length; i++)
        {
            int x = b[i] ^ 0xA5;
            b[i] = (byte)(x << 4 | x >> 4);
        }
        return Encoding.Unicode.GetString(b);
    }

    string user = Field(40);
    if (user != "sa" || Field(44, true) != password)
    {
        Error(w, 18456, 14, $"Login failed for user '{user}'.");
        Done(w, 0x02, 0, 0);
        return false;
    }

    // ENVCHANGE collation, LOGINACK TDS 7.4, DONE
    w.Write((byte)0xE3);
    w.Write((ushort)8);
    w.Write([7, 5, .. collation, 0]);
    string program = "SqlServer stand-in";
    w.Write((byte)0xAD);
    w.Write((ushort)(10 + program.Length * 2));
    w.Write([1, 0x74, 0, 0, 4]);
    BVarChar(w, program);
    w.Write([16, 0, 0, 0]);
    Done(w, 0, 0, 0);
    return true;
}

// sp_executesql: the statement, the parameter declarations, then the parameters.
void Rpc(byte[] msg, BinaryWriter w)
{
    int p = BitConverter.ToInt32(msg, 0);
    // The procedure name or id is skipped without being read, so every RPC runs as sp_executesql;
    // SQL Server would call the procedure it names.
    p += BitConverter.ToUInt16(msg, p) == 0xFFFF ? 4 : 2 + BitConverter.ToUInt16(msg, p) * 2;
    p += 2;
    var values = new List<(string, object?)>();
    while (p < msg.Length)
    {
        string name = Encoding.Unicode.GetString(msg, p + 1, msg[p] * 2);
        p += 2 + msg[p] * 2;
        byte type = msg[p];
        int max = BitConverter.ToUInt16(msg, p + 1);
        // Only nvarchar and varbinary parameters are read; any other type fails the request, where
        // SQL Server would accept it.
        p += type == 0xE7 ? 8 : type == 0xA5 ? 3 : throw new NotSupportedException($"Tipul de parametru 0x{type:X2} nu este suportat.");
        byte[]? data = null;
        if (max == 0xFFFF)
        {
            // PLP: total length (all ones for NULL), then chunks, each with its length, up to an empty one
            bool isNull = BitConverter.ToUInt64(msg, p) == ulong.MaxValue;
            p += 8;
            if (!isNull)
            {
                var plp = new MemoryStream();
                for (int chunk; (chunk = BitConverter.ToInt32(msg, p)) != 0; p += 4 + chunk)
                    plp.Write(msg, p + 4, chunk);
                p += 4;
                data = plp.ToArray();
            }
        }
        else
        {
            int length = BitConverter.ToUInt16(msg, p);
            data = length == 0xFFFF ? null : msg[(p + 2)..(p + 2 + length)];
            p += 2 + (length == 0xFFFF ? 0 : length);
        }
        values.Add((name, data == null ? null : type == 0xE7 ? Encoding.Unicode.GetString(data) : data));
    }
    // The declarations string is dropped, so parameters reach SQLite as plain strings or byte
    // arrays, without their declared types.
    Execute((string)values[0].Item2!, values.Skip(2), w);
}

void Execute(string sql, IEnumerable<(string, object?)> parameters, BinaryWriter w)
{
    // Every connection shares this one in-memory database and runs one statement at a time under
    // the lock, with no session state of its own.
    lock (db)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = Rewrite(sql);
        foreach ((string name, object? value) in parameters)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        if (r.FieldCount == 0)
        {
            Done(w, 0x10, 0xC3, r.RecordsAffected);
            return;
        }

        // COLMETADATA: varbinary(max) for the binary columns, nvarchar(4000) for the rest
        bool[] binary = Enumerable.Range(0, r.FieldCount).Select(i => r.GetDataTypeName(i).Contains("bin", StringComparison.OrdinalIgnoreCase)).ToArray();
        w.Write((byte)0x81);
        w.Write((ushort)r.FieldCount);
        for (int i = 0; i < r.FieldCount; i++)
        {
            w.Write([0, 0, 0, 0, 1, 0]);
            // Numbers and dates reach the client as nvarchar strings in invariant format, not as
            // their SQL Server types.
            w.Write(binary[i] ? [0xA5, 0xFF, 0xFF] : [0xE7, 0x40, 0x1F, .. collation]);
            BVarChar(w, r.GetName(i));
        }

        long rows = 0;
        for (; r.Read(); rows++)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < r.FieldCount; i++)
            {
                if (binary[i] && r.IsDBNull(i))
                    w.Write(ulong.MaxValue);
                else if (binary[i])
                {
                    byte[] b = r.GetFieldValue<byte[]>(i);
                    w.Write((ulong)b.Length);
                    if (b.Length > 0)
                    {
                        w.Write(b.Length);
                        w.Write(b);
                    }
                    w.Write(0);
                }
                else if (r.IsDBNull(i))
                    w.Write((ushort)0xFFFF);
                else
                {
                    byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture)!);
                    w.Write((ushort)b.Length);
                    w.Write(b);
                }
            }
        }
        Done(w, 0x10, 0xC1, rows);
    }
}

// [db].[schema].[table] to [table], TOP (n) to LIMIT n, ISNULL( to IFNULL(, (MAX) dropped
static string Rewrite(string sql)
{
    sql = Regex.Replace(sql, @"(?:\[\w+\]\.){1,2}(\[\w+\])", "$1");
    sql = Regex.Replace(sql, @"\bISNULL\(", "IFNULL(", RegexOptions.IgnoreCase);
    sql = Regex.Replace(sql, @"\(\s*MAX\s*\)", "", RegexOptions.IgnoreCase);
    Match top = Regex.Match(sql, @"\bTOP\s*\(\s*(\d+)\s*\)", RegexOptions.IgnoreCase);
    return top.Success ? sql.Remove(top.Index, top.Length) + " LIMIT " + top.Groups[1].Value : sql;
}

static void Error(BinaryWriter w, int number, byte severity, string text)
{
    w.Write((byte)0xAA);
    w.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + 16 + 1 + 4));
    w.Write(number);
    w.Write([1, severity]);
    w.Write((ushort)text.Length);
    w.Write(Encoding.Unicode.GetBytes(text));
    BVarChar(w, "NORTEDOR");
    w.Write((byte)0);
    w.Write(1);
}

static void Done(BinaryWriter w, ushort status, ushort command, long count)
{
    w.Write((byte)0xFD);
    w.Write(status);
    w.Write(command);
    w.Write(count);
}

static void BVarChar(BinaryWriter w, string text)
{
    w.Write((byte)text.Length);
    w.Write(Encoding.Unicode.GetBytes(text));
}
