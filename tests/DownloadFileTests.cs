using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Stubs;
using Xunit;

namespace TelnoVo.Tests
{
    /// <summary>
    /// Downloads from the downloads.php stand-in into a fresh HOME's Downloads folder.
    /// </summary>
    public class DownloadFileTests : IDisposable
    {
        private const string Token = "secret";
        private readonly string home = Directory.CreateTempSubdirectory().FullName;
        private readonly string downloads;
        private readonly string baseUrl;
        private readonly DownloadServer server;
        private readonly byte[] source = new byte[1000000];

        public DownloadFileTests()
        {
            // Set before any download so that the Downloads folder, found from the user profile,
            // lands under this temporary home, where the tests expect it.
            Environment.SetEnvironmentVariable("HOME", home);
            downloads = Path.Combine(home, "Downloads");
            string served = Directory.CreateDirectory(Path.Combine(home, "served")).FullName;
            new Random(1).NextBytes(source);
            File.WriteAllBytes(Path.Combine(served, "7"), source);

            // Binding port 0 lets the system choose a free loopback port, which is read and then
            // released for DownloadServer to listen on.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUrl = $"http://127.0.0.1:{port}";
            server = new DownloadServer(port, served, Token);
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(home, true);
        }

        [Fact]
        public void MainDownloadsTheFileWhole()
        {
            Assert.Equal(0, Program.Main(new[] { baseUrl, Token, "7", "a.bin", "1000000" }));
            Assert.Equal(source, File.ReadAllBytes(Path.Combine(downloads, "a.bin")));
            Assert.False(File.Exists(Path.Combine(downloads, "a.bin.!nu")));
        }

        [Fact]
        public void ResumesFromTheTemporaryFileInChunkSizedSteps()
        {
            Directory.CreateDirectory(downloads);
            File.WriteAllBytes(Path.Combine(downloads, "a.bin.!nu"), source[..100000]);
            var progress = new List<ulong>();
            int completed = 0;

            new DownloadFile(baseUrl, Token, 7, "a.bin", 1000000, progress.Add, () => completed++).Process();

            // With 100000 bytes already in the .!nu file, the download resumes there, so the first
            // report is 116384. The remaining 900000 bytes give 54 full steps of 16384 and a last
            // step of 15136, which the loop skips by stopping before the final entry.
            Assert.Equal(100000UL + 16384, progress[0]);
            for (int i = 1; i < progress.Count - 1; i++)
                Assert.Equal(16384UL, progress[i] - progress[i - 1]);
            Assert.Equal(1000000UL, progress[^1]);
            Assert.Equal(source, File.ReadAllBytes(Path.Combine(downloads, "a.bin")));
            Assert.Equal(1, completed);
        }

        [Fact]
        public void ErrorPathsDownloadNothing()
        {
            // completed is shared by all three downloads, so the final 1 means only the third one
            // completed.
            int completed = 0;
            new DownloadFile(baseUrl, "wrong", 7, "a.bin", 1000000, null, () => completed++).Process();
            Assert.Empty(Directory.GetFiles(downloads));
            Assert.Equal(0, completed);

            new DownloadFile(baseUrl, Token, 7, "../outside.bin", 1000000, null, () => completed++).Process();
            Assert.Empty(Directory.GetFiles(home));
            Assert.Equal(0, completed);

            // An existing file of the same name is left untouched, yet the completion callback
            // still fires.
            File.WriteAllText(Path.Combine(downloads, "b.bin"), "kept");
            new DownloadFile(baseUrl, Token, 7, "b.bin", 1000000, null, () => completed++).Process();
            Assert.Equal("kept", File.ReadAllText(Path.Combine(downloads, "b.bin")));
            Assert.Equal(1, completed);
        }
    }
}
