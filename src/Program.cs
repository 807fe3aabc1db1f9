/*
 * Starts a local app server when nothing answers on the loopback port, waits for it to bind, then
 * opens the server's URL in a chromeless Edge window or, failing that, the default browser. Main
 * drives the sequence, using IsPortListening both before launching the server and to poll for
 * readiness afterwards. The server is given the port and a database file path under the user's
 * local application data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace IndependentBooksLauncher
{
    static class Program
    {
        /// <summary>
        /// Pings a port using TCP to see if something is listening there.
        /// </summary>
        private static bool IsPortListening(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var result = client.BeginConnect("127.0.0.1", port, null, null);
                    // WaitOne returns true once the connect attempt finishes, whether it succeeded
                    // or was refused, so Connected is also checked; a refused port finishes
                    // quickly but leaves Connected false.
                    var success = result.AsyncWaitHandle.WaitOne(100);
                    return success && client.Connected;
                }
            }
            catch
            {
                // Any exception from the connect attempt is treated as nothing listening.
                return false;
            }
        }

        [STAThread]
        static void Main()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            int port = 3543;
            string url = "http://127.0.0.1:" + port;
            
            // Data storage in AppData
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string dataDir = Path.Combine(appData, "IndependentBooks", "data");
            try
            {
                // A failure to create the folder is ignored; the server still receives the path.
                if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);
            }
            catch { }
            string dbPath = Path.Combine(dataDir, "books.sqlite3");
            
            // Start app_server.exe silently
            if (!IsPortListening(port))
            {
                string serverPath = Path.Combine(baseDir, "app_server.exe");
                // If the executable is missing, nothing is started but the polling below still
                // runs, delaying the browser launch.
                if (File.Exists(serverPath))
                {
                    var serverInfo = new ProcessStartInfo
                    {
                        FileName = serverPath,
                        Arguments = $"--port {port} --data \"{dbPath}\"",
                        WorkingDirectory = baseDir,
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    try
                    {
                        Process.Start(serverInfo);
                    }
                    catch { }
                }
                
                // Wait up to 4 seconds for server to bind to port
                for (int i = 0; i < 40; i++)
                {
                    // The browser opens whether or not the server ever binds. If every probe waits
                    // its full 100 ms, 40 rounds take about 8 seconds rather than 4.
                    if (IsPortListening(port)) break;
                    Thread.Sleep(100);
                }
            }

            // Check for Edge in App Mode
            string edgePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe");
            // The Program Files (x86) location is tried first, then Program Files.
            if (!File.Exists(edgePath))
            {
                edgePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe");
            }

            if (File.Exists(edgePath))
            {
                // Launch Edge as an app (hides the regular browser address bar and tabs)
                try
                {
                    var edgeInfo = new ProcessStartInfo
                    {
                        FileName = edgePath,
                        Arguments = $"--app=\"{url}\"",
                        UseShellExecute = true
                    };
                    Process.Start(edgeInfo);
                }
                catch
                {
                    OpenDefaultBrowser(url);
                }
            }
            else
            {
                OpenDefaultBrowser(url);
            }
        }

        private static void OpenDefaultBrowser(string url)
        {
            // With shell execute, a URL as the file name is opened by the handler registered for
            // http, normally the default browser.
            var browserInfo = new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            };
            Process.Start(browserInfo);
        }
    }
}
