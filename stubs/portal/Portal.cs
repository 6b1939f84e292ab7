// Stand-in for what can't be had here: the update and news site game-portal.example and the
// Torririo game server. Not the real services. Usage:
//   mono Portal.exe PORT CLIENT_FOLDER FEED_JSON [FLAGS_JSON]
// HTTPS on 127.0.0.1:PORT (certificate stubs/server.pfx), everything re-read on every request:
//   /launcher/manifest-v2.json  CLIENT_FOLDER as a manifest signed with stubs/signing-key.xml;
//                               FLAGS_JSON {"path":{"UpdateOnLaunch":false,...}} adds or replaces fields
//   /launcher/files/<sha256>    the file of CLIENT_FOLDER with that hash, else 404
//   /ru/launcher-feed           FEED_JSON with server.checked_at set to now, else 404
// TLS on 127.0.0.1:22106 (login) and :27777 (game) answers each line with that line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Runs three loopback listeners, each on its own background thread, and hands every accepted
/// connection to the thread pool, where it completes a TLS 1.2 server handshake before the handler
/// runs. The two game ports echo lines until the peer closes. The HTTPS port reads only the path
/// from the request line, skips headers, answers once, then closes. The manifest is built from an
/// ordinal-sorted walk of the folder, with flags fields laid over matching entries, and its JSON
/// payload is Base64-encoded beside an RSA SHA-256 signature of the same bytes.
/// </summary>
static class Portal
{
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    static readonly X509Certificate2 Certificate = new X509Certificate2(Path.Combine(Here, "server.pfx"), "");
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider();
    static string folder, feed, flags;

    static void Main(string[] args)
    {
        Key.FromXmlString(File.ReadAllLines(Path.Combine(Here, "signing-key.xml"))[1]);
        folder = Path.GetFullPath(args[1]);
        feed = args[2];
        flags = args.Length > 3 ? args[3] : null;
        Listen(22106, Echo);
        Listen(27777, Echo);
        Listen(int.Parse(args[0]), Serve);
        Console.WriteLine("ready");
        Thread.Sleep(Timeout.Infinite);
    }

    static void Listen(int port, Action<SslStream> handle)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        using (client)
                        using (SslStream tls = new SslStream(client.GetStream()))
                        {
                            tls.AuthenticateAsServer(Certificate, false, SslProtocols.Tls12, false);
                            handle(tls);
                        }
                    }
                    catch (Exception ex) { Console.Error.WriteLine(port + ": " + ex.Message); }
                });
            }
        }) { IsBackground = true }.Start();
    }

    static void Echo(SslStream tls)
    {
        StreamReader reader = new StreamReader(tls);
        StreamWriter writer = new StreamWriter(tls) { AutoFlush = true };
        for (string line; (line = reader.ReadLine()) != null;) writer.WriteLine(line);
    }

    static void Serve(SslStream tls)
    {
        StreamReader reader = new StreamReader(tls, Encoding.ASCII);
        string path = reader.ReadLine().Split(' ')[1];
        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
        byte[] body = null;
        if (path == "/launcher/manifest-v2.json") body = Manifest();
        else if (path.StartsWith("/launcher/files/"))
        {
            string file = Published().FirstOrDefault(name => Hash(name) == path.Substring(16));
            if (file != null) body = File.ReadAllBytes(file);
        }
        else if (path == "/ru/launcher-feed" && File.Exists(feed)) body = Feed();
        byte[] head = Encoding.ASCII.GetBytes((body == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK")
            + "\r\nContent-Length: " + (body ?? new byte[0]).Length + "\r\nConnection: close\r\n\r\n");
        tls.Write(head, 0, head.Length);
        if (body != null) tls.Write(body, 0, body.Length);
    }

    static byte[] Manifest()
    {
        JavaScriptSerializer json = new JavaScriptSerializer();
        Dictionary<string, Dictionary<string, object>> extra = flags != null && File.Exists(flags)
            ? json.Deserialize<Dictionary<string, Dictionary<string, object>>>(File.ReadAllText(flags))
            : new Dictionary<string, Dictionary<string, object>>();
        List<object> files = new List<object>();
        foreach (string file in Published())
        {
            string path = file.Substring(folder.Length + 1).Replace('\\', '/');
            Dictionary<string, object> entry = new Dictionary<string, object>
            {
                { "Path", path }, { "Bytes", new FileInfo(file).Length }, { "Sha256", Hash(file) }, { "Remote", true }
            };
            Dictionary<string, object> fields;
            if (extra.TryGetValue(path, out fields))
                foreach (KeyValuePair<string, object> field in fields) entry[field.Key] = field.Value;
            files.Add(entry);
        }
        byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object>
        {
            { "Schema", 2 }, { "LaunchPath", "system/L2.exe" }, { "Files", files }
        }));
        return Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object>
        {
            { "Payload", Convert.ToBase64String(payload) },
            { "Signature", Convert.ToBase64String(Key.SignData(payload, "SHA256")) }
        }));
    }

    static byte[] Feed()
    {
        JavaScriptSerializer json = new JavaScriptSerializer();
        Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(feed));
        ((Dictionary<string, object>)data["server"])["checked_at"] = DateTimeOffset.UtcNow.ToString("o");
        return Encoding.UTF8.GetBytes(json.Serialize(data));
    }

    static IEnumerable<string> Published()
    {
        return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(name => name, StringComparer.Ordinal);
    }

    static string Hash(string file)
    {
        using (SHA256 sha256 = SHA256.Create())
            return BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
    }
}
