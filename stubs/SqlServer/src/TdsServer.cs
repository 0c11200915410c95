// Stand-in for SQL Server (not the real server): a TDS listener on 127.0.0.1 that SqlClient logs
// in to without encryption and calls the OnlineAk stored procedures on; OnlineAkDatabase answers
// them. It reads PRELOGIN, LOGIN7, RPC, SQL batch and transaction manager requests and writes the
// tokens SqlClient reads back; any other request gets an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;
        private const byte PreLogin = 0x12, Login7 = 0x10, Rpc = 0x03, SqlBatch = 0x01, TransactionManager = 0x0E, ServerMessage = 0x04;

        private readonly OnlineAkDatabase _database;
        private readonly TcpListener _listener;

        public TdsServer(OnlineAkDatabase database, int port)
        {
            _database = database;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                // The connection's open transaction, rolled back when the connection ends with it.
                OnlineAkDatabase.Transaction transaction = null;
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        if (type == PreLogin) Send(stream, PreLoginAnswer());
                        else if (type == Login7) Send(stream, LoginAnswer());
                        else if (type == Rpc) Send(stream, Call(message, transaction));
                        else if (type == SqlBatch) Send(stream, Batch(message, transaction));
                        else if (type == TransactionManager) Send(stream, Transact(message, ref transaction));
                        else Send(stream, Failure(new TdsWriter(), new DatabaseError(50000, "The stand-in does not serve TDS requests of type 0x" + type.ToString("X2") + "."), "", 0xFD).ToArray());
                    }
                }
                catch (IOException)
                {
                }
                finally
                {
                    if (transaction != null) _database.Rollback(transaction);
                }
            }
        }

        /// <summary>Joins the packets of one message; null when the client has gone.</summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!ReadExactly(stream, header, 8)) return null;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, body, body.Length)) return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);

            return message.ToArray();
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0) return false;
                read += n;
            }

            return true;
        }

        private static void Send(Stream stream, byte[] message)
        {
            // Bytes 4 and 5 of each header, the SPID, and byte 7, the window, are left at zero,
            // whereas SQL Server puts the session's SPID in the headers of its replies.
            byte packetId = 1;
            for (var offset = 0; offset < message.Length || offset == 0; offset += PacketSize - 8)
            {
                var length = Math.Min(PacketSize - 8, message.Length - offset);
                var last = offset + length >= message.Length;
                var packet = new byte[length + 8];
                packet[0] = ServerMessage;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Buffer.BlockCopy(message, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                if (last) break;
            }
        }

        private static byte[] PreLoginAnswer()
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty), MARS, then
            // their data after the 0xFF terminator.
            const int dataStart = 5 * 5 + 1;
            var w = new TdsWriter();
            var options = new[] { new byte[] { 0x00, 6 }, new byte[] { 0x01, 1 }, new byte[] { 0x02, 1 }, new byte[] { 0x03, 0 }, new byte[] { 0x04, 1 } };
            var offset = dataStart;
            foreach (var option in options)
            {
                w.Byte(option[0]);
                w.BigEndianUShort(offset);
                w.BigEndianUShort(option[1]);
                offset += option[1];
            }

            w.Byte(0xFF);
            w.Bytes(15, 0, 0x07, 0xD0, 0, 0);
            w.Bytes(0x02, 0x00, 0x00);
            return w.ToArray();
        }

        /// <summary>
        /// Every LOGIN7 is accepted without being read, so the user name, password and requested
        /// database play no part. SQL Server checks the login and answers a failed one with an
        /// error instead of a LOGINACK.
        /// </summary>
        private static byte[] LoginAnswer()
        {
            var w = new TdsWriter();
            var ack = new TdsWriter();
            ack.Byte(1);
            ack.Bytes(0x74, 0x00, 0x00, 0x04);
            ack.BVarChar("OnlineAk stand-in");
            ack.Bytes(15, 0, 0x07, 0xD0);
            w.Token(0xAD, ack);

            // The database change always names OnlineAk, whatever database the login asked for,
            // while SQL Server moves to the database the login requested.
            w.Token(0xE3, new TdsWriter().Byte(1).BVarChar("OnlineAk").BVarChar("master"));
            w.Token(0xE3, new TdsWriter().Byte(7).Byte(5).Bytes(0x09, 0x04, 0xD0, 0x00, 0x34).Byte(0));
            // The packet size is always given as 4096, whereas SQL Server answers with the size
            // the login requested when that size is within its limits.
            w.Token(0xE3, new TdsWriter().Byte(4).BVarChar(PacketSize.ToString()).BVarChar(PacketSize.ToString()));
            w.Done(0xFD, 0, 0, 0);
            return w.ToArray();
        }

        private byte[] Call(byte[] message, OnlineAkDatabase.Transaction transaction)
        {
            var r = new TdsReader(message);
            r.Skip((int)r.UInt() - 4);
            // Only a procedure given by name is read here. SQL Server also accepts 0xFFFF in this
            // place followed by the number of a built-in procedure, which is how SqlClient sends
            // parameterized text commands.
            var procedure = r.Unicode(r.UShort());
            r.UShort();

            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (!r.AtEnd)
            {
                var name = r.Unicode(r.Byte());
                // The parameter's status flags are read and dropped, so an output parameter never
                // gets the RETURNVALUE token that SQL Server sends back for it.
                r.Byte();
                parameters[name] = r.Value(r.TypeInfo());
            }

            return Run(procedure, parameters, transaction, 0xFE);
        }

        /// <summary>
        /// A batch whose text is a procedure name, with or without a leading EXEC, runs that
        /// procedure with no parameters, as SQL Server does; other text is an unknown procedure.
        /// </summary>
        private byte[] Batch(byte[] message, OnlineAkDatabase.Transaction transaction)
        {
            var r = new TdsReader(message);
            var headers = (int)r.UInt();
            r.Skip(headers - 4);
            var text = Regex.Replace(r.Unicode((message.Length - headers) / 2).Trim(), @"^exec\s+", "", RegexOptions.IgnoreCase);
            return Run(text, new Dictionary<string, object>(), transaction, 0xFD);
        }

        /// <summary>The procedure's result sets, RETURNSTATUS and a final DONE (done token), or its error.</summary>
        private byte[] Run(string procedure, IDictionary<string, object> parameters, OnlineAkDatabase.Transaction transaction, byte done)
        {
            var w = new TdsWriter();
            try
            {
                _database.Call(procedure, parameters, transaction, w);
                // The return status is always 0 here, while SQL Server sends the value the
                // procedure actually returned.
                w.Byte(0x79).Int(0);
                w.Done(done, 0, 0xC1, 0);
            }
            catch (DatabaseError error)
            {
                // A batch's error names no procedure.
                Failure(w, error, done == 0xFE ? procedure : "", done);
            }

            return w.ToArray();
        }

        /// <summary>
        /// Begin, commit or rollback of the connection's transaction: an ENVCHANGE with the
        /// transaction descriptor (new on begin, old on commit and rollback), then DONE.
        /// </summary>
        private byte[] Transact(byte[] message, ref OnlineAkDatabase.Transaction transaction)
        {
            var r = new TdsReader(message);
            r.Skip((int)r.UInt() - 4);
            var request = r.UShort();
            var w = new TdsWriter();
            if (request == 5)
            {
                transaction = _database.Begin();
                w.Token(0xE3, new TdsWriter().Byte(8).Byte(8).Long(transaction.Descriptor).Byte(0));
            }
            else if ((request == 7 || request == 8) && transaction != null)
            {
                if (request == 7) _database.Commit(transaction);
                else _database.Rollback(transaction);
                w.Token(0xE3, new TdsWriter().Byte(request + 2).Byte(0).Byte(8).Long(transaction.Descriptor));
                transaction = null;
            }
            else
            {
                var error = request == 7 || request == 8
                    ? new DatabaseError(request == 7 ? 3902 : 3903, "The " + (request == 7 ? "COMMIT" : "ROLLBACK") + " TRANSACTION request has no corresponding BEGIN TRANSACTION.")
                    : new DatabaseError(50000, "The stand-in does not serve transaction manager request " + request + ".");
                return Failure(w, error, "", 0xFD).ToArray();
            }

            return w.Done(0xFD, 0, 0, 0).ToArray();
        }

        /// <summary>An ERROR token for the error, then the done token with its error bit.</summary>
        private static TdsWriter Failure(TdsWriter w, DatabaseError error, string procedure, byte done)
        {
            var e = new TdsWriter().Int(error.Number).Byte(1).Byte(16).UsVarChar(error.Message).BVarChar("OnlineAk stand-in").BVarChar(procedure).Int(1);
            return w.Token(0xAA, e).Done(done, 0x0002, 0xC1, 0);
        }
    }

    /// <summary>A procedure's failure, sent to the client as an ERROR token.</summary>
    public class DatabaseError : Exception
    {
        public DatabaseError(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; private set; }
    }

    /// <summary>The column types that the stand-in's result sets use.</summary>
    public enum SqlType
    {
        Int,
        NVarChar,
        DateTime
    }

    public class TdsWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        public TdsWriter()
        {
            _writer = new BinaryWriter(_stream, Encoding.Unicode);
        }

        public byte[] ToArray()
        {
            return _stream.ToArray();
        }

        public TdsWriter Byte(int value) { _writer.Write((byte)value); return this; }
        public TdsWriter Bytes(params byte[] value) { _writer.Write(value); return this; }
        public TdsWriter UShort(int value) { _writer.Write((ushort)value); return this; }
        public TdsWriter Int(int value) { _writer.Write(value); return this; }
        public TdsWriter Long(long value) { _writer.Write(value); return this; }
        public TdsWriter BigEndianUShort(int value) { return Byte(value >> 8).Byte(value); }
        public TdsWriter BVarChar(string value) { return Byte(value.Length).Bytes(Encoding.Unicode.GetBytes(value)); }
        public TdsWriter UsVarChar(string value) { return UShort(value.Length).Bytes(Encoding.Unicode.GetBytes(value)); }

        /// <summary>A token with a USHORT length before its data.</summary>
        public TdsWriter Token(byte token, TdsWriter data)
        {
            var bytes = data.ToArray();
            return Byte(token).UShort(bytes.Length).Bytes(bytes);
        }

        public TdsWriter Done(byte token, int status, int command, long rows)
        {
            return Byte(token).UShort(status).UShort(command).Long(rows);
        }

        /// <summary>COLMETADATA, a ROW per row and DONEINPROC: one result set of a procedure.</summary>
        public void ResultSet(string[] names, SqlType[] types, IList<object[]> rows)
        {
            Byte(0x81).UShort(names.Length);
            for (var i = 0; i < names.Length; i++)
            {
                // Every column is sent as nullable with user type 0, whereas SQL Server sends each
                // column's own flags.
                Int(0).UShort(0x0001);
                if (types[i] == SqlType.Int) Byte(0x26).Byte(4);
                else if (types[i] == SqlType.DateTime) Byte(0x6F).Byte(8);
                else Byte(0xE7).UShort(8000).Bytes(0x09, 0x04, 0xD0, 0x00, 0x34);
                BVarChar(names[i]);
            }

            foreach (var row in rows)
            {
                Byte(0xD1);
                for (var i = 0; i < names.Length; i++)
                {
                    var value = row[i];
                    if (types[i] == SqlType.Int)
                    {
                        if (value == null) Byte(0);
                        else Byte(4).Int((int)value);
                    }
                    else if (types[i] == SqlType.DateTime)
                    {
                        var time = (DateTime)value;
                        Byte(8).Int((time.Date - new DateTime(1900, 1, 1)).Days).Int((int)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
                    }
                    else if (value == null)
                    {
                        UShort(0xFFFF);
                    }
                    else
                    {
                        var text = Encoding.Unicode.GetBytes((string)value);
                        UShort(text.Length).Bytes(text);
                    }
                }
            }

            Done(0xFF, 0x0011, 0xC1, rows.Count);
        }
    }

    public class TdsReader
    {
        private readonly byte[] _data;
        private int _position;

        public TdsReader(byte[] data)
        {
            _data = data;
        }

        public bool AtEnd
        {
            get { return _position >= _data.Length; }
        }

        public void Skip(int count) { _position += count; }
        public byte Byte() { return _data[_position++]; }
        public ushort UShort() { var value = BitConverter.ToUInt16(_data, _position); _position += 2; return value; }
        public uint UInt() { var value = BitConverter.ToUInt32(_data, _position); _position += 4; return value; }

        public string Unicode(int characters)
        {
            var value = Encoding.Unicode.GetString(_data, _position, characters * 2);
            _position += characters * 2;
            return value;
        }

        /// <summary>TYPE_INFO of a parameter or table column: its type byte, with the columns of a table.</summary>
        public object[] TypeInfo()
        {
            var type = Byte();
            switch (type)
            {
                case 0x26:
                case 0x68:
                    Byte();
                    return new object[] { type };
                case 0xA7:
                case 0xE7:
                    UShort();
                    Skip(5);
                    return new object[] { type };
                case 0xF3:
                    for (var i = 0; i < 3; i++) Skip(Byte() * 2);
                    var count = UShort();
                    var columns = new List<object[]>();
                    for (var i = 0; count != 0xFFFF && i < count; i++)
                    {
                        Skip(6);
                        columns.Add(TypeInfo());
                        Skip(Byte() * 2);
                    }

                    return new object[] { type, columns };
                // Any other parameter type is refused, while SQL Server accepts every TDS data
                // type, such as dates, decimals or binary data.
                default:
                    throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }

        /// <summary>A value of that type: int, bool, string, a table as a list of rows, or null.</summary>
        public object Value(object[] typeInfo)
        {
            switch ((byte)typeInfo[0])
            {
                case 0x26:
                    var intLength = Byte();
                    if (intLength == 0) return null;
                    var number = intLength == 1 ? _data[_position] : intLength == 2 ? BitConverter.ToInt16(_data, _position) : BitConverter.ToInt32(_data, _position);
                    Skip(intLength);
                    return number;
                case 0x68:
                    return Byte() == 0 ? null : (object)(Byte() != 0);
                case 0xA7:
                case 0xE7:
                    var length = UShort();
                    if (length == 0xFFFF) return null;
                    var encoding = (byte)typeInfo[0] == 0xA7 ? Encoding.GetEncoding("iso-8859-1") : Encoding.Unicode;
                    var text = encoding.GetString(_data, _position, length);
                    Skip(length);
                    return text;
                default:
                    // A table: optional metadata tokens up to 0x00, then 0x01 and a value per
                    // column for each row, up to 0x00.
                    var columns = (List<object[]>)typeInfo[1];
                    byte token;
                    while ((token = Byte()) != 0x00) Skip(UShort() * (token == 0x10 ? 2 : 3));
                    var rows = new List<object[]>();
                    while (Byte() == 0x01)
                    {
                        var row = new object[columns.Count];
                        for (var i = 0; i < row.Length; i++) row[i] = Value(columns[i]);
                        rows.Add(row);
                    }

                    return rows;
            }
        }
    }
}
