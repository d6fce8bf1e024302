/*
 * Starts a local core process in server mode on a free loopback port with a random token, then
 * shows a window whose WebView2 control loads that server once its health check answers. Main
 * launches the core, builds the form and wires two handlers. Shown polls the server off the UI
 * thread and then creates the browser environment. The shared static process field lets both the
 * FormClosing handler and the code after Application.Run kill the core. Diagnostics go to host.log
 * beside the executable, with the token masked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class Program {
    private static Process? _core;
    private static string _logPath = "";

    /// <summary>
    /// Failures while writing are swallowed, so logging can never stop the launcher.
    /// </summary>
    private static void Log(string message) {
        try {
            File.AppendAllText(_logPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + "\r\n");
        }
        catch {
        }
    }

    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        _logPath = Path.Combine(baseDir, "host.log");
        Log("host start, base=" + baseDir);
        var corePath = Path.Combine(baseDir, "OriginTanksCore.exe");
        if (!File.Exists(corePath)) {
            Log("core not found");
            MessageBox.Show("OriginTanksCore.exe не найден рядом с лаунчером.", "Origin Tanks", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Format "N" gives 32 hex digits without dashes. The token goes to the core and into every
        // URL, and is replaced by *** before anything is logged.
        var token = Guid.NewGuid().ToString("N");
        var port = FindFreePort();
        var arguments = "--server-only --no-lock --port=" + port + " --token=" + token;
        // Extra command-line arguments are forwarded after the fixed flags, each passed through
        // Quote.
        foreach (var arg in args) {
            arguments += " " + Quote(arg);
        }

        try {
            _core = Process.Start(new ProcessStartInfo(corePath, arguments) {
                WorkingDirectory = baseDir,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            // Process.Start may return null, in which case pid 0 is logged.
            Log("core started pid=" + (_core?.Id ?? 0) + " args=" + arguments.Replace(token, "***"));
        }
        catch (Exception ex) {
            Log("core start failed: " + ex);
            MessageBox.Show("Не удалось запустить ядро лаунчера: " + ex.Message, "Origin Tanks", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        var url = "http://127.0.0.1:" + port + "/?token=" + token;
        var iconPath = Path.Combine(baseDir, "icon.ico");

        var form = new Form {
            Text = "Origin Tanks Launcher",
            Width = 1220,
            Height = 800,
            MinimumSize = new System.Drawing.Size(1040, 660),
            StartPosition = FormStartPosition.CenterScreen,
            BackColor = System.Drawing.Color.FromArgb(11, 14, 17)
        };
        if (File.Exists(iconPath)) {
            try { form.Icon = new System.Drawing.Icon(iconPath); } catch {}
        }

        var web = new WebView2 { Dock = DockStyle.Fill };
        form.Controls.Add(web);
        Log("form created");
        // The handler is async, so the UI thread stays free while the server is polled on a
        // thread-pool task; the code after each await runs back on the UI thread.
        form.Shown += async (_, _) => {
            Log("form shown, waiting for server");
            if (!await System.Threading.Tasks.Task.Run(() => WaitForServer(port, token, 25_000))) {
                Log("server wait failed");
                MessageBox.Show("Сервер лаунчера не запустился. Проверьте .origin-tanks\\launcher.log.", "Origin Tanks", MessageBoxButtons.OK, MessageBoxIcon.Error);
                form.Close();
                return;
            }
            Log("server ready, creating webview");
            try {
                var userData = Path.Combine(baseDir, ".origin-tanks", "webview2");
                Directory.CreateDirectory(userData);
                // The same browser flags are set both through the environment variable and through
                // the environment options.
                Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "--no-sandbox --disable-gpu");
                var env = await CoreWebView2Environment.CreateAsync(null, userData, new CoreWebView2EnvironmentOptions("--no-sandbox --disable-gpu"));
                await web.EnsureCoreWebView2Async(env);
                Log("webview ready, navigating " + url.Replace(token, "***"));
                web.CoreWebView2.Navigate(url);
            }
            catch (Exception ex) {
                Log("webview failed: " + ex);
                MessageBox.Show("Не удалось открыть WebView2: " + ex.Message + "\n\nУстановите Microsoft Edge WebView2 Runtime.", "Origin Tanks", MessageBoxButtons.OK, MessageBoxIcon.Error);
                form.Close();
            }
        };
        // HasExited or Kill can throw if the process is already gone; that is ignored.
        form.FormClosing += (_, _) => {
            Log("form closing");
            try {
                if (_core != null && !_core.HasExited) _core.Kill();
            }
            catch {
            }
        };

        Log("Application.Run");
        Application.Run(form);
        Log("Application.Run returned");
        // This repeats the kill for exits where Run returns without FormClosing having stopped the
        // core.
        try {
            if (_core != null && !_core.HasExited) _core.Kill();
        }
        catch {
        }
    }

    /// <summary>
    /// Each probe times out after 700 ms, and a failed probe waits 200 ms before the next.
    /// Subtracting TickCount values keeps the elapsed time correct even if the counter wraps.
    /// Example: with 25000 ms and probes refused at once, about 125 attempts fit before false is
    /// returned.
    /// </summary>
    private static bool WaitForServer(int port, string token, int timeoutMs) {
        var url = "http://127.0.0.1:" + port + "/api/health?token=" + token;
        var started = Environment.TickCount;
        while (Environment.TickCount - started < timeoutMs) {
            try {
                var req = (HttpWebRequest) WebRequest.Create(url);
                req.Timeout = 700;
                using var res = (HttpWebResponse) req.GetResponse();
                if (res.StatusCode == HttpStatusCode.OK) return true;
            }
            catch {
                System.Threading.Thread.Sleep(200);
            }
        }
        return false;
    }

    private static int FindFreePort() {
        // Port 0 asks the OS to choose a free loopback port. The listener is stopped before
        // returning, so the core can bind that port afterwards.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint) listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string Quote(string value) {
        // Only spaces and double quotes cause quoting. For example, a b becomes "a b", and x"y
        // becomes "x\"y". Backslashes before a quote or the end are doubled, so a b\ becomes "a b\\".
        if (value.IndexOf(' ') < 0 && value.IndexOf('"') < 0) return value;
        // Backslashes are doubled before quotes are escaped; in the other order, the backslashes
        // added before quotes would be doubled too.
        return "\"" + System.Text.RegularExpressions.Regex.Replace(value, @"\\(?=\\*(""|\z))", @"\\").Replace("\"", "\\\"") + "\"";
    }
}
