// Stand-in for Microsoft SQL Server: speaks the part of TDS that System.Data.SqlClient uses and runs the library's T-SQL on an in-memory SQLite database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace CysaRio.Stubs.SqlServer
{
    public class Server
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");

        public static void Main(string[] args)
        {
            var port = 1433;
            var files = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[++i]);
                else
                    files.Add(args[i]);
            }
            Start(port, files.ToArray());
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}", port);
            Thread.Sleep(Timeout.Infinite);
        }

        // Runs the .sql files in order, then answers TDS clients on 127.0.0.1:port in the background.
        public static Server Start(int port, params string[] files)
        {
            var server = new Server();
            server.db.Open();
            foreach (var file in files)
                server.Execute(File.ReadAllText(file), new Dictionary<string, object>(), new BinaryWriter(new MemoryStream()));

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => server.Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return server;
        }

        private void Serve(TcpClient client)
        {
            client.NoDelay = true;
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = Receive(stream, out type)) != null)
                    {
                        var output = new MemoryStream();
                        var w = new BinaryWriter(output, Encoding.Unicode);
                        // Any other message type, such as an attention, gets no reply at all,
                        // whereas SQL Server answers an attention with an acknowledging DONE
                        // token.
                        if (type == 0x12)
                            w.Write(new byte[] { 0, 0, 0x0B, 0, 6, 1, 0, 0x11, 0, 1, 0xFF, 0x10, 0, 0, 0, 0, 0, 2 });
                        else if (type == 0x10)
                            LoginAck(w);
                        else if (type == 0x01 || type == 0x03)
                            Answer(message, type, w);
                        else
                            continue;
                        Send(stream, output.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private void Answer(byte[] message, byte type, BinaryWriter w)
        {
            var vars = new Dictionary<string, object>();
            try
            {
                var headers = BitConverter.ToInt32(message, 0);
                var sql = type == 0x01 ? Encoding.Unicode.GetString(message, headers, message.Length - headers) : ReadRpc(message, headers, vars);
                lock (db)
                    Execute(sql, vars, w);
                Done(w, 0, 0, 0);
            }
            catch (Exception e)
            {
                w.Write((byte)0xAA);
                w.Write((ushort)(4 + 1 + 1 + 2 + e.Message.Length * 2 + 1 + 1 + 4));
                // Every failure is reported as error number 50000 with state 1 and severity 16,
                // whatever went wrong, whereas SQL Server sends the number of the actual error.
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)e.Message.Length);
                w.Write(Encoding.Unicode.GetBytes(e.Message));
                w.Write((ushort)0);
                w.Write(0);
                Done(w, 2, 0, 0);
            }
        }

        // sp_executesql: the SQL text, the declarations, then the parameter values.
        private static string ReadRpc(byte[] message, int headers, Dictionary<string, object> vars)
        {
            // The procedure name or id is skipped unread, so every RPC runs as if it were
            // sp_executesql, whereas SQL Server calls the procedure the request names.
            var r = new BinaryReader(new MemoryStream(message, headers + 6, message.Length - headers - 6), Encoding.Unicode);
            string sql = null;
            for (var i = 0; r.BaseStream.Position < r.BaseStream.Length; i++)
            {
                var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                var value = ReadValue(r);
                if (i == 0)
                    sql = (string)value;
                else if (i > 1)
                    vars[name.ToLowerInvariant()] = value;
            }
            return sql;
        }

        private static object ReadValue(BinaryReader r)
        {
            var type = r.ReadByte();
            if (type == 0x26)
            {
                r.ReadByte();
                return r.ReadByte() == 0 ? DBNull.Value : (object)r.ReadInt32();
            }
            // Only INT parameters and NVARCHAR parameters of limited length are read; any other
            // type throws here, whereas SQL Server accepts it.
            if (type != 0xE7 || r.ReadUInt16() == 0xFFFF)
                throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} of this size is not supported", type));

            r.ReadBytes(5);
            var length = r.ReadUInt16();
            return length == 0xFFFF ? DBNull.Value : (object)Encoding.Unicode.GetString(r.ReadBytes(length));
        }

        private void Execute(string batch, Dictionary<string, object> vars, BinaryWriter w)
        {
            var tables = new List<string>();
            try
            {
                foreach (Match piece in Regex.Matches(batch, @"(?:'(?:[^']|'')*'|[^;'])+"))
                {
                    var sql = piece.Value.Trim();
                    var condition = Regex.Match(sql, @"^IF\s+([^\r\n]*)\r?\n(.*)$", Options);
                    if (condition.Success)
                    {
                        if (Convert.ToInt64(Command("SELECT CASE WHEN " + Translate(condition.Groups[1].Value, tables) + " THEN 1 ELSE 0 END", vars).ExecuteScalar()) == 0)
                            continue;
                        sql = condition.Groups[2].Value.Trim();
                    }
                    if (sql.Length > 0)
                        Statement(sql, vars, tables, w);
                }
            }
            finally
            {
                foreach (var table in tables)
                    Command("DROP TABLE " + table, vars).ExecuteNonQuery();
            }
        }

        private void Statement(string sql, Dictionary<string, object> vars, List<string> tables, BinaryWriter w)
        {
            var table = Regex.Match(sql, @"^DECLARE\s+@(\w+)\s+TABLE\b", Options);
            if (table.Success)
                tables.Add("\"#" + table.Groups[1].Value.ToLowerInvariant() + "\"");
            sql = Translate(sql, tables);

            if (table.Success)
            {
                Command(Regex.Replace(sql, @"^DECLARE\s+(""#\w+"")\s+TABLE", "CREATE TEMP TABLE $1", Options), vars).ExecuteNonQuery();
                return;
            }
            if (Regex.IsMatch(sql, @"^DECLARE\s", Options))
            {
                foreach (Match name in Regex.Matches(sql, @"(@\w+)\s+\w+"))
                    vars[name.Groups[1].Value] = DBNull.Value;
                return;
            }
            var set = Regex.Match(sql, @"^SET\s+(@\w+)\s*=(.*)$", Options);
            if (set.Success)
            {
                vars[set.Groups[1].Value] = Command("SELECT " + set.Groups[2].Value, vars).ExecuteScalar() ?? DBNull.Value;
                return;
            }

            const string assignment = @"(?<=^SELECT\s+|,\s*)(@\w+)\s*=";
            var names = Regex.Matches(sql, assignment, Options).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            using (var reader = Command(Regex.Replace(sql, assignment, "", Options), vars).ExecuteReader())
            {
                if (names.Count > 0)
                {
                    while (reader.Read())
                        for (var i = 0; i < names.Count; i++)
                            vars[names[i]] = reader.GetValue(i);
                }
                else if (reader.FieldCount > 0)
                    Rows(reader, w);
                else if (reader.RecordsAffected >= 0)
                    Done(w, 0x11, 0, reader.RecordsAffected);
            }
        }

        // The T-SQL that the library uses, in SQLite's words; variables match whatever their case.
        private static string Translate(string sql, List<string> tables)
        {
            sql = Regex.Replace(sql, @"@(\w+)", m =>
            {
                var name = m.Groups[1].Value.ToLowerInvariant();
                return tables.Contains("\"#" + name + "\"") ? "\"#" + name + "\"" : "@" + name;
            });
            sql = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER", Options);
            sql = Regex.Replace(sql, @"\(\s*MAX\s*\)", "", Options);
            sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "(datetime('now','localtime'))", Options);
            sql = Regex.Replace(sql, @"\bscope_identity\s*\(\s*\)", "last_insert_rowid()", Options);
            return Regex.Replace(sql, @"\bCONVERT\s*\(\s*INT\s*,((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!)))\)", "CAST($1 AS INTEGER)", Options);
        }

        private SqliteCommand Command(string sql, Dictionary<string, object> vars)
        {
            var cmd = new SqliteCommand(sql, db);
            foreach (var name in Regex.Matches(sql, @"@\w+").Cast<Match>().Select(m => m.Value).Distinct())
            {
                if (!vars.ContainsKey(name))
                    throw new InvalidOperationException(string.Format("Must declare the scalar variable \"{0}\".", name));
                cmd.Parameters.AddWithValue(name, vars[name]);
            }
            return cmd;
        }

        // COLMETADATA and ROW tokens: INT, NVARCHAR and DATETIME, as SQL Server types them.
        private static void Rows(SqliteDataReader reader, BinaryWriter w)
        {
            var count = reader.FieldCount;
            var declared = Enumerable.Range(0, count).Select(i => reader.GetDataTypeName(i).ToUpperInvariant()).ToArray();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var values = new object[count];
                reader.GetValues(values);
                rows.Add(values);
            }

            var kinds = new char[count];
            w.Write((byte)0x81);
            w.Write((ushort)count);
            for (var i = 0; i < count; i++)
            {
                var sample = rows.Select(row => row[i]).FirstOrDefault(v => v != DBNull.Value);
                // A column that is neither a date nor text goes out as INT, so a SQLite REAL value
                // is converted to a whole number, whereas SQL Server keeps float and decimal
                // types.
                kinds[i] = declared[i].Contains("DATE") ? 'D' : declared[i].Contains("CHAR") || declared[i].Contains("TEXT") || sample is string ? 'S' : 'I';
                w.Write(0);
                w.Write((ushort)1);
                if (kinds[i] == 'I')
                    w.Write(new byte[] { 0x26, 4 });
                else if (kinds[i] == 'D')
                    w.Write(new byte[] { 0x6F, 8 });
                else
                    w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                w.Write((byte)reader.GetName(i).Length);
                w.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
            }

            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (var i = 0; i < count; i++)
                {
                    var value = row[i];
                    if (kinds[i] == 'S')
                    {
                        var bytes = value == DBNull.Value ? null : Encoding.Unicode.GetBytes(Convert.ToString(value));
                        w.Write((ushort)(bytes == null ? 0xFFFF : bytes.Length));
                        if (bytes != null)
                            w.Write(bytes);
                    }
                    else if (value == DBNull.Value)
                        w.Write((byte)0);
                    else if (kinds[i] == 'I')
                    {
                        w.Write((byte)4);
                        w.Write(Convert.ToInt32(value));
                    }
                    else
                    {
                        var time = DateTime.Parse(Convert.ToString(value)) - new DateTime(1900, 1, 1);
                        w.Write((byte)8);
                        w.Write(time.Days);
                        w.Write((uint)((time - TimeSpan.FromDays(time.Days)).Ticks * 300 / TimeSpan.TicksPerSecond));
                    }
                }
            }
            Done(w, 0x11, 0xC1, rows.Count);
        }

        /// <summary>
        /// The login packet is never read, so any user name and password are accepted, whereas SQL
        /// Server checks them and can refuse the login.
        /// </summary>
        private static void LoginAck(BinaryWriter w)
        {
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            const string name = "SqlServer stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)name.Length });
            w.Write(Encoding.Unicode.GetBytes(name));
            w.Write(new byte[] { 1, 0, 0, 0 });
            Done(w, 0, 0, 0);
        }

        private static void Done(BinaryWriter w, ushort status, ushort command, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }

        private static byte[] Receive(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            while (true)
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                    return null;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body, 0, body.Length);
                if ((header[1] & 1) != 0)
                    return message.ToArray();
            }
        }

        private static void Send(Stream stream, byte[] data)
        {
            var offset = 0;
            do
            {
                var length = Math.Min(4088, data.Length - offset);
                var last = offset + length == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 }, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }
    }
}
