// A stand-in for the game's update server, which can't be had here: it publishes a folder of
// files in the feed's own format (src/Feed.cs is the contract), signs the payload with its own
// key (key.xml; BuildInfo holds the public half) and serves it on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BraroNix.StubFeed
{
    public sealed class StubFeed
    {
        const int MaxChunk = 4 * 1024 * 1024;

        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>What is served, by the path under the feed's address.</summary>
        Dictionary<string, byte[]> site = new Dictionary<string, byte[]>();

        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: StubFeed.exe <folder> <version> <port>");
                return 2;
            }
            var feed = new StubFeed();
            feed.Publish(args[0], args[1]);
            feed.Serve(int.Parse(args[2]));
            Console.WriteLine("serving " + args[0] + " as " + args[1] + " on http://127.0.0.1:" + args[2] + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>The envelope { keyId, payload, signature } over the payload's UTF-8 bytes.</summary>
        public static string Envelope(string payload)
        {
            using (var rsa = new RSACryptoServiceProvider())
            using (var key = new StreamReader(typeof(StubFeed).Assembly.GetManifestResourceStream("key.xml")))
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(key.ReadToEnd());
                var signature = rsa.SignData(Encoding.UTF8.GetBytes(payload), CryptoConfig.MapNameToOID("SHA256"));
                return Json.Serialize(new Dictionary<string, object>
                {
                    { "keyId", "standin-1" }, { "payload", payload }, { "signature", Convert.ToBase64String(signature) }
                });
            }
        }

        /// <summary>Every file under the folder, in chunks of at most 4 MiB, replacing what was served.</summary>
        public void Publish(string folder, string version)
        {
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            var next = new Dictionary<string, byte[]>();
            var files = new List<object>();
            foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                var chunks = new List<object>();
                long size = 0;
                using (var whole = SHA256.Create())
                using (var part = SHA256.Create())
                using (var f = File.OpenRead(file))
                {
                    var buf = new byte[MaxChunk];
                    int n;
                    while ((n = Fill(f, buf)) > 0)
                    {
                        var sha = Hex(part.ComputeHash(buf, 0, n));
                        whole.TransformBlock(buf, 0, n, null, 0);
                        chunks.Add(new object[] { sha, n });
                        size += n;
                        var gz = new MemoryStream();
                        using (var z = new GZipStream(gz, CompressionMode.Compress))
                        {
                            z.Write(buf, 0, n);
                        }
                        next["chunks/" + sha + ".gz"] = gz.ToArray();
                    }
                    whole.TransformFinalBlock(buf, 0, 0);
                    files.Add(new Dictionary<string, object>
                    {
                        { "path", file.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/') },
                        { "sha256", Hex(whole.Hash) }, { "size", size }, { "chunks", chunks }
                    });
                }
            }
            var payload = Json.Serialize(new Dictionary<string, object>
            {
                { "schemaVersion", 1 }, { "channel", "unity-stable" }, { "platform", "win32-x64" },
                { "version", version },
                { "expiresAt", (long)(DateTime.UtcNow.AddDays(1) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds },
                { "files", files }
            });
            next["latest.json"] = Encoding.UTF8.GetBytes(Envelope(payload));
            site = next;
        }

        /// <summary>Serves what was published on http://127.0.0.1:port/ until the listener is stopped.</summary>
        public HttpListener Serve(int port)
        {
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            new Thread(() =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext c;
                    try
                    {
                        c = http.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    byte[] body;
                    site.TryGetValue(c.Request.Url.AbsolutePath.TrimStart('/'), out body);
                    try
                    {
                        c.Response.StatusCode = body == null ? 404 : 200;
                        body = body ?? new byte[0];
                        c.Response.ContentLength64 = body.Length;
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                    catch (Exception)
                    {
                        // A client that hung up (a cancelled download) costs nothing but its reply.
                    }
                }
            }) { IsBackground = true, Name = "feed" }.Start();
            return http;
        }

        static int Fill(Stream s, byte[] buf)
        {
            int at = 0, n;
            while (at < buf.Length && (n = s.Read(buf, at, buf.Length - at)) > 0)
            {
                at += n;
            }
            return at;
        }

        static string Hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }
    }
}
