/*
 * Each test sets up a case through the arguments it passes, by deleting or emptying the core, or
 * by putting a file where the `.origin-tanks` folder goes, and then waits for lines in the
 * launcher's host.log or in the core's own log. Message boxes and the launcher window are handled
 * through X11, with xdotool and a raw XSendEvent call. Dispose finds the core by the pid the
 * launcher logged and kills it, kills the launcher, and then deletes the copied build.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Runs the built launcher (out/) with mono, each test in its own copy of the build, and reads the logs.
public class LauncherTests : IDisposable {
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private Process _launcher;

    public LauncherTests() {
        // The path climbs four folders from the test binaries to the repository's out folder.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "../../../../out"))) {
            File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));
        }
    }

    public void Dispose() {
        var pid = CorePid();
        // CorePid gives 0 when no core was started, and the /proc check skips a core that already
        // exited, since GetProcessById throws for those.
        if (pid != 0 && Directory.Exists("/proc/" + pid)) Process.GetProcessById(pid).Kill();
        if (!_launcher.HasExited) _launcher.Kill();
        Directory.Delete(_dir, true);
    }

    private void Launch(params string[] args) {
        var info = new ProcessStartInfo("mono") { ArgumentList = { Path.Combine(_dir, "OriginTanksLauncher.exe") } };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        _launcher = Process.Start(info);
    }

    private string ReadLog(string log = "host.log") {
        var path = Path.Combine(_dir, log);
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    private string WaitFor(string text, string log = "host.log", int seconds = 15) {
        // The sleep sits in the loop's step, so the log is checked at once and then every 200 ms
        // until the deadline.
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200)) {
            var content = ReadLog(log);
            if (content.Contains(text)) return content;
        }
        throw new Xunit.Sdk.XunitException("no '" + text + "' in " + log);
    }

    private int CorePid() {
        var match = Regex.Match(ReadLog(), @"core started pid=(\d+)");
        // This gives 0 when host.log has no "core started" line yet.
        return match.Success ? int.Parse(match.Groups[1].Value) : 0;
    }

    private void PressReturnOnMessageBox() {
        // This tries for about 10 s (50 tries, 200 ms apart); xdotool exits non-zero while no
        // window is titled exactly "Origin Tanks", and the method returns quietly if none ever
        // shows up.
        for (var i = 0; i < 50; i++, Thread.Sleep(200)) {
            using var xdotool = Process.Start("xdotool", "search --name \"^Origin Tanks$\" key --window %1 Return");
            xdotool.WaitForExit();
            if (xdotool.ExitCode == 0) return;
        }
    }

    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
    [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] xevent);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);

    // Sends WM_DELETE_WINDOW to the launcher's window, as the close button does: a ClientMessage (type 33) laid out in longs.
    private void CloseLauncherWindow() {
        // --sync makes xdotool block until the window exists, so the first output line is its id.
        using var xdotool = Process.Start(new ProcessStartInfo("xdotool", "search --sync --name \"^Origin Tanks Launcher$\"") { RedirectStandardOutput = true });
        var window = (IntPtr) long.Parse(xdotool.StandardOutput.ReadLine());
        var display = XOpenDisplay(null);
        // These are the 24 longs of an XEvent on 64-bit: [0] type, [4] window, [5] message type,
        // [6] format, where 32 means the data is longs, and [7] the first data long.
        var clientMessage = new long[24];
        clientMessage[0] = 33;
        clientMessage[4] = (long) window;
        clientMessage[5] = (long) XInternAtom(display, "WM_PROTOCOLS", false);
        clientMessage[6] = 32;
        clientMessage[7] = (long) XInternAtom(display, "WM_DELETE_WINDOW", false);
        // With no event mask and no propagation, the event goes to the client that created the
        // window.
        XSendEvent(display, window, false, IntPtr.Zero, clientMessage);
        // Closing the display flushes the queued event to the X server.
        XCloseDisplay(display);
    }

    [Fact]
    public void StartsCoreWithArgumentsAndOpensItsPage() {
        Launch("a b", "x\"y");
        var log = WaitFor("webview ready");
        // The launcher logs the token as *** and quotes each argument, so `a b` appears as "a b"
        // and `x"y` appears as "x\"y".
        var port = Regex.Match(log, @"--port=(\d+) --token=\*\*\* ""a b"" ""x\\""y""\r\n").Groups[1].Value;
        Assert.Contains("webview ready, navigating http://127.0.0.1:" + port + "/?token=***\r\n", log);
        // /proc cmdline separates arguments with NUL bytes, so \w+ captures only the core's real
        // token, which must not leak into host.log.
        var token = Regex.Match(File.ReadAllText("/proc/" + CorePid() + "/cmdline"), "--token=(\\w+)").Groups[1].Value;
        Assert.DoesNotContain(token, log);
        // The core logs the page request and the health check with their status, so 200 on both
        // shows the launcher's token was accepted.
        Assert.Contains(" /api/health 200", WaitFor(" / 200", ".origin-tanks/launcher.log"));
    }

    [Fact]
    public void MissingCoreIsReported() {
        File.Delete(Path.Combine(_dir, "OriginTanksCore.exe"));
        Launch();
        Assert.DoesNotContain("core started", WaitFor("core not found"));
    }

    [Fact]
    public void CoreThatCannotStartIsReported() {
        // An empty file exists but cannot run, unlike the deleted core in the test above.
        File.WriteAllText(Path.Combine(_dir, "OriginTanksCore.exe"), "");
        Launch();
        WaitFor("core start failed");
    }

    [Fact]
    public void CoreNeverReadyIsReportedAndClosingStopsIt() {
        // The extra --token comes after the launcher's own, so the core expects a token the health
        // check doesn't send and never reports ready.
        Launch("--token=wrong");
        // 40 s leaves the launcher time to give up on the core.
        WaitFor("server wait failed", seconds: 40);
        PressReturnOnMessageBox();
        WaitFor("form closing");
        Assert.True(_launcher.WaitForExit(10_000));
        Assert.False(Directory.Exists("/proc/" + CorePid()));
    }

    [Fact]
    public void ClosingWhileWaitingForCoreStopsIt() {
        Launch("--token=wrong");
        WaitFor("form shown, waiting for server");
        CloseLauncherWindow();
        // Closing cuts the wait short, so "form closing" must come within 5 s and without a wait
        // failure.
        Assert.DoesNotContain("server wait failed", WaitFor("form closing", seconds: 5));
        Assert.True(_launcher.WaitForExit(10_000));
        Assert.False(Directory.Exists("/proc/" + CorePid()));
    }

    [Fact]
    public void WebViewThatCannotOpenIsReported() {
        // A plain file named `.origin-tanks` keeps that folder from being created.
        File.WriteAllText(Path.Combine(_dir, ".origin-tanks"), "");
        Launch();
        WaitFor("webview failed");
        PressReturnOnMessageBox();
        WaitFor("form closing");
    }
}
