// Stand-in for SQL Server and the payment gateway, run from the checkout by run.sh. It answers TDS on
// 127.0.0.1:1433 with the one procedure the Mandate page calls, sp_MandateList_CRM, read from
// stubs/mandates.csv, and plays the gateway on http://127.0.0.1:8081: POST /api/JusPayExecuteMandate
// unwraps the AES key with run/gateway.key, decrypts the mandate and prints one line for it.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

// Loads the CSV rows, the bearer token from Web.config and the RSA private key once at startup,
// then runs both servers in one process. Each SQL connection runs on its own task and reads the
// same in-memory table, while the gateway loop on the main thread handles one HTTP request at a
// time. A request that is not that POST gets 404 and a wrong bearer token gets 401. Any body that
// fails to parse or decrypt, or a mandate that lacks either printed property, gets 400 and a
// "refused" line on standard error.
var table = File.ReadAllLines("stubs/mandates.csv").Select(line => line.Split(',')).ToList();
var token = XDocument.Load("src/Web.config").Descendants("add").Single(e => (string?)e.Attribute("key") == "token").Attribute("value")!.Value;
var rsa = RSA.Create();
rsa.ImportFromPem(File.ReadAllText("run/gateway.key"));
byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

var sql = new TcpListener(IPAddress.Loopback, 1433);
sql.Start();
_ = Task.Run(async () => { while (true) { var client = await sql.AcceptTcpClientAsync(); _ = Task.Run(() => ServeSql(client)); } });

var gateway = new HttpListener();
gateway.Prefixes.Add("http://127.0.0.1:8081/");
gateway.Start();
while (true)
{
    var context = await gateway.GetContextAsync();
    try
    {
        context.Response.StatusCode = ExecuteMandate(context.Request);
        context.Response.Close();
    }
    catch (ObjectDisposedException) { } // HttpListener has already answered a malformed request
}

int ExecuteMandate(HttpListenerRequest request)
{
    if (request.HttpMethod != "POST" || request.Url!.AbsolutePath != "/api/JusPayExecuteMandate") return 404;
    if (request.Headers["Authorization"] != "Bearer " + token) return 401;
    try
    {
        var body = JsonDocument.Parse(request.InputStream).RootElement;
        byte[] Field(string name) => Convert.FromBase64String(body.GetProperty(name).GetString()!);
        using var aes = Aes.Create();
        aes.Key = rsa.Decrypt(Field("encryptedKey"), RSAEncryptionPadding.Pkcs1);
        var mandate = JsonDocument.Parse(aes.DecryptCbc(Field("encryptedData"), Field("iv"))).RootElement;
        Console.WriteLine($"executed ApplicationNo={mandate.GetProperty("ApplicationNo")} MerchantRequestId={mandate.GetProperty("MerchantRequestId")}");
        return 200;
    }
    catch (Exception e)
    {
        Console.Error.WriteLine("refused: " + e.Message);
        return 400;
    }
}

// One client connection: PRELOGIN, LOGIN7, then RPC requests until the client closes it. Anything else,
// or a procedure other than sp_MandateList_CRM, closes the connection.
void ServeSql(TcpClient client)
{
    using var stream = client.GetStream();
    try
    {
        while (true)
        {
            var (type, message) = ReadMessage(stream);
            var reply = new BinaryWriter(new MemoryStream());
            if (type == 0x12) // PRELOGIN: VERSION, ENCRYPTION = not supported
                reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
            else if (type == 0x10) // LOGIN7: LOGINACK, collation, database, DONE
            {
                Token(reply, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(t, "stubs"); t.Write(1); });
                Token(reply, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(collation); t.Write((byte)0); });
                Token(reply, 0xE3, t => { t.Write((byte)1); BVarChar(t, "CRM"); BVarChar(t, ""); });
                Done(reply, 0xFD, 0, 0);
            }
            else if (type == 0x03 && ReadCall(message) is (string procedure, string ids) && procedure == "sp_MandateList_CRM")
            {
                var wanted = ids.Split(',').Select(id => id.Trim()).ToList();
                var rows = table.Skip(1).Where(row => ids == "" || wanted.Contains(row[1])).ToList();
                reply.Write((byte)0x81);
                reply.Write((ushort)table[0].Length);
                foreach (var column in table[0])
                {
                    reply.Write(0); reply.Write((ushort)1); reply.Write((byte)0xE7); reply.Write((ushort)200); reply.Write(collation);
                    BVarChar(reply, column);
                }
                foreach (var row in rows)
                {
                    reply.Write((byte)0xD1);
                    foreach (var value in row) { reply.Write((ushort)(value.Length * 2)); reply.Write(Encoding.Unicode.GetBytes(value)); }
                }
                Done(reply, 0xFF, 0x10, rows.Count); // the count is valid
                reply.Write((byte)0x79); reply.Write(0);
                Done(reply, 0xFE, 0, 0);
            }
            else return;
            Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
        }
    }
    catch (IOException) { } // the client closed the connection
}

// RPC request: ALL_HEADERS, procedure name, option flags, then one NVARCHAR parameter.
(string, string) ReadCall(byte[] message)
{
    var reader = new BinaryReader(new MemoryStream(message));
    reader.ReadBytes(reader.ReadInt32() - 4);
    var procedure = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16() * 2));
    reader.ReadUInt16();
    reader.ReadBytes(reader.ReadByte() * 2 + 1 + 1 + 2 + 5); // name, status, type, max length, collation
    var length = reader.ReadUInt16();
    return (procedure, length == 0xFFFF ? "" : Encoding.Unicode.GetString(reader.ReadBytes(length)));
}

(byte, byte[]) ReadMessage(Stream stream)
{
    var message = new MemoryStream();
    var header = new byte[8];
    do
    {
        stream.ReadExactly(header);
        var body = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(body);
        message.Write(body);
    } while ((header[1] & 1) == 0);
    return (header[0], message.ToArray());
}

void Send(Stream stream, byte[] data)
{
    const int size = 4096 - 8;
    for (int offset = 0; ; offset += size)
    {
        int length = Math.Min(size, data.Length - offset);
        bool last = offset + length == data.Length;
        stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
        stream.Write(data, offset, length);
        if (last) return;
    }
}

void Token(BinaryWriter writer, byte token, Action<BinaryWriter> write)
{
    var body = new MemoryStream();
    write(new BinaryWriter(body));
    writer.Write(token); writer.Write((ushort)body.Length); writer.Write(body.ToArray());
}

void Done(BinaryWriter writer, byte token, ushort status, long rows)
{
    writer.Write(token); writer.Write(status); writer.Write((ushort)0); writer.Write(rows);
}

void BVarChar(BinaryWriter writer, string text)
{
    writer.Write((byte)text.Length); writer.Write(Encoding.Unicode.GetBytes(text));
}
