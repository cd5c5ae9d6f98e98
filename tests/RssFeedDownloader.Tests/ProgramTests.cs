/*
 * Runs the program's executable end to end against local servers and checks what it prints and
 * what it stores. A Servers fixture, shared by every test of the class, starts pyftpdlib on port
 * 21 over a temporary root and an HTTP listener that serves a fixed feed. Each test writes Job ini
 * files into its own temporary folder, sends keystrokes to the program through Run, and then
 * inspects the captured output and the files under the FTP root. The test constructor deletes any
 * uploaded feed, so each test starts with an empty feeds folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace RssFeedDownloader.Tests
{
    // The servers a job talks to, on 127.0.0.1 for all tests of the class: Debian's pyftpdlib on
    // port 21, and an HttpListener that serves Feed at /feed.xml and 404 elsewhere.
    public sealed class Servers : IDisposable
    {
        /// <summary>
        /// The listener sends these bytes, and the upload test compares the stored file with them
        /// byte for byte.
        /// </summary>
        public static readonly byte[] Feed = Encoding.UTF8.GetBytes("<rss version=\"2.0\"><channel><title>Test</title></channel></rss>");
        public readonly string FtpRoot = Directory.CreateTempSubdirectory().FullName;
        public readonly string FeedUrl;
        private readonly HttpListener http = new HttpListener();
        private readonly Process ftp;

        public Servers()
        {
            Directory.CreateDirectory(Path.Combine(FtpRoot, "feeds"));
            // The -w flag grants write access, so user/secret can upload into FtpRoot; standard
            // error is redirected and read asynchronously.
            ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p 21 -w -u user -P secret -d {FtpRoot}") { RedirectStandardError = true });
            ftp.BeginErrorReadLine();

            // Binding to port 0 lets the OS choose a free port, which is read back and released so
            // the HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            FeedUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            http.Prefixes.Add(FeedUrl);
            http.Start();
            new Thread(Serve) { IsBackground = true }.Start();

            // Polls port 21 every 100 ms until a connection succeeds; once attempt reaches 100
            // (about 10 seconds), the filter no longer matches and the SocketException escapes the
            // constructor.
            for (int attempt = 0; ; attempt++)
            {
                try { new TcpClient("127.0.0.1", 21).Dispose(); break; }
                catch (SocketException) when (attempt < 100) { Thread.Sleep(100); }
            }
        }

        private void Serve()
        {
            while (http.IsListening)
            {
                HttpListenerContext context;
                // Stopping the listener in Dispose makes GetContext throw, which ends this thread.
                try { context = http.GetContext(); }
                catch (Exception) { return; }
                // Any other path, such as /missing.xml, gets an empty 404 response.
                if (context.Request.Url.AbsolutePath == "/feed.xml")
                    context.Response.OutputStream.Write(Feed);
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            http.Stop();
            ftp.Kill();
            ftp.WaitForExit();
            Directory.Delete(FtpRoot, true);
        }
    }

    public class ProgramTests : IClassFixture<Servers>
    {
        /// <summary>
        /// Resolved from the test output directory, five levels up, to the program's build output.
        /// </summary>
        private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/bin/Debug/net48/RssFeedDownloader.exe"));
        /// <summary>
        /// Seeing any of these lines in the output ends Run's wait.
        /// </summary>
        private static readonly string[] ResultLines = { "Success! File was downloaded and uploaded correct", "Error occured:", "Upload aborted" };
        private readonly Servers servers;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh job folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests(Servers servers)
        {
            this.servers = servers;
            File.Delete(Path.Combine(servers.FtpRoot, "feeds", "feed.xml"));
        }

        private void Job(int number, string text) => File.WriteAllText(Path.Combine(folder, $"Job{number}.ini"), text);

        /// <summary>
        /// TimerInterval 180000 ms is 3 minutes, which the upload test expects to see printed; the
        /// fields in each Server value are separated by '|'.
        /// </summary>
        private void FeedJob(string feed, string password) => Job(1,
            $"[Jobname]\nName = Test feed\n[Timer]\nTimerInterval = 180000\n[RSSurl]\nServer = {servers.FeedUrl}{feed}|feed.xml\n" +
            $"[FtpServer]\nServer = 10000|127.0.0.1|user|{password}|feeds|feed.xml\n");

        private string[] Stored() => Directory.GetFiles(servers.FtpRoot, "*", SearchOption.AllDirectories);

        // Runs the program in the job folder as its user does, until it exits or has printed its
        // result line: the LITE notice after that throws without a display and waits under one.
        private (string output, int exitCode) Run(string input)
        {
            var start = new ProcessStartInfo("mono", $"\"{Exe}\"") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var process = Process.Start(start);
            var output = new StringBuilder();
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.StandardInput.Write(input);
            process.StandardInput.Close();

            // The program is given at most 60 seconds, checked every 100 ms.
            var until = DateTime.Now.AddSeconds(60);
            while (!process.WaitForExit(100) && DateTime.Now < until)
            {
                lock (output)
                    if (ResultLines.Any(output.ToString().Contains))
                        break;
            }
            // The process is killed if it is still running, and the wait that follows makes
            // ExitCode readable.
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
            return (output.ToString(), process.ExitCode);
        }

        [Fact]
        public void MenuListsJobsRedrawsOnInvalidChoicesAndQuitsOnZero()
        {
            FeedJob("feed.xml", "secret");
            Job(2, "[Jobname]\n");
            File.WriteAllText(Path.Combine(folder, "other.ini"), "");

            // "3", "-1", "abc" and the empty line are four invalid choices; each one redraws the
            // menu, so "1: Test feed" appears five times, counting the first draw, before 0 quits.
            var (output, exitCode) = Run("3\n-1\nabc\n\n0\n");

            Assert.Equal(5, Regex.Matches(output, "1: Test feed").Count);
            Assert.Contains("2: Nothing", output);
            Assert.Equal(4, Regex.Matches(output, "You chose an invalid job number").Count);
            Assert.Equal(0, exitCode);
            Assert.False(File.Exists(Path.Combine(folder, "feed.xml")));
        }

        [Fact]
        public void JobDownloadsTheFeedAndUploadsItByFtp()
        {
            FeedJob("feed.xml", "secret");

            var (output, _) = Run("1\n");

            Assert.Contains("every 3 minutes", output);
            Assert.Contains("Feed downloaded", output);
            Assert.Contains("Success! File was downloaded and uploaded correct", output);
            Assert.Equal(Servers.Feed, File.ReadAllBytes(Path.Combine(servers.FtpRoot, "feeds", "feed.xml")));
        }

        [Fact]
        public void FailedDownloadAbortsAndRefusedLoginReportsTheError()
        {
            FeedJob("missing.xml", "secret");
            // missing.xml gets a 404 from the listener, so nothing may reach the FTP root.
            Assert.Contains("Upload aborted", Run("1\n").output);
            Assert.Empty(Stored());

            // The FTP server refuses the wrong password, so the error is printed and nothing is
            // stored.
            FeedJob("feed.xml", "wrong");
            Assert.Contains("Error occured:", Run("1\n").output);
            Assert.Empty(Stored());
        }
    }
}
