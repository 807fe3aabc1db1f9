// Stand-in for app_server.exe, the real books server, which is another program: it makes the data
// file it is given and answers every request with a page that names that file, until it is ended.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace AppServerStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            var port = args[Array.IndexOf(args, "--port") + 1];
            var dataPath = Path.GetFullPath(args[Array.IndexOf(args, "--data") + 1]);
            // The launcher leaves a missing data folder to the server.
            Directory.CreateDirectory(Path.GetDirectoryName(dataPath));
            if (!File.Exists(dataPath)) File.Create(dataPath).Dispose();

            var page = Encoding.UTF8.GetBytes($"<html><body>Books data: {WebUtility.HtmlEncode(dataPath)}</body></html>\n");
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                context.Response.ContentType = "text/html";
                context.Response.OutputStream.Write(page);
                context.Response.Close();
            }
        }
    }
}
