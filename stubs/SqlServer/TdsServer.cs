// Stand-in for SQL Server: a TDS 7.4 listener on 127.0.0.1, enough for Microsoft.Data.SqlClient's
// managed build: PRELOGIN, LOGIN7, SQL batches, sp_executesql RPCs and attention. No TLS, no MARS,
// no sign-in check (any user and password); the statements run in Batch.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private readonly string _cataloguePath;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;
        private Store _store;
        private int _lastSpid = 50;

        public TdsServer(string cataloguePath, int port)
        {
            _cataloguePath = cataloguePath;
            Port = port;
        }

        public int Port { get; private set; }

        public void Start()
        {
            _store = new Store(JObject.Parse(File.ReadAllText(_cataloguePath)));
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener?.Stop();
            lock (_clients)
                _clients.ForEach(c => c.Close());
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    lock (_clients)
                        _clients.Add(client);
                    var connection = new Connection(client.GetStream(), _store, Interlocked.Increment(ref _lastSpid));
                    new Thread(connection.Run) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { } // stopped
        }
    }

    // One client connection: reads TDS messages and answers each.
    internal class Connection
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly Stream _stream;
        private readonly Store _store;
        private readonly int _spid;
        private string _host = "", _database;

        public Connection(Stream stream, Store store, int spid)
        {
            _stream = stream;
            _store = store;
            _spid = spid;
        }

        public void Run()
        {
            try
            {
                var reader = new BinaryReader(_stream);
                while (true)
                {
                    // A message may span packets; the last has the EOM bit. RESETCONNECTION (0x08) is ignored.
                    var message = new MemoryStream();
                    byte[] head;
                    do
                    {
                        head = reader.ReadBytes(8);
                        if (head.Length < 8)
                            return;
                        var body = reader.ReadBytes((head[2] << 8 | head[3]) - 8);
                        message.Write(body, 0, body.Length);
                    }
                    while ((head[1] & 1) == 0);
                    Handle(head[0], message.ToArray());
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException || e is ObjectDisposedException))
                    Console.Error.WriteLine(e);
            }
            finally
            {
                _stream.Close();
            }
        }

        private void Handle(byte type, byte[] data)
        {
            var t = new TdsWriter();
            switch (type)
            {
                case 0x12: // PRELOGIN: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off)
                    var options = new[] { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, BitConverter.GetBytes(_spid), new byte[] { 0 } };
                    int offset = options.Length * 5 + 1;
                    for (int i = 0; i < options.Length; offset += options[i++].Length)
                        t.Write(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[i].Length });
                    t.Write((byte)0xFF);
                    Array.ForEach(options, t.Write);
                    break;
                case 0x10:
                    Login(t, data);
                    break;
                case 0x01: // SQL batch: ALL_HEADERS, then the text
                    int skip = BitConverter.ToInt32(data, 0);
                    Execute(t, false, () => new Batch(_store, _host, _database, new Dictionary<string, object>())
                        .Run(Encoding.Unicode.GetString(data, skip, data.Length - skip)));
                    break;
                case 0x03:
                    Execute(t, true, () => Rpc(data));
                    break;
                case 0x06: // attention: the request has already run to its end
                    t.Done(0xFD, 0x20, 0);
                    break;
            }
            Send(t);
        }

        private void Login(TdsWriter t, byte[] data)
        {
            // Offset/length pairs from byte 36: 0 host name, 1 user, 2 password, 3 app, 4 server, ..., 8 database.
            string Field(int i) => Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 36 + 4 * i), BitConverter.ToUInt16(data, 38 + 4 * i) * 2);
            _host = Field(0);
            string requested = Field(8);
            // An empty database name in the login falls back to master, whereas SQL Server uses
            // the login's default database.
            _database = _store.FindDatabase(requested == "" ? "master" : requested);
            if (_database == null)
            {
                Error(t, 4060, 11, $"Cannot open database \"{requested}\" requested by the login. The login failed.");
                t.Done(0xFD, 2, 0);
                return;
            }
            string packetSize = BitConverter.ToInt32(data, 8).ToString();
            t.Token(0xE3, e => { e.Write((byte)1); e.BVarChar(_database); e.BVarChar("master"); });
            t.Token(0xE3, e => { e.Write((byte)7); e.Write((byte)5); e.Write(Collation); e.Write((byte)0); });
            t.Token(0xE3, e => { e.Write((byte)4); e.BVarChar(packetSize); e.BVarChar(packetSize); });
            t.Token(0xAD, e => { e.Write(new byte[] { 1, 0x74, 0, 0, 4 }); e.BVarChar("Microsoft SQL Server"); e.Write(new byte[] { 16, 0, 3, 0xE8 }); });
            if ((data[27] & 0x10) != 0)
                t.Write(new byte[] { 0xAE, 0xFF }); // FEATUREEXTACK acknowledging nothing
            t.Done(0xFD, 0, 0);
        }

        // RPC: ALL_HEADERS, sp_executesql (by id 10 or name), flags, then @stmt, @params and the user's parameters.
        private IEnumerable<Result> Rpc(byte[] data)
        {
            var r = new BinaryReader(new MemoryStream(data));
            r.BaseStream.Position = r.ReadInt32();
            int nameLength = r.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Chars(r, nameLength);
            if (procedure != "#10" && !Store.Same(procedure, "sp_executesql"))
                throw new TsqlError(2812, $"Could not find stored procedure '{procedure}'.");
            r.ReadUInt16(); // flags
            var values = new List<(string Name, object Value)>();
            while (r.BaseStream.Position < data.Length)
            {
                string name = Chars(r, r.ReadByte());
                r.ReadByte(); // status
                values.Add((name, Value(r)));
            }
            var parameters = values.Skip(2).ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase);
            return new Batch(_store, _host, _database, parameters).Run((string)values[0].Value);
        }

        private static string Chars(BinaryReader r, int count) => Encoding.Unicode.GetString(r.ReadBytes(count * 2));

        private static object Value(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0x68 || type == 0x26) // BITN, INTN: max length, length, value
            {
                r.ReadByte();
                switch (r.ReadByte())
                {
                    case 0: return null;
                    case 1: return type == 0x68 ? (object)(r.ReadByte() != 0) : r.ReadByte();
                    case 2: return r.ReadInt16();
                    case 4: return r.ReadInt32();
                    default: return r.ReadInt64();
                }
            }
            if (type != 0xE7)
                throw new TsqlError(8016, $"Parameter type 0x{type:X2} is not supported.");
            int max = r.ReadUInt16();
            r.ReadBytes(5); // collation
            if (max != 0xFFFF)
            {
                int length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            if (r.ReadUInt64() == ulong.MaxValue) // PLP: total length, then chunks up to a 0 one
                return null;
            var text = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) > 0;)
                text.Write(r.ReadBytes(chunk), 0, chunk);
            return Encoding.Unicode.GetString(text.ToArray());
        }

        // Runs a request and writes its results; the first error ends it.
        private void Execute(TdsWriter t, bool rpc, Func<IEnumerable<Result>> run)
        {
            var results = new List<Result>();
            Exception error = null;
            try
            {
                lock (_store)
                    foreach (var result in run())
                        results.Add(result);
            }
            catch (Exception e)
            {
                error = e;
            }
            for (int i = 0; i < results.Count; i++)
            {
                WriteResult(t, results[i]);
                long count = results[i].Columns.Count > 0 ? results[i].Rows.Count : results[i].Count;
                bool more = rpc || error != null || i < results.Count - 1;
                t.Done(rpc ? (byte)0xFF : (byte)0xFD, (more ? 1 : 0) | (count >= 0 ? 0x10 : 0), Math.Max(count, 0));
            }
            if (error != null)
            {
                Error(t, (error as TsqlError)?.Number ?? 50000, 16, error.Message);
                t.Done(rpc ? (byte)0xFE : (byte)0xFD, 2, 0);
            }
            else if (rpc)
            {
                t.Write(new byte[] { 0x79, 0, 0, 0, 0 }); // RETURNSTATUS 0
                t.Done(0xFE, 0, 0);
            }
            else if (results.Count == 0)
                t.Done(0xFD, 0, 0);
        }

        // COLMETADATA (nullable NVARCHAR(4000), BITN, INTN) and ROW tokens.
        private static void WriteResult(TdsWriter t, Result result)
        {
            if (result.Columns.Count == 0)
                return;
            t.Write((byte)0x81);
            t.Write((ushort)result.Columns.Count);
            foreach (var (name, kind) in result.Columns)
            {
                t.Write(new byte[] { 0, 0, 0, 0, 1, 0 }); // user type, flags
                if (kind == 'S')
                {
                    t.Write(new byte[] { 0xE7, 0x40, 0x1F });
                    t.Write(Collation);
                }
                else
                    t.Write(new[] { kind == 'B' ? (byte)0x68 : (byte)0x26, kind == 'I' ? (byte)4 : (byte)1 });
                t.BVarChar(name);
            }
            foreach (var row in result.Rows)
            {
                t.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    char kind = result.Columns[i].Kind;
                    if (kind == 'S')
                    {
                        var bytes = row[i] == null ? new byte[0] : Encoding.Unicode.GetBytes(row[i].ToString());
                        t.Write((ushort)(row[i] == null ? 0xFFFF : bytes.Length));
                        t.Write(bytes);
                    }
                    else if (row[i] == null)
                        t.Write((byte)0);
                    else if (kind == 'I')
                    {
                        t.Write((byte)4);
                        t.Write(Convert.ToInt32(row[i]));
                    }
                    else
                        t.Write(new[] { (byte)1, Convert.ToByte(row[i]) });
                }
            }
        }

        private void Error(TdsWriter t, int number, byte severity, string message) => t.Token(0xAA, e =>
        {
            e.Write(number);
            e.Write(new byte[] { 1, severity }); // state, class
            e.Write((ushort)message.Length);
            e.Write(Encoding.Unicode.GetBytes(message));
            e.BVarChar(_store.Server);
            e.BVarChar(""); // procedure
            e.Write(1); // line
        });

        // Sends the tokens as tabular result packets (type 4) of at most 4096 bytes.
        private void Send(TdsWriter t)
        {
            var data = ((MemoryStream)t.BaseStream).ToArray();
            for (int offset = 0, id = 1; offset < data.Length; id++)
            {
                // Packets stay at 4096 bytes whatever packet size the login's environment change
                // echoed back, whereas SQL Server uses the negotiated packet size.
                int n = Math.Min(4088, data.Length - offset);
                bool last = offset + n == data.Length;
                _stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), (byte)(_spid >> 8), (byte)_spid, (byte)id, 0 }, 0, 8);
                _stream.Write(data, offset, n);
                offset += n;
            }
        }
    }

    // Writes a token stream, little-endian.
    internal class TdsWriter : BinaryWriter
    {
        public TdsWriter() : base(new MemoryStream()) { }

        public void BVarChar(string s)
        {
            Write((byte)s.Length);
            Write(Encoding.Unicode.GetBytes(s));
        }

        // A token whose body follows its two-byte length.
        public void Token(byte type, Action<TdsWriter> body)
        {
            var inner = new TdsWriter();
            body(inner);
            Write(type);
            Write((ushort)inner.BaseStream.Length);
            Write(((MemoryStream)inner.BaseStream).ToArray());
        }

        public void Done(byte token, int status, long count)
        {
            Write(token);
            Write((ushort)status);
            Write((ushort)0); // current command
            Write(count);
        }
    }
}
