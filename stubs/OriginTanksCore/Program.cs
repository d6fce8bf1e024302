// Stand-in for OriginTanksCore.exe, the launcher core, which is another program: a loopback web
// server that answers the launcher's health check and page, for the token it was started with.
using System;
using System.IO;
using System.Net;

internal static class Program {
    private static void Log(string message) {
        try {
            Directory.CreateDirectory(".origin-tanks");
            File.AppendAllText(Path.Combine(".origin-tanks", "launcher.log"), DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + "\r\n");
        }
        catch {
        }
    }

    private static void Main(string[] args) {
        string port = "", token = "", others = "";
        foreach (var arg in args) {
            if (arg.StartsWith("--port=")) port = arg.Substring(7);
            else if (arg.StartsWith("--token=")) token = arg.Substring(8);
            else if (arg != "--server-only" && arg != "--no-lock") others += "\n<li>" + WebUtility.HtmlEncode(arg) + "</li>";
        }

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Log("core start, port=" + port);
        while (true) {
            var context = listener.GetContext();
            var path = context.Request.Url.AbsolutePath;
            var page = "";
            if (context.Request.QueryString["token"] != token) context.Response.StatusCode = 403;
            else if (path == "/") page = "<html><body>\n<h1>Origin Tanks</h1>\n<p>Arguments:</p>\n<ul>" + others + "\n</ul>\n</body></html>";
            else if (path != "/api/health") context.Response.StatusCode = 404;
            Log(path + " " + context.Response.StatusCode);
            var body = System.Text.Encoding.UTF8.GetBytes(page);
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
