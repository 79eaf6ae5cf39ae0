/*
 * Drives the program's Main by reflection with a project name, a server root, a local root and
 * sometimes two numbers, against a TestServer serving the project's FileList.txt and listed files.
 * Each test uses a fresh local root, then checks the bytes written, the "path range" lines the
 * server recorded, and the day's log.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace HttpDownLoad.Tests
{
    /// <summary>HttpDownLoad.exe run through its entry point as a user runs it.</summary>
    public class ProjectDownloadTests
    {
        private static readonly MethodInfo EntryPoint = typeof(DownLoadFile).Assembly.EntryPoint;

        /// <summary>
        /// Main's return value is dropped, so tests judge only files, requests and the log.
        /// </summary>
        private static void Run(params string[] args)
        {
            EntryPoint.Invoke(null, new object[] { args });
        }

        private static string NewLocalRoot()
        {
            // Each call gives a new GUID folder, and the folder is not created here, so the
            // missing-list test can find it absent.
            return Path.Combine(Path.GetTempPath(), "HttpDownLoadTests", Guid.NewGuid().ToString("N"));
        }

        private static byte[] Bytes(int count)
        {
            var bytes = new byte[count];
            // Seeding with the count makes equal counts give equal bytes, so Bytes(1000) in the
            // resume test matches the array its first 400 bytes came from.
            new Random(count).NextBytes(bytes);
            return bytes;
        }

        private static string TodaysLog()
        {
            // The log is named by the local date in yyyy-MM-dd form and decoded with
            // Encoding.Default.
            return File.ReadAllText(@"C://HttpDownLoadLogs//" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", Encoding.Default);
        }

        [Fact]
        public void DownloadsTheListedFilesIntoTheirFoldersAndSkipsBadLines()
        {
            using (var server = new TestServer())
            {
                string escape = "escape-" + Guid.NewGuid().ToString("N") + ".bin";
                byte[] one = Bytes(5), two = Bytes(1300);
                server.Files["/p1/a/one.txt"] = one;
                server.Files["/p1/b/c/two.bin"] = two;
                server.Files["/" + escape] = Bytes(3);
                // Entries are backslash paths with a bar and a size; the blank line and the line
                // without a bar sit among good entries, and the last entry leaves the local root
                // by ..\\ toward a file the server really has.
                server.Files["/p1/FileList.txt"] = Encoding.UTF8.GetBytes(
                    "p1\\a\\one.txt|5\r\np1\\b\\c\\two.bin|1300\r\n\r\nno bar here\r\n..\\" + escape + "|3\r\n");
                string local = NewLocalRoot();

                Run("p1", server.Root, local, "2", "1");

                Assert.Equal(one, File.ReadAllBytes(Path.Combine(local, "p1", "a", "one.txt")));
                Assert.Equal(two, File.ReadAllBytes(Path.Combine(local, "p1", "b", "c", "two.bin")));
                // The escaping entry must be dropped before any request, with the skip message
                // logged.
                Assert.DoesNotContain(server.Requests, request => request.Contains(escape));
                Assert.False(File.Exists(Path.Combine(local, "..", escape)));
                Assert.Contains("文件路径不在本地目录内，已跳过：..\\" + escape, TodaysLog());
            }
        }

        [Fact]
        public void ResumesAShortFileSkipsACompleteOneAndRefetchesALongerOne()
        {
            using (var server = new TestServer())
            {
                byte[] partial = Bytes(1000), complete = Bytes(10), longer = Bytes(20);
                server.Files["/p1/partial.bin"] = partial;
                server.Files["/p1/complete.bin"] = complete;
                server.Files["/p1/longer.bin"] = longer;
                server.Files["/p1/FileList.txt"] = Encoding.UTF8.GetBytes(
                    "p1\\partial.bin|1000\r\np1\\complete.bin|10\r\np1\\longer.bin|20\r\n");
                string local = NewLocalRoot(), folder = Path.Combine(local, "p1");
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, "partial.bin"), partial.Take(400).ToArray());
                File.WriteAllBytes(Path.Combine(folder, "complete.bin"), complete);
                // On disk: 400 of 1000 bytes, exactly the listed 10, and 25 bytes against a listed
                // 20.
                File.WriteAllBytes(Path.Combine(folder, "longer.bin"), Bytes(25));

                Run("p1", server.Root, local, "2", "0");

                // 400 bytes on disk give Range bytes=400-, the server sends the last 600, and the
                // file ends equal to all 1000; the longer file is fetched with no Range, recorded
                // as the path plus a trailing space.
                Assert.Contains("/p1/partial.bin bytes=400-", server.Requests);
                Assert.DoesNotContain(server.Requests, request => request.StartsWith("/p1/complete.bin"));
                Assert.Contains("/p1/longer.bin ", server.Requests);
                Assert.Equal(partial, File.ReadAllBytes(Path.Combine(folder, "partial.bin")));
                Assert.Equal(longer, File.ReadAllBytes(Path.Combine(folder, "longer.bin")));
            }
        }

        [Fact]
        public void RetriesAFailedFileOnlyWhenAskedTo()
        {
            using (var server = new TestServer())
            {
                byte[] data = Bytes(700);
                server.Files["/p1/f.bin"] = data;
                server.Files["/p1/FileList.txt"] = Encoding.UTF8.GetBytes("p1\\f.bin|700\r\n");

                // The first request gets 500 and the path is forgotten, so it is added again
                // before the second run.
                server.FailOnce.Add("/p1/f.bin");
                string noRetry = NewLocalRoot();
                Run("p1", server.Root, noRetry, "1", "0");
                string noRetryFile = Path.Combine(noRetry, "p1", "f.bin");
                // With last argument 0 the failure leaves the file absent or wrong; with 1 a retry
                // gets all 700 bytes.
                Assert.NotEqual(data, File.Exists(noRetryFile) ? File.ReadAllBytes(noRetryFile) : new byte[0]);

                server.FailOnce.Add("/p1/f.bin");
                string oneRetry = NewLocalRoot();
                Run("p1", server.Root, oneRetry, "1", "1");
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(oneRetry, "p1", "f.bin")));
            }
        }

        [Fact]
        public void AMissingFileListEndsTheRunWithALogLineAndNoFiles()
        {
            using (var server = new TestServer())
            {
                string local = NewLocalRoot();

                Run("p9", server.Root, local);

                Assert.Empty(Directory.Exists(local) ? Directory.GetFiles(local, "*", SearchOption.AllDirectories) : new string[0]);
                Assert.Contains("下载FileList.txt失败，路径为：" + server.Root + "\\p9\\FileList.txt", TodaysLog());
            }
        }
    }
}
