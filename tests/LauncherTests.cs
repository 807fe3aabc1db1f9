/*
 * Runs the built launcher against stub programs in a fresh temporary HOME, then checks what the
 * stub browser wrote into HOME/browser.html and whether the books data file appeared. Each test
 * calls Launch, then BrowserPage, and compares the page's first line with the expected opener
 * command and address. xUnit makes a new instance per test, so each gets its own home, and Dispose
 * then stops any app_server.exe left running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace IndependentBooksLauncher.Tests
{
    // One class: every test needs port 3543.
    public class LauncherTests : IDisposable
    {
        static readonly string OutDir = AppContext.BaseDirectory;
        /// <summary>
        /// Climbs four folders up from the test output folder to reach the shared stubs folder.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(OutDir, "..", "..", "..", "..", "stubs"));
        readonly string home = Directory.CreateTempSubdirectory().FullName;

        // Runs the launcher as a user would, in a new HOME that is also its working folder.
        void Launch()
        {
            Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
            var info = new ProcessStartInfo(Path.Combine(OutDir, "IndependentBooksLauncher")) { WorkingDirectory = home };
            info.Environment["HOME"] = home;
            // Without XDG_DATA_HOME the data path falls back to HOME/.local/share, which DataFile
            // assumes.
            info.Environment.Remove("XDG_DATA_HOME");
            // The colon-separated PATH puts the stubs ahead of real programs such as xdg-open.
            info.Environment["PATH"] = Stubs + ":" + info.Environment["PATH"];
            using var launcher = Process.Start(info);
            // The launcher must exit within 15 seconds while the server it started keeps running.
            Assert.True(launcher.WaitForExit(15000));
            Assert.Equal(0, launcher.ExitCode);
        }

        // The stand-in browser runs on after the launcher ends, so wait for its page.
        string BrowserPage(string expected)
        {
            var file = Path.Combine(home, "browser.html");
            // Polls up to 100 times at 100 ms, about ten seconds, before reading whatever is
            // there.
            for (int i = 0; i < 100; i++)
            {
                if (File.Exists(file) && File.ReadAllText(file).Contains(expected)) break;
                Thread.Sleep(100);
            }
            return File.ReadAllText(file);
        }

        string DataFile => Path.Combine(home, ".local", "share", "IndependentBooks", "data", "books.sqlite3");

        [Fact]
        public void StartsServerWithUserDataAndOpensDefaultBrowser()
        {
            Launch();
            Assert.True(File.Exists(DataFile));
            var page = BrowserPage(DataFile);
            Assert.Contains(DataFile, page);
            Assert.Equal(Path.Combine(Stubs, "xdg-open") + " http://127.0.0.1:3543", page.Split('\n')[0]);
        }

        [Fact]
        public void ReusesWhatAlreadyListens()
        {
            // Holding port 3543 first should make the launcher open this page and start no server,
            // so no data file appears.
            using var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:3543/");
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("test's own page"));
                    context.Response.Close();
                }
            });
            Launch();
            Assert.Contains("test's own page", BrowserPage("test's own page"));
            Assert.False(File.Exists(DataFile));
        }

        [Fact]
        public void OpensEdgeInAppMode()
        {
            // A copy of the xdg-open stub at this path records its command line the same way.
            var edge = Path.Combine(home, "Microsoft", "Edge", "Application", "msedge.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(edge));
            File.Copy(Path.Combine(Stubs, "xdg-open"), edge);
            Launch();
            var page = BrowserPage(DataFile);
            Assert.Equal(edge + " --app=http://127.0.0.1:3543", page.Split('\n')[0]);
        }

        // Ends the server a test caused, by the id of the process whose file is this folder's app_server.exe.
        public void Dispose()
        {
            var server = Path.Combine(OutDir, "app_server.exe");
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    // MainModule can throw for processes this user cannot inspect; the empty catch
                    // skips them.
                    if (process.MainModule?.FileName != server) continue;
                    process.Kill();
                    process.WaitForExit();
                }
                catch { }
            }
        }
    }
}
