// Stand-in for the ERP's SQL Server: speaks just enough of TDS 7.4 on 127.0.0.1:1433 for what the
// program calls through System.Data.SqlClient, and hands every SQL batch to PostgreSQL, which does
// the real work.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;

// Only the first result set of each batch is sent back, since the reader never moves to the next
// one, unlike SQL Server, which returns every result set of a batch.
var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)).Start();
}

static void Serve(TcpClient client)
{
    NpgsqlConnection? pg = null;
    try
    {
        var stream = client.GetStream();
        while (true)
        {
            var (type, data) = Receive(stream);
            var reply = new BinaryWriter(new MemoryStream());
            if (type == 0x12)
                // PRELOGIN: VERSION, ENCRYPTION not supported, INSTOPT, THREADID, MARS off.
                reply.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                    15, 0, 0, 0, 0, 0, 2, 0, 0 });
            else if (type == 0x10)
            {
                string Field(int at) => Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);
                int start = BitConverter.ToUInt16(data, 44);
                for (int i = start; i < start + BitConverter.ToUInt16(data, 46) * 2; i++)
                {
                    int b = data[i] ^ 0xA5;
                    data[i] = (byte)(b << 4 | b >> 4);
                }
                pg = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
                    { Host = "localhost", Username = Field(40), Password = Field(44), Database = Field(68) }.ConnectionString);
                try
                {
                    pg.Open();
                    reply.Write(new byte[] { 0xE3, 19, 0, 4 });
                    Name(reply, "4096");
                    Name(reply, "4096");
                    reply.Write(new byte[] { 0xAD, 28, 0, 1, 0x74, 0, 0, 4 });
                    Name(reply, "SqlServer");
                    reply.Write(new byte[] { 15, 0, 0, 0 });
                    Done(reply, 0, 0, 0);
                }
                catch (NpgsqlException e)
                {
                    Error(reply, e.Message, 14);
                }
            }
            else if (type == 0x01)
            {
                int headers = BitConverter.ToInt32(data, 0);
                try
                {
                    using var reader = new NpgsqlCommand(Encoding.Unicode.GetString(data, headers, data.Length - headers), pg).ExecuteReader();
                    // Each column's type info: NVARCHAR with its collation, INTN or FLTN with its size.
                    var kinds = Enumerable.Range(0, reader.FieldCount).Select(c => Type.GetTypeCode(reader.GetFieldType(c)) switch
                    {
                        TypeCode.Int16 or TypeCode.Int32 => new byte[] { 0x26, 4 },
                        TypeCode.Int64 => new byte[] { 0x26, 8 },
                        TypeCode.Single or TypeCode.Double or TypeCode.Decimal => new byte[] { 0x6D, 8 },
                        _ => new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 },
                    }).ToArray();
                    if (kinds.Length > 0)
                    {
                        reply.Write((byte)0x81);
                        reply.Write((ushort)kinds.Length);
                        for (int c = 0; c < kinds.Length; c++)
                        {
                            reply.Write(new byte[] { 0, 0, 0, 0, 1, 0 });
                            reply.Write(kinds[c]);
                            Name(reply, reader.GetName(c));
                        }
                    }
                    long rows = 0;
                    for (; reader.Read(); rows++)
                    {
                        reply.Write((byte)0xD1);
                        for (int c = 0; c < kinds.Length; c++)
                        {
                            object value = reader.GetValue(c);
                            if (kinds[c][0] == 0xE7)
                            {
                                var text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!);
                                reply.Write((ushort)(value is DBNull ? 0xFFFF : text.Length));
                                reply.Write(text);
                            }
                            else if (value is DBNull)
                                reply.Write((byte)0);
                            else
                            {
                                reply.Write(kinds[c][1]);
                                if (kinds[c][0] == 0x6D) reply.Write(Convert.ToDouble(value));
                                else if (kinds[c][1] == 4) reply.Write(Convert.ToInt32(value));
                                else reply.Write(Convert.ToInt64(value));
                            }
                        }
                    }
                    Done(reply, 0x10, 0xC1, kinds.Length > 0 ? rows : reader.RecordsAffected);
                }
                catch (NpgsqlException e)
                {
                    Error(reply, e.Message, 16);
                }
            }
            // Any message type other than PRELOGIN, LOGIN7 or SQL batch gets an empty reply,
            // unlike SQL Server, which answers RPC and attention requests too.
            Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
        }
    }
    catch (IOException)
    {
    }
    finally
    {
        pg?.Dispose();
        client.Dispose();
    }
}

// Joins the packets of one message until the one whose status marks it last.
static (byte, byte[]) Receive(Stream stream)
{
    var payload = new MemoryStream();
    var header = new byte[8];
    do
    {
        stream.ReadExactly(header);
        var part = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(part);
        payload.Write(part);
    } while ((header[1] & 1) == 0);
    return (header[0], payload.ToArray());
}

static void Send(Stream stream, byte[] payload)
{
    int at = 0;
    do
    {
        int length = Math.Min(4088, payload.Length - at);
        stream.Write(new byte[] { 4, (byte)(at + length == payload.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
        stream.Write(payload, at, length);
        at += length;
    } while (at < payload.Length);
}

static void Name(BinaryWriter reply, string name)
{
    reply.Write((byte)name.Length);
    reply.Write(Encoding.Unicode.GetBytes(name));
}

static void Done(BinaryWriter reply, ushort status, ushort command, long rows)
{
    reply.Write((byte)0xFD);
    reply.Write(status);
    reply.Write(command);
    reply.Write(rows);
}

// An ERROR token and a DONE that marks the error, so that the client throws SqlException.
static void Error(BinaryWriter reply, string message, byte severity)
{
    reply.Write((byte)0xAA);
    reply.Write((ushort)(14 + message.Length * 2));
    reply.Write(50000);
    reply.Write((byte)1);
    reply.Write(severity);
    reply.Write((ushort)message.Length);
    reply.Write(Encoding.Unicode.GetBytes(message));
    reply.Write(new byte[6]);
    Done(reply, 2, 0, 0);
}
