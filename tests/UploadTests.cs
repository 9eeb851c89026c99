/*
 * Runs whole uploads: each test writes a small build under a temporary root, starts StubServer on
 * a loopback port and calls Program.Main with the stub's artifacts URL, an upload URL, a token and
 * an asset type. The stub writes each confirmed asset under root/out/<session id>, and the helpers
 * compare that tree with root/build. All console output, the stub's SetProgress lines and the
 * uploader's log alike, goes into one StringWriter, so tests check exit codes and log text.
 * Dispose restores the console, clears MockFileRead and deletes the root.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Stubs;
using Xunit;

// FB's fields and the console are shared: tests that upload must not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Uploader.Tests
{
    /// <summary>
    /// Runs Program.Main as a user starts it, against the stubs started in-process on a free
    /// loopback port, with the console captured.
    /// </summary>
    public class UploadTests : IDisposable
    {
        /// <summary>
        /// A value this distinctive lets AccessTokenNeverReachesTheLog search the whole log for it.
        /// </summary>
        const string Token = "token-that-stays-secret";
        readonly string root = Directory.CreateTempSubdirectory("uploader").FullName;
        readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Field initializers run before the constructor redirects the console, so these hold the
        /// real writers that Dispose puts back.
        /// </summary>
        readonly TextWriter consoleOut = Console.Out;
        readonly TextWriter consoleError = Console.Error;
        StubServer stub;
        int port;

        public UploadTests()
        {
            Console.SetOut(log);
            Console.SetError(log);
        }

        public void Dispose()
        {
            stub?.Dispose();
            Console.SetOut(consoleOut);
            Console.SetError(consoleError);
            // MockFileRead is static, so a test that sets it would otherwise change the tests run
            // after it.
            FilePartEntity.MockFileRead = false;
            Directory.Delete(root, true);
        }

        //-----------------------------
        string Write(string path, string text)
        {
            string fullPath = Path.Combine(root, "build", path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            File.WriteAllText(fullPath, text);
            return fullPath;
        }

        // A file over 10 MB, two small files and an empty one, in a subfolder too.
        string Build()
        {
            Write("big.bin", new string('x', (int)FilePartEntity.PartSize) + "tail");
            Write("a.txt", "a");
            Write("sub/b.txt", "b");
            Write("sub/empty.bin", "");
            return Path.Combine(root, "build");
        }

        int Upload(string buildPath, string token = Token)
        {
            // The stub starts on the first Upload of a test and is reused by any later one,
            // keeping its stored segments and sessions; the build path given to it is the one from
            // that first call.
            if (stub == null)
            {
                // Binding to port 0 makes the system choose a free port; stopping the listener
                // frees it again for the stub.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                stub = new StubServer(buildPath, Path.Combine(root, "out"), port);
                // FB.graphUrl is static and sends the uploader's Graph requests to the stub, while
                // the upload URL passed to Main keeps the graph-video form with app id 1234.
                FB.graphUrl = "http://127.0.0.1:" + port + "/";
            }
            return Program.Main(new[] { "http://127.0.0.1:" + port + "/artifacts", "https://graph-video.facebook.com/1234/assets", token, "TestAsset" });
        }

        // The folder that the stub wrote the one confirmed asset to.
        string Output()
        {
            // Single fails unless exactly one session folder exists, that is, unless one asset was
            // confirmed.
            return Directory.GetDirectories(Path.Combine(root, "out")).Single();
        }

        // The files that the stub wrote, as paths relative to the asset's folder.
        string[] Uploaded()
        {
            string folder = Output();
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        void AssertUploadedEqualsBuild()
        {
            string folder = Output();
            foreach (string file in Uploaded())
                Assert.Equal(File.ReadAllBytes(Path.Combine(root, "build", file)), File.ReadAllBytes(Path.Combine(folder, file)));
        }

        //-----------------------------
        [Fact]
        public void FolderUploadsAndServerHoldsTheSameFiles()
        {
            Assert.Equal(0, Upload(Build()));
            Assert.Equal(new[] { "a.txt", "big.bin", "sub/b.txt", "sub/empty.bin" }, Uploaded());
            AssertUploadedEqualsBuild();
        }

        [Fact]
        public void FilesWithEqualContentAreBothConfirmed()
        {
            // Equal content gives equal hashes, so the stub stores one segment and both files must
            // still be confirmed from it.
            Write("a.txt", "hello\n");
            Write("sub/b.txt", "hello\n");
            Assert.Equal(0, Upload(Path.Combine(root, "build")));
            Assert.Equal(new[] { "a.txt", "sub/b.txt" }, Uploaded());
            AssertUploadedEqualsBuild();
        }

        [Fact]
        public void SecondUploadSendsNoSegmentAgain()
        {
            string build = Build();
            Assert.Equal(0, Upload(build));
            // Clearing the log leaves only the second run's lines; the stub still holds every
            // segment from the first run, so it answers each hash with a known id.
            log.GetStringBuilder().Clear();
            Assert.Equal(0, Upload(build));
            Assert.DoesNotContain("/upload_segments/", log.ToString());
        }

        [Fact]
        public void GameExecutableUploadsItsDataFolderAndFilesBesideIt()
        {
            Write("Game_Data/level0", "level");
            Write("manifest.txt", "manifest");
            Write("UnityPlayer.dll", "player");
            Write("other.txt", "other");
            // The build path is the executable itself; the expected list takes Game.exe, its
            // Game_Data folder, UnityPlayer.dll and manifest.txt, and leaves other.txt out.
            Assert.Equal(0, Upload(Write("Game.exe", "exe")));
            Assert.Equal(new[] { "Game.exe", "Game_Data/level0", "UnityPlayer.dll", "manifest.txt" }, Uploaded());
        }

        [Fact]
        public void BuildHostReceivesProgressAndFinalSuccess()
        {
            Assert.Equal(0, Upload(Build()));
            var reports = log.ToString().Split(Environment.NewLine).Where(l => l.StartsWith("SetProgress ")).ToArray();
            Assert.Equal("SetProgress {\"progress\":0.1,\"status\":null,\"success\":false}", reports.First());
            // The final report carries the body of the stub's confirmation reply as its status
            // string.
            Assert.Equal("SetProgress {\"progress\":1.0,\"status\":\"{\\\"success\\\":true}\",\"success\":true}", reports.Last());
        }

        [Fact]
        public void EmptyTokenGetsNoSessionAndLogsServerError()
        {
            // The stub refuses an empty token when the session is created, so the run ends with
            // exit 250 and the final report marks the session as invalid.
            Assert.Equal(250, Upload(Build(), ""));
            Assert.Contains("ERROR #100 An access token is required", log.ToString());
            Assert.EndsWith("SetProgress {\"progress\":1.0,\"status\":\"SessionId is invalid\",\"success\":false}" + Environment.NewLine, log.ToString());
        }

        [Fact]
        public void RefusedConfirmationExits252()
        {
            FilePartEntity.MockFileRead = true;
            Assert.Equal(252, Upload(Build()));
            Assert.EndsWith("SetProgress {\"progress\":1.0,\"status\":\"Failed to confirm upload\",\"success\":false}" + Environment.NewLine, log.ToString());
        }

        [Fact]
        public void AccessTokenNeverReachesTheLog()
        {
            Assert.Equal(0, Upload(Build()));
            // The log shows the token's place masked as ***, and the full value appears nowhere in
            // it.
            Assert.Contains("access_token = ***", log.ToString());
            Assert.DoesNotContain(Token, log.ToString());
        }
    }
}
