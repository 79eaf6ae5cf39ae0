using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace HttpDownLoad.Tests
{
    /// <summary>
    /// HTTPReader.exe run through its entry point as a user runs it. Its Main keeps its state in
    /// statics, so these tests stay in one class and never run in parallel with each other.
    /// </summary>
    public class HttpReaderTests
    {
        private static int Run(params string[] args)
        {
            return (int)typeof(HTTPDownload.TrustAllCertificatePolicy).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        private static string NewDest()
        {
            string folder = Path.Combine(Path.GetTempPath(), "HttpDownLoadTests");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Guid.NewGuid().ToString("N") + ".bin");
        }

        [Fact]
        public void DownloadsTheUrlToTheDestination()
        {
            using (var server = new TestServer())
            {
                var data = new byte[40000];
                new Random(1).NextBytes(data);
                server.Files["/f.bin"] = data;
                string dest = NewDest();

                Assert.Equal(0, Run("-url:" + server.Root + "/f.bin", "-dest:" + dest, "-size:" + data.Length));
                Assert.Equal(data, File.ReadAllBytes(dest));
            }
        }

        [Fact]
        public void ExitCodes()
        {
            var help = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(help);
            try
            {
                Assert.Equal(0, Run("/?"));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Possible parameters are:", help.ToString());

            using (var server = new TestServer())
            {
                server.Files["/f.bin"] = new byte[10];
                string dest = NewDest();

                Assert.Equal(7, Run("-url:" + server.Root + "/missing.bin", "-dest:" + dest));
                Assert.Equal(7, Run("-url:" + server.Root + "/BOOKSHARE.ORG/Download/book.zip", "-dest:" + dest));
                Assert.Equal(7, Run("-url:" + server.Root + "/?https://nlsbard.loc.gov/cgi-bin/nlsbardprod/downloadbook.cgi?id=1", "-dest:" + dest));
                Assert.Equal(new[] { "/missing.bin " }, server.Requests.ToArray());
                Assert.Equal(5, Run("-url:" + server.Root + "/f.bin", "-dest:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "f.bin")));

                // A read that stalls after the first bytes ends with 3 after two minutes, and the
                // process exits then, as its own process, though the read still goes on.
                server.Files["/slow.bin"] = new byte[100000];
                server.Stall.Add("/slow.bin");
                string exe = typeof(HTTPDownload.TrustAllCertificatePolicy).Assembly.Location;
                using (Process reader = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" -url:" + server.Root + "/slow.bin -dest:" + dest) { UseShellExecute = false }))
                {
                    bool exited = reader.WaitForExit(150 * 1000);
                    if (!exited) reader.Kill();
                    Assert.True(exited);
                    Assert.Equal(3, reader.ExitCode);
                }
            }
        }
    }
}
