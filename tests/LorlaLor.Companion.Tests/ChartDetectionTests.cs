/*
 * Checks how ChartApps decides that a window is a chart, what key it gives that window, and which
 * keys match the windows on the desktop. The desktop here is a text file that LORLALOR_DESKTOP
 * points at, with one window per line as tab-separated pid, title and address. Named copies of
 * sleep supply the process names behind the pids. NativeMethods.GetForegroundWindow then gives the
 * window that ChartApps is asked about. The environment variable is process-wide, so these tests
 * share the "Desktop" collection.
 */
using System.Diagnostics;

namespace LorlaLor.Companion.Tests;

/// Chart detection on windows of the desktop stand-in: one line a window, pid, title and address.
[Collection("Desktop")]
public class ChartDetectionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder under a fresh
    /// Guid.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<Process> _apps = new();

    public void Dispose()
    {
        foreach (var app in _apps) { app.Kill(); app.Dispose(); }
        // Cleared so that later code does not read a desktop file from a folder that is about to
        // be deleted.
        Environment.SetEnvironmentVariable("LORLALOR_DESKTOP", null);
        Directory.Delete(_dir, true);
    }

    /// A running process with the given name, to own a window.
    private string Run(string name)
    {
        var exe = Path.Combine(_dir, name);
        // A renamed copy of sleep gives a live process whose name is the one wanted, and ChartApps
        // goes by that name.
        File.Copy("/bin/sleep", exe);
        // The chmod is awaited so the copy can be executed before it is started.
        Process.Start("chmod", $"+x {exe}").WaitForExit();
        var app = Process.Start(exe, "60");
        _apps.Add(app);
        // Until exec lands, Mono reads the process's name from its path.
        for (var i = 0; i < 100 && Process.GetProcessById(app.Id).ProcessName != name; i++) Thread.Sleep(10);
        // The pid becomes the first field of a desktop line.
        return app.Id.ToString();
    }

    /// Writes the desktop and returns the window in front.
    private IntPtr Desktop(params string[] windows)
    {
        var path = Path.Combine(_dir, "desktop.txt");
        File.WriteAllLines(path, windows);
        Environment.SetEnvironmentVariable("LORLALOR_DESKTOP", path);
        // The windows are read from the file when this call is made, so the file and the variable
        // are set up first.
        return NativeMethods.GetForegroundWindow();
    }

    [Fact]
    public void ChartAppIsKnownByItsProcessAndMatchesAnyOfItsWindows()
    {
        var chart = Desktop($"{Run("ctrader")}\tUntitled workspace\t");

        Assert.True(ChartApps.IsChart(chart));
        // The key is the process name and the window handle number, joined by a colon.
        Assert.Equal("ctrader:" + chart.ToInt64(), ChartApps.Key(chart));
        // A ctrader key with some other handle still matches, so any window of the app counts.
        Assert.True(ChartApps.AnyMatching("ctrader:1"));
        // The same handle under another app's name does not match.
        Assert.False(ChartApps.AnyMatching("tradovate:" + chart.ToInt64()));
    }

    [Fact]
    public void ChartTitleCountsInAnyProcess()
    {
        Assert.True(ChartApps.IsChart(Desktop("self\tEURUSD,H1 - MetaTrader 5\t")));
        // A cTrader-style title in a process named terminal is not enough.
        Assert.False(ChartApps.IsChart(Desktop($"{Run("terminal")}\tEURUSD,H1 - cTrader\t")));
    }

    [Fact]
    public void BrowserTabIsAChartByItsAddress()
    {
        var tab = Desktop($"{Run("chrome")}\tBTCUSD 64,210 - Google Chrome\thttps://www.tradingview.com/chart/x1/");

        // Unread at first; the address is read on BrowserPage's own thread.
        Assert.Null(BrowserPage.ChartHost(tab, NativeMethods.WindowText(tab)));
        // The address read happens off this thread, so IsChart is polled every 20 ms for up to 10
        // s.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!ChartApps.IsChart(tab) && DateTime.UtcNow < until) Thread.Sleep(20);

        Assert.True(ChartApps.IsChart(tab));
        Assert.Equal("browser:tradingview.com", ChartApps.Key(tab));
        Assert.True(ChartApps.AnyMatching("browser:tradingview.com"));
        Assert.False(ChartApps.AnyMatching("browser:tradovate.com"));
    }

    [Fact]
    public void NoChartWindowIsPassedOver()
    {
        var notes = Desktop("self\tNotes - Editor\t", $"{Run("ctrader")}\tUntitled workspace\t");

        Assert.False(ChartApps.IsChart(notes));
        // An empty key matches as long as any chart window is on the desktop, even one not in
        // front.
        Assert.True(ChartApps.AnyMatching(""));
        Desktop("self\tNotes - Editor\t");
        Assert.False(ChartApps.AnyMatching(""));
    }
}
