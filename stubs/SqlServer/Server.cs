// A stand-in for SQL Server, not SQL Server. It listens on loopback, answers System.Data.SqlClient in
// SQL Server's protocol (TDS 7.4, without encryption) and hands the SQL to SQLite in one database file.
// It knows only what this app sends: SQL batches, sp_executesql, procedures by name, int, float,
// string and table-valued parameters, the transaction requests, and the T-SQL that SQLite lacks
// here (IDENTITY, CLUSTERED, CREATE TYPE ... AS TABLE, CREATE PROCEDURE).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public class Server
{
    readonly TcpListener listener;
    readonly string connectionString;

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>Opens the database file, runs the scripts on a new file (batches split by GO) and
    /// starts listening on 127.0.0.1 at the port (0 takes a free one).</summary>
    public Server(string file, int port, params string[] scripts)
    {
        bool isNew = !File.Exists(file);
        connectionString = new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString();
        using (var session = new Session(Open()))
        {
            session.Execute("CREATE TABLE IF NOT EXISTS StandInObjects (Kind TEXT, Name TEXT COLLATE NOCASE, Definition TEXT, PRIMARY KEY (Kind, Name))");
            foreach (var script in isNew ? scripts : [])
                foreach (var batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    if (batch.Trim() != "") session.Run(batch, new(), Session.Done);
        }
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => { using (client) using (var session = new Session(Open())) session.Serve(client.GetStream()); }) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    SqliteConnection Open()
    {
        var db = new SqliteConnection(connectionString);
        db.Open();
        return db;
    }
}

/// <summary>A table-valued parameter: its table type's name and its rows.</summary>
record Table(string Type, List<object?[]> Rows);

/// <summary>One client connection: reads its requests, runs them on its own SQLite connection and
/// answers with TDS tokens.</summary>
class Session(SqliteConnection db) : IDisposable
{
    public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    const int More = 0x01, Error = 0x02, Count = 0x10, Attention = 0x20;
    // Pre-login answer: version 15.0.2000, encryption not supported.
    static readonly byte[] PreLogin = [0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2];
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS

    readonly BinaryWriter o = new(new MemoryStream());
    long lastDone = -1, transaction;

    public void Serve(Stream stream)
    {
        try
        {
            while (true)
            {
                var (type, request) = Receive(stream);
                try
                {
                    switch (type)
                    {
                        case 0x12: o.Write(PreLogin); break;
                        case 0x10: Login(); break;
                        case 0x01: SkipHeaders(request); Run(Text(request, (int)(request.BaseStream.Length - request.BaseStream.Position) / 2), new(), Done); break;
                        case 0x03: Rpc(request); break;
                        case 0x0E: Transaction(request); break;
                        // An attention gets a done token with the attention flag but stops
                        // nothing, because each request has already run to its end before the next
                        // packet is read; SQL Server cancels the request that is still running.
                        case 0x06: End(Done, Attention, 0); break;
                    }
                }
                catch (Exception e)
                {
                    var m = Regex.Match(e.Message, @"^SQLite Error \d+: '\w+ \[?(\w+)\]? already exists'");
                    string message = m.Success ? AlreadyExists(m.Groups[1].Value) : e.Message;
                    Token(0xAA, w => { w.Write(50000); w.Write((byte)1); w.Write((byte)16); w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message)); w.Write((short)0); w.Write(0); });
                    End(Done, Error, 0);
                }
                Send(stream);
            }
        }
        catch (IOException) { } // the client has gone
    }

    static (int, BinaryReader) Receive(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 1) == 0); // end of message
        message.Position = 0;
        return (header[0], new BinaryReader(message));
    }

    void Send(Stream stream)
    {
        var data = ((MemoryStream)o.BaseStream).ToArray();
        if (lastDone >= 0) data[lastDone] &= unchecked((byte)~More);
        o.BaseStream.SetLength(0);
        lastDone = -1;
        int at = 0, packet = 1;
        do
        {
            int n = Math.Min(4088, data.Length - at);
            stream.Write([0x04, (byte)(at + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)packet++, 0]);
            stream.Write(data, at, n);
            at += n;
        } while (at < data.Length);
    }

    /// <summary>
    /// Any login is accepted, because the login record is never read. SQL Server checks the user
    /// name and password and refuses unknown users; here the user, password and database in the
    /// connection string make no difference.
    /// </summary>
    void Login()
    {
        Env(7, Collation, []);
        Token(0xAD, w => { w.Write((byte)1); w.Write([0x74, 0, 0, 4]); Name(w, "SQL Server stand-in"); w.Write([15, 0, 0x07, 0xD0]); });
        End(Done, 0, 0);
    }

    void Transaction(BinaryReader request)
    {
        SkipHeaders(request);
        int kind = request.ReadUInt16();
        // Only begin, commit and rollback are handled, and any other request kind throws. The
        // isolation level and name that a begin request carries are not read, so every transaction
        // gets SQLite's behaviour rather than the level the client asked for.
        Execute(kind switch { 5 => "BEGIN", 7 => "COMMIT", 8 => "ROLLBACK", _ => throw new NotSupportedException($"Transaction request {kind} is not supported by the stand-in.") });
        var descriptor = BitConverter.GetBytes(kind == 5 ? ++transaction : transaction);
        if (kind == 5) Env(8, descriptor, []);
        else Env((byte)(kind == 7 ? 9 : 10), [], descriptor);
        End(Done, 0, 0);
    }

    void Rpc(BinaryReader request)
    {
        SkipHeaders(request);
        int length = request.ReadUInt16();
        string name = length < 0xFFFF ? Text(request, length) : request.ReadUInt16() == 10 ? "sp_executesql" : "?";
        request.ReadUInt16(); // option flags
        var args = new List<KeyValuePair<string, object?>>();
        while (request.BaseStream.Position < request.BaseStream.Length)
        {
            string arg = Text(request, request.ReadByte()).TrimStart('@').ToLowerInvariant();
            request.ReadByte(); // status: input parameters only
            args.Add(new(arg, Value(request, Type(request))));
        }
        if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            Run((string)args[0].Value!, new(args.Skip(2)), DoneInProc);
        else
            Run(Definition("PROCEDURE", name, $"Could not find stored procedure '{name}'."), new(args), DoneInProc);
        o.Write((byte)0x79); // return status
        // The return status is always 0, whereas SQL Server sends the value of the procedure's
        // RETURN statement.
        o.Write(0);
        End(DoneProc, 0, 0);
    }

    static (byte Id, int Length, string Name) Type(BinaryReader p)
    {
        byte id = p.ReadByte();
        if (id == 0xF3) // table type: database, schema, name
        {
            Text(p, p.ReadByte());
            Text(p, p.ReadByte());
            return (id, 0, Text(p, p.ReadByte()));
        }
        int length = id == 0xE7 ? p.ReadUInt16() : p.ReadByte();
        if (id == 0xE7) p.ReadBytes(5); // collation
        return (id, length, "");
    }

    static object? Value(BinaryReader p, (byte Id, int Length, string Name) type)
    {
        int n;
        switch (type.Id)
        {
            case 0x26: // int
                n = p.ReadByte();
                return n == 0 ? null : n == 8 ? p.ReadInt64() : n == 4 ? p.ReadInt32() : n == 2 ? p.ReadInt16() : p.ReadByte();
            case 0x6D: // float
                n = p.ReadByte();
                return n == 0 ? null : n == 8 ? p.ReadDouble() : p.ReadSingle();
            case 0xE7 when type.Length < 0xFFFF: // nvarchar(n)
                n = p.ReadUInt16();
                return n == 0xFFFF ? null : Text(p, n / 2);
            case 0xE7: // nvarchar(max), in chunks
                if (p.ReadUInt64() == ulong.MaxValue) return null;
                var text = new MemoryStream();
                while ((n = p.ReadInt32()) > 0) text.Write(p.ReadBytes(n));
                return Encoding.Unicode.GetString(text.ToArray());
            case 0xF3: // table-valued
                var columns = new List<(byte, int, string)>();
                for (n = p.ReadUInt16(); n > 0; n--)
                {
                    p.ReadBytes(6); // user type, flags
                    columns.Add(Type(p));
                    Text(p, p.ReadByte());
                }
                p.ReadByte(); // end of metadata: a DataTable sends no ordering
                var rows = new List<object?[]>();
                while (p.ReadByte() == 1) rows.Add(columns.Select(c => Value(p, c)).ToArray());
                return new Table(type.Name, rows);
            default:
                throw new NotSupportedException($"Parameters of TDS type 0x{type.Id:X2} are not supported by the stand-in.");
        }
    }

    /// <summary>Runs one T-SQL batch with its parameters and writes its results.</summary>
    public void Run(string sql, Dictionary<string, object?> args, byte done)
    {
        var definition = Regex.Match(sql, @"^\s*CREATE\s+(?:(TYPE)\s+(\S+)\s+AS\s+TABLE\s*(.*)|PROC(?:EDURE)?\s+(\S+).*?\bAS\s+(?:BEGIN\b(.*)\bEND|(.*)))\s*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (definition.Success)
        {
            var g = definition.Groups;
            string name = (g[2].Value + g[4].Value).Trim('[', ']');
            try { Execute("INSERT INTO StandInObjects VALUES (@p0, @p1, @p2)", g[1].Success ? "TYPE" : "PROCEDURE", name, g[3].Value + g[5].Value + g[6].Value); }
            catch (SqliteException e) when (e.SqliteErrorCode == 19) { throw new Exception(AlreadyExists(name)); }
            End(done, 0, 0);
            return;
        }
        var tables = args.Where(a => a.Value is Table).ToList();
        foreach (var (name, value) in tables)
        {
            var table = (Table)value!;
            Execute($"CREATE TEMP TABLE [@{name}] {Translate(Definition("TYPE", table.Type, $"Cannot find data type {table.Type}."))}");
            foreach (var row in table.Rows) Execute($"INSERT INTO [@{name}] VALUES ({string.Join(", ", row.Select((_, i) => "@p" + i))})", row);
        }
        try
        {
            // Parameters are bound without regard to case; a table-valued one is read as its table.
            sql = Regex.Replace(sql, @"'(?:[^']|'')*'|@(\w+)", m =>
            {
                if (!m.Groups[1].Success) return m.Value; // a string literal stays as it is
                string name = m.Groups[1].Value.ToLowerInvariant();
                return args.GetValueOrDefault(name) is Table ? $"[@{name}]" : "@" + name;
            });
            using var command = Command(Translate(sql));
            foreach (var (name, value) in args)
                if (value is not Table) command.Parameters.AddWithValue("@" + name, value ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            bool results = false;
            do
            {
                if (reader.FieldCount == 0) continue;
                Results(reader, done);
                results = true;
            } while (reader.NextResult());
            if (!results || reader.RecordsAffected >= 0) End(done, Count, Math.Max(0, reader.RecordsAffected));
        }
        finally
        {
            foreach (var table in tables) Execute($"DROP TABLE temp.[@{table.Key}]");
        }
    }

    // T-SQL that SQLite lacks: an IDENTITY column becomes SQLite's INTEGER key, CLUSTERED goes.
    static string Translate(string sql) => Regex.Replace(
        Regex.Replace(sql, @"\[?INT\]?\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER", RegexOptions.IgnoreCase),
        @"\b(NON)?CLUSTERED\b", "", RegexOptions.IgnoreCase);

    void Results(SqliteDataReader reader, byte done)
    {
        // Each column is int, float or nvarchar(max): by its declared type, else by its values.
        var declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        var kinds = declared.Select((type, i) =>
        {
            var value = rows.Select(r => r[i]).FirstOrDefault(v => v is not DBNull);
            // The type is picked from SQLite's declared type name, so decimal, date or bit columns
            // come back as int, float or nvarchar(max). SQL Server sends each column with its own
            // declared type.
            char kind = type.Contains("INT") ? 'i' : Regex.IsMatch(type, "CHAR|CLOB|TEXT") ? 's' : Regex.IsMatch(type, "REAL|FLOA|DOUB") ? 'f'
                : value is long ? 'i' : value is double ? 'f' : 's';
            return kind == 'i' && rows.Any(r => r[i] is not DBNull && Convert.ToInt64(r[i]) is < int.MinValue or > int.MaxValue) ? 'l' : kind;
        }).ToArray();
        o.Write((byte)0x81); // column metadata
        o.Write((ushort)kinds.Length);
        for (int i = 0; i < kinds.Length; i++)
        {
            o.Write(0); // user type
            o.Write((ushort)1); // nullable
            switch (kinds[i])
            {
                case 'i': o.Write([0x26, 4]); break;
                case 'l': o.Write([0x26, 8]); break;
                case 'f': o.Write([0x6D, 8]); break;
                default: o.Write([0xE7, 0xFF, 0xFF]); o.Write(Collation); break;
            }
            Name(o, reader.GetName(i));
        }
        foreach (var row in rows)
        {
            o.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                bool isNull = row[i] is DBNull;
                switch (kinds[i])
                {
                    case 'i' or 'l' or 'f' when isNull: o.Write((byte)0); break;
                    case 'i': o.Write((byte)4); o.Write(Convert.ToInt32(row[i])); break;
                    case 'l': o.Write((byte)8); o.Write(Convert.ToInt64(row[i])); break;
                    case 'f': o.Write((byte)8); o.Write(Convert.ToDouble(row[i])); break;
                    default:
                        if (isNull) { o.Write(ulong.MaxValue); break; }
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture)!);
                        o.Write((ulong)text.Length);
                        if (text.Length > 0) { o.Write(text.Length); o.Write(text); }
                        o.Write(0);
                        break;
                }
            }
        }
        End(done, Count, rows.Count, 0xC1); // a SELECT's count is no rows affected
    }

    void End(byte token, int status, long count, ushort command = 0)
    {
        o.Write(token);
        lastDone = o.BaseStream.Position;
        o.Write((ushort)(status | More));
        o.Write(command);
        o.Write(count);
    }

    void Env(byte type, byte[] now, byte[] before) => Token(0xE3, w => { w.Write(type); w.Write((byte)now.Length); w.Write(now); w.Write((byte)before.Length); w.Write(before); });

    void Token(byte token, Action<BinaryWriter> body)
    {
        var part = new MemoryStream();
        body(new BinaryWriter(part));
        o.Write(token);
        o.Write((ushort)part.Length);
        o.Write(part.ToArray());
    }

    string Definition(string kind, string name, string missing)
    {
        using var command = Command("SELECT Definition FROM StandInObjects WHERE Kind = @p0 AND Name = @p1", kind, name.Trim('[', ']'));
        return command.ExecuteScalar() as string ?? throw new Exception(missing);
    }

    public void Execute(string sql, params object?[] values)
    {
        using var command = Command(sql, values);
        command.ExecuteNonQuery();
    }

    SqliteCommand Command(string sql, params object?[] values)
    {
        var command = db.CreateCommand();
        command.CommandText = sql;
        for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        return command;
    }

    static string AlreadyExists(string name) => $"There is already an object named '{name}' in the database.";

    static void SkipHeaders(BinaryReader p) => p.BaseStream.Position = p.ReadInt32();

    static string Text(BinaryReader p, int chars) => Encoding.Unicode.GetString(p.ReadBytes(chars * 2));

    static void Name(BinaryWriter w, string name)
    {
        w.Write((byte)name.Length);
        w.Write(Encoding.Unicode.GetBytes(name));
    }

    public void Dispose() => db.Dispose();
}
