// Stand-in for SQL Server, which can't run here: listens on 127.0.0.1, speaks the part of TDS that
// System.Data.SqlClient uses for the custom actions (PRELOGIN without encryption, LOGIN7, SQL batch,
// RPC sp_executesql with string and null parameters) and hands every statement to an SQLite file.
// It checks no login.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace TestCustomInstallerAction
{
    public static class SqlServer
    {
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0] + ", database file " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static TcpListener Start(int port, string file)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, file)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Serve(TcpClient client, string file)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var db = new SqliteConnection("Data Source=" + file))
            {
                db.Open();
                int type;
                byte[] message;
                while ((message = Receive(stream, out type)) != null)
                {
                    var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    if (type == 0x12)
                    {
                        reply.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                    }
                    else if (type == 0x10)
                    {
                        reply.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00 });
                        reply.Write(new byte[] { 0xAD, 0x0A, 0x00, 0x01, 0x74, 0x00, 0x00, 0x04, 0x00, 0x10, 0x00, 0x00, 0x00 });
                        Done(reply, 0, 0, 0);
                    }
                    else
                    {
                        Execute(db, type, message, reply);
                    }
                    Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                }
            }
        }

        static void Execute(SqliteConnection db, int type, byte[] message, BinaryWriter reply)
        {
            var input = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            input.BaseStream.Position = input.ReadInt32();
            using var command = db.CreateCommand();
            if (type == 0x01)
            {
                command.CommandText = Encoding.Unicode.GetString(input.ReadBytes(message.Length));
            }
            else
            {
                input.ReadBytes(6);
                for (int index = 0; input.BaseStream.Position < message.Length; index++)
                {
                    var name = new string(input.ReadChars(input.ReadByte()));
                    input.ReadBytes(9);
                    var length = input.ReadUInt16();
                    var value = length == 0xFFFF ? null : Encoding.Unicode.GetString(input.ReadBytes(length));
                    if (index == 0)
                    {
                        command.CommandText = value;
                    }
                    else if (index > 1)
                    {
                        command.Parameters.AddWithValue(name, (object)value ?? DBNull.Value);
                    }
                }
            }
            // SQL Server applies the NOLOCK table hint, but this stub deletes the text "WITH
            // (NOLOCK)" from each statement, in any letter case, so the SQLite file runs the
            // statement without it.
            command.CommandText = command.CommandText.Replace("WITH (NOLOCK)", "", StringComparison.OrdinalIgnoreCase);
            try
            {
                int changes = SQLitePCL.raw.sqlite3_total_changes(db.Handle);
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            Rows(reader, reply);
                        }
                    } while (reader.NextResult());
                }
                Done(reply, 0x10, 0, SQLitePCL.raw.sqlite3_total_changes(db.Handle) - changes);
            }
            catch (SqliteException ex)
            {
                // Whatever SQLite reports, this reply carries the same fixed values and only the
                // message text varies. A client therefore sees the SQLite message, not the error
                // that SQL Server would raise for the same statement.
                reply.Write((byte)0xAA);
                reply.Write((short)(14 + 2 * ex.Message.Length));
                reply.Write(50000);
                reply.Write((byte)1);
                reply.Write((byte)16);
                reply.Write((short)ex.Message.Length);
                reply.Write(Encoding.Unicode.GetBytes(ex.Message));
                reply.Write((short)0);
                reply.Write(1);
                Done(reply, 0x02, 0, 0);
            }
        }

        static void Rows(SqliteDataReader reader, BinaryWriter reply)
        {
            reply.Write((byte)0x81);
            reply.Write((short)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var name = reader.GetName(i);
                name = name.Substring(0, Math.Min(name.Length, 128));
                reply.Write(0);
                reply.Write((short)1);
                reply.Write(new byte[] { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                reply.Write((byte)name.Length);
                reply.Write(Encoding.Unicode.GetBytes(name));
            }
            long count = 0;
            for (; reader.Read(); count++)
            {
                reply.Write((byte)0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i))
                    {
                        reply.Write(-1L);
                        continue;
                    }
                    // Every non-null value goes back as text made by Convert.ToString with the
                    // invariant culture. A client reads strings where SQL Server would return
                    // numbers, dates or other typed values.
                    var data = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                    reply.Write((long)data.Length);
                    if (data.Length > 0)
                    {
                        reply.Write(data.Length);
                        reply.Write(data);
                    }
                    reply.Write(0);
                }
            }
            Done(reply, 0x11, 0xC1, count);
        }

        static void Done(BinaryWriter reply, int status, int command, long count)
        {
            reply.Write((byte)0xFD);
            reply.Write((short)status);
            reply.Write((short)command);
            reply.Write(count);
        }

        static byte[] Receive(Stream stream, out int type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    type = 0;
                    return null;
                }
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static void Send(Stream stream, byte[] payload)
        {
            for (int at = 0; at == 0 || at < payload.Length; at += 4088)
            {
                int length = Math.Min(4088, payload.Length - at);
                byte status = (byte)(at + length == payload.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
                stream.Write(payload, at, length);
            }
        }
    }
}
