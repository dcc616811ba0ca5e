using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace BraroNix.WebSetup.Tests
{
    /// <summary>A folder of game files, one over 4 MiB, served by the stand-in feed on a free loopback port.</summary>
    sealed class TestFeed : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "feed-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        readonly StubFeed.StubFeed feed = new StubFeed.StubFeed();
        readonly HttpListener http;

        public TestFeed()
        {
            var data = new byte[5000000];
            // Seed 1 gives the same bytes on every run.
            new Random(1).NextBytes(data);
            Directory.CreateDirectory(Path.Combine(Folder, "BraroNix_Data"));
            File.WriteAllBytes(Path.Combine(Folder, "BraroNix_Data", "level0"), data);
            File.WriteAllText(Path.Combine(Folder, "BraroNix.exe"), "game 1.0.0");
            Publish("1.0.0");
            // Port 0 asks the system for a free port, which is released just before Serve binds
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            http = feed.Serve(port);
            Url = "http://127.0.0.1:" + port + "/";
        }

        public void Publish(string version)
        {
            feed.Publish(Folder, version);
        }

        public void Dispose()
        {
            http.Stop();
            Directory.Delete(Folder, true);
        }
    }
}
