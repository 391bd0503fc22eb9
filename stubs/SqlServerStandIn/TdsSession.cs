// Stand-in for Microsoft SQL Server: one client connection, speaking TDS 7.4 as System.Data.SqlClient does
// (prelogin without encryption, LOGIN7, SQL batches, sp_executesql RPCs, transaction requests, attention).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    public sealed class TdsSession
    {
        private const byte PacketSqlBatch = 0x01, PacketRpc = 0x03, PacketReply = 0x04, PacketAttention = 0x06,
            PacketTransaction = 0x0E, PacketLogin7 = 0x10, PacketPrelogin = 0x12;
        private const byte StatusEndOfMessage = 0x01, StatusResetConnection = 0x08, StatusResetConnectionSkipTransaction = 0x10;
        private const byte EnvDatabase = 1, EnvLanguage = 2, EnvPacketSize = 4, EnvCollation = 7,
            EnvBeginTransaction = 8, EnvCommitTransaction = 9, EnvRollbackTransaction = 10, EnvResetConnection = 18;

        private readonly Server _server;
        private readonly TcpClient _client;
        private readonly int _id;
        private NetworkStream _stream;
        private int _packetSize = 4096;
        private Session _session;

        public TdsSession(Server server, TcpClient client, int id)
        {
            _server = server;
            _client = client;
            _id = id;
        }

        public void Run()
        {
            try
            {
                using (_client)
                {
                    _stream = _client.GetStream();
                    while (true)
                    {
                        byte type, status;
                        byte[] message = ReadMessage(out type, out status);
                        if (message == null)
                        {
                            break;
                        }
                        if (!Handle(type, status, message))
                        {
                            break;
                        }
                    }
                }
            }
            catch (IOException)
            {
                // client went away
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("session " + _id + ": " + exception);
            }
            finally
            {
                _session?.Dispose();
            }
        }

        private bool Handle(byte type, byte status, byte[] message)
        {
            if (_session != null && (status & (StatusResetConnection | StatusResetConnectionSkipTransaction)) != 0)
            {
                _session.Reset();
            }

            var reply = new TdsWriter();
            if ((status & (StatusResetConnection | StatusResetConnectionSkipTransaction)) != 0)
            {
                reply.EnvChange(EnvResetConnection, "", "");
            }

            switch (type)
            {
                case PacketPrelogin:
                    WriteMessage(PreloginReply());
                    return true;
                case PacketLogin7:
                    return Login(message);
                case PacketSqlBatch:
                    Batch(reply, Encoding.Unicode.GetString(message, SkipAllHeaders(message), message.Length - SkipAllHeaders(message)), null, false);
                    break;
                case PacketRpc:
                    Rpc(reply, message);
                    break;
                case PacketTransaction:
                    Transaction(reply, message);
                    break;
                case PacketAttention:
                    reply.Done(0xFD, TdsWriter.DoneAttention, false, 0);
                    break;
                default:
                    return false;
            }
            WriteMessage(reply.ToArray());
            return true;
        }

        private static byte[] PreloginReply()
        {
            // options: version, encryption (not supported), instance, thread id, MARS
            byte[][] data =
            {
                new byte[] { Server.VersionMajor, Server.VersionMinor, Server.VersionBuild >> 8, Server.VersionBuild & 0xFF, 0, 0 },
                new byte[] { 2 },
                new byte[] { 0 },
                new byte[0],
                new byte[] { 0 }
            };
            var writer = new MemoryStream();
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                writer.WriteByte((byte)i);
                writer.WriteByte((byte)(offset >> 8));
                writer.WriteByte((byte)offset);
                writer.WriteByte(0);
                writer.WriteByte((byte)data[i].Length);
                offset += data[i].Length;
            }
            writer.WriteByte(0xFF);
            foreach (byte[] option in data)
            {
                writer.Write(option, 0, option.Length);
            }
            return writer.ToArray();
        }

        private bool Login(byte[] login)
        {
            Func<int, string> text = position =>
            {
                int offset = BitConverter.ToUInt16(login, position), length = BitConverter.ToUInt16(login, position + 2);
                return Encoding.Unicode.GetString(login, offset, length * 2);
            };
            int packetSize = BitConverter.ToInt32(login, 8);
            string user = text(40);
            byte[] password = new byte[BitConverter.ToUInt16(login, 46) * 2];
            Array.Copy(login, BitConverter.ToUInt16(login, 44), password, 0, password.Length);
            for (int i = 0; i < password.Length; i++)
            {
                byte b = (byte)(password[i] ^ 0xA5);
                password[i] = (byte)((b << 4) | (b >> 4));
            }
            string database = text(68);

            var reply = new TdsWriter();
            try
            {
                _session = _server.Login(_id, user, Encoding.Unicode.GetString(password), database);
            }
            catch (SqlFailure failure)
            {
                reply.Message(true, failure.Number, failure.Severity, failure.Message, Server.Name);
                reply.Done(0xFD, TdsWriter.DoneError, false, 0);
                WriteMessage(reply.ToArray());
                return false;
            }

            if (packetSize >= 512 && packetSize <= 32767)
            {
                _packetSize = packetSize;
            }
            reply.EnvChange(EnvDatabase, _session.Database, "master");
            // The language is always reported as us_english here, whereas SQL Server reports the
            // login's own default language.
            reply.EnvChange(EnvLanguage, "us_english", "");
            // The collation is fixed here, whereas SQL Server reports the collation it is
            // configured with.
            reply.EnvChangeBinary(EnvCollation, TdsWriter.Collation, new byte[0]);
            reply.LoginAck("Microsoft SQL Server", Server.VersionMajor, Server.VersionMinor, Server.VersionBuild);
            reply.EnvChange(EnvPacketSize, _packetSize.ToString(), "4096");
            reply.Done(0xFD, TdsWriter.DoneFinal, false, 0);
            WriteMessage(reply.ToArray());
            return true;
        }

        private static int SkipAllHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        /// <summary>Runs a batch and writes its results; in an RPC each statement ends with DONEINPROC, then DONEPROC.</summary>
        private void Batch(TdsWriter reply, string sql, Dictionary<string, object> parameters, bool procedure)
        {
            string database = _session.Database;
            SqlFailure failure = null;
            var results = new List<StatementResult>();
            try
            {
                _session.Execute(sql, parameters, results);
            }
            catch (SqlFailure caught)
            {
                failure = caught;
            }

            if (_session.Database != database)
            {
                reply.EnvChange(EnvDatabase, _session.Database, database);
            }

            int inTransaction = _session.InTransaction ? TdsWriter.DoneInTransaction : 0;
            for (int i = 0; i < results.Count; i++)
            {
                StatementResult result = results[i];
                if (result.Columns != null)
                {
                    reply.ResultSet(result);
                }
                bool last = i == results.Count - 1 && failure == null && !procedure;
                long count = result.Columns != null ? result.Rows.Count : result.RowsAffected ?? 0;
                int status = (last ? TdsWriter.DoneFinal : TdsWriter.DoneMore) | inTransaction |
                    (result.Columns != null || result.RowsAffected.HasValue ? TdsWriter.DoneCount : 0);
                reply.Done(procedure ? (byte)0xFF : (byte)0xFD, status, result.Columns != null, count);
            }

            if (failure != null)
            {
                reply.Message(true, failure.Number, failure.Severity, failure.Message, Server.Name);
                if (!procedure)
                {
                    reply.Done(0xFD, TdsWriter.DoneError | inTransaction, false, 0);
                }
            }
            if (procedure)
            {
                // The return status is only 0 or 1 here, whereas SQL Server sends the value the
                // procedure itself returns.
                reply.ReturnStatus(failure == null ? 0 : 1);
                reply.Done(0xFE, (failure == null ? TdsWriter.DoneFinal : TdsWriter.DoneError) | inTransaction, false, 0);
            }
            else if (results.Count == 0 && failure == null)
            {
                reply.Done(0xFD, TdsWriter.DoneFinal | inTransaction, false, 0);
            }
        }

        private void Rpc(TdsWriter reply, byte[] message)
        {
            var reader = new TdsReader(message, SkipAllHeaders(message));
            int nameLength = reader.UShort();
            // Only procedure id 10, sp_executesql, is recognised here; SQL Server also accepts the
            // ids of other system procedures such as sp_prepare and sp_execute, which this stub
            // names ? and runs as an EXEC statement.
            string procedure = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "?") : reader.Chars(nameLength);
            reader.UShort(); // option flags

            var values = new List<KeyValuePair<string, object>>();
            while (!reader.End)
            {
                string name = reader.BVarChar();
                // The status flags are ignored, so output parameters never get RETURNVALUE tokens
                // back as they do from SQL Server.
                reader.Byte(); // status flags
                values.Add(new KeyValuePair<string, object>(name, reader.TypedValue()));
            }

            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
            {
                // other procedures are run as an EXEC statement
                var text = new StringBuilder("EXEC " + procedure);
                var named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < values.Count; i++)
                {
                    string name = string.IsNullOrEmpty(values[i].Key) ? "@p" + i : values[i].Key;
                    text.Append(i == 0 ? " " : ", ").Append(name);
                    named[name] = values[i].Value;
                }
                Batch(reply, text.ToString(), named, true);
                return;
            }

            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The second value, the parameter declaration string, is skipped here, whereas SQL
            // Server uses it to type and check the parameters.
            for (int i = 2; i < values.Count; i++)
            {
                parameters[values[i].Key] = values[i].Value;
            }
            Batch(reply, (string)values[0].Value, parameters, true);
        }

        private void Transaction(TdsWriter reply, byte[] message)
        {
            var reader = new TdsReader(message, SkipAllHeaders(message));
            // Only the request type is read; the fields after it, such as the isolation level and
            // transaction name, are ignored, unlike in SQL Server.
            int request = reader.UShort();
            try
            {
                switch (request)
                {
                    case 5: // begin
                        reply.EnvChangeBinary(EnvBeginTransaction, _session.BeginTransaction(), new byte[0]);
                        break;
                    case 7: // commit
                        reply.EnvChangeBinary(EnvCommitTransaction, new byte[0], _session.EndTransaction(true));
                        break;
                    case 8: // rollback
                        reply.EnvChangeBinary(EnvRollbackTransaction, new byte[0], _session.EndTransaction(false));
                        break;
                    // Save-point and distributed-transaction requests get error 50000 here,
                    // whereas SQL Server supports them.
                    default:
                        throw new SqlFailure(50000, "Transaction request " + request + " is not supported.");
                }
                reply.Done(0xFD, TdsWriter.DoneFinal, false, 0);
            }
            catch (SqlFailure failure)
            {
                reply.Message(true, failure.Number, failure.Severity, failure.Message, Server.Name);
                reply.Done(0xFD, TdsWriter.DoneError, false, 0);
            }
        }

        private byte[] ReadMessage(out byte type, out byte status)
        {
            var message = new MemoryStream();
            type = 0;
            status = 0;
            var header = new byte[8];
            bool first = true;
            while (true)
            {
                if (!ReadExactly(header))
                {
                    return null;
                }
                if (first)
                {
                    type = header[0];
                    status = header[1];
                    first = false;
                }
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
                if ((header[1] & StatusEndOfMessage) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = _stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private void WriteMessage(byte[] payload)
        {
            int chunk = _packetSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(chunk, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                var packet = new byte[length + 8];
                packet[0] = PacketReply;
                packet[1] = last ? StatusEndOfMessage : (byte)0;
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[4] = (byte)(_id >> 8);
                packet[5] = (byte)_id;
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                _stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < payload.Length);
        }
    }
}
