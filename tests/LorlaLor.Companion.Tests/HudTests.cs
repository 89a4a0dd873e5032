using System.Diagnostics;
using System.IO;
using System.Reflection;
using static LorlaLor.Companion.Tests.Ui;

namespace LorlaLor.Companion.Tests;

/// <summary>The desk as Main starts it: a HudForm on the UI thread, over a stand-in desktop and the API stand-in.</summary>
[Collection("Desktop")]
public sealed class HudTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, which holds the chart executable and the desktop
    /// file.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hud-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string _desktop;
    private readonly Process _chart;

    public HudTests()
    {
        // A fresh profile each time: no placement, account, pick or trial state from an earlier test.
        var appData = Path.GetDirectoryName(AccountStore.FilePath)!;
        if (Directory.Exists(appData)) Directory.Delete(appData, true);
        // DeskEntitlement is process-wide, so whatever an earlier test left there is cleared.
        DeskEntitlement.Clear();
        // A chart app is known by its process name: a copy of sleep named ctrader.
        var exe = Path.Combine(_dir, "ctrader");
        File.Copy("/bin/sleep", exe);
        // The chmod is awaited so the copy can be executed before it is started.
        Process.Start("chmod", "+x " + exe)!.WaitForExit();
        // 600 s outlasts any test here, and Dispose kills the process.
        _chart = Process.Start(exe, "600")!;
        _desktop = Path.Combine(_dir, "desk.txt");
        Environment.SetEnvironmentVariable("LORLALOR_DESKTOP", _desktop);
        // Right after the start Mono may still name the process by its path.
        Front(ChartLine);
        // This polls for up to 100 × 50 ms, about 5 s, until the front window's process reads as
        // ctrader.
        for (var i = 0; i < 100 && NativeMethods.ProcessName(NativeMethods.GetForegroundWindow()) != "ctrader"; i++) Thread.Sleep(50);
        // Each test starts with a non-chart window in front.
        Front("self\tNotes\t");
    }

    public void Dispose()
    {
        // The chart app would otherwise sleep on past the test run.
        _chart.Kill();
        Environment.SetEnvironmentVariable("LORLALOR_DESKTOP", null);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void ShowsOverAChartHidesWhenAnotherWindowComesUpAndStaysWhilePinned() => On(() =>
    {
        SavePlacement(pinned: false);
        var hud = Desk();
        Front(ChartLine);
        Assert.True(PumpUntil(() => hud.Visible), "shown over the chart");
        Front("self\tNotes\t");
        Assert.True(PumpUntil(() => !hud.Visible), "hidden off the chart");
        Front(ChartLine);
        Assert.True(PumpUntil(() => hud.Visible), "back over the chart");
        // The first desk goes before the pinned one is made, so the two do not run side by side.
        Exit(hud);

        SavePlacement(pinned: true);
        hud = Desk();
        Front(ChartLine);
        Assert.True(PumpUntil(() => hud.Visible), "pinned desk shown");
        Front("self\tNotes\t");
        // The check must stay false for 1.5 s: a pinned desk is still showing after Notes comes
        // up.
        Assert.False(PumpUntil(() => !hud.Visible, 1500));
        Exit(hud);
    });

    [Fact]
    public void PaintsTheLiveSessionListsRulesSwitchesStrategyAndEndsTheSession() => On(() =>
    {
        // The setup gives an account with two strategies and a live session on Breakout that has
        // one +2R win. It is saved so the desk signs in as it.
        var acct = Wait(StubApi.NewAccountAsync()).Store;
        Wait(TzApi.SaveStrategyAsync(acct, "Breakout", new[] { "Wait for the retest" }));
        Wait(TzApi.SaveStrategyAsync(acct, "Pullback", new[] { "Buy the first pullback" }));
        var strategies = Wait(TzApi.FetchAsync(acct)).Strategies;
        var breakout = strategies.Single(s => s.Name == "Breakout").Id;
        Wait(TzApi.StartDeskSessionAsync(acct, breakout));
        Wait(TzApi.LogSessionTradeAsync(acct, new DeskSessionTradeDraft { Outcome = "win", Followed = true, RResult = 2, StrategyId = breakout }));
        acct.Save();
        SavePlacement(pinned: true);

        var hud = Desk();
        var strip = Find<SessionStrip>(hud);
        // Polled because the desk only learns of the session from its own poll.
        Assert.True(PumpUntil(() => strip.DisciplineText == "1"), "TRADES from the live session");
        Assert.Equal(("+2R", "R", "CANDLE", "TRADES"), (strip.LeftValueText, strip.LeftCaption, strip.MiddleCaption, strip.RightCaption));
        Assert.True(PumpUntil(() => Rules(hud).SequenceEqual(new[] { "WAIT FOR THE RETEST" })), "the strategy's rules");
        // The tray menu is filled as it opens, so the live session brings its End session.
        var tray = ((NotifyIcon)typeof(HudForm).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(hud)).ContextMenuStrip;
        tray.Show();
        Assert.Contains("End session", tray.Items.Cast<ToolStripItem>().Select(i => i.Text));
        tray.Close();

        // The strategy name opens the switch menu; picking the other set changes the rules at once.
        Click(Find<Label>(hud, l => l.Text == "Breakout"));
        var menu = (ContextMenuStrip)typeof(HudForm).GetField("_strategyMenu", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(hud);
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Pullback").PerformClick();
        menu.Close();
        Assert.Equal(new[] { "BUY THE FIRST PULLBACK" }, Rules(hud));

        // END SESSION asks first; Yes, answered from inside the question's own loop, closes the session.
        var asked = false;
        // Clicking END SESSION blocks inside the question's modal loop. So a timer on this thread,
        // ticking every 100 ms inside that loop, finds the form titled "End session" and answers
        // it.
        using var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "End session") is not { } question) return;
            asked = true;
            // The "&" is stripped because a button's text may carry a mnemonic marker.
            Find<Button>(question, b => b.Text.Replace("&", "") == "Yes").PerformClick();
        };
        answer.Start();
        Click(Find<EndSessionButton>(hud));
        Assert.True(asked);
        // The strip shows "—" once no session is live.
        Assert.True(PumpUntil(() => strip.DisciplineText == "—"), "the session ended on the desk");
        // The server must also report no live session, not only the desk.
        Assert.Null(Wait(TzApi.FetchAsync(acct)).SessionId);
        Exit(hud);
    });

    [Fact]
    public void SnipChordFallsBackWhenTheDefaultIsTaken() => On(() =>
    {
        var other = new IntPtr(0x4242);
        // Another program holds Ctrl+Shift+S.
        Assert.True(NativeMethods.RegisterHotKey(other, 7, NativeMethods.MOD_CONTROL | NativeMethods.MOD_SHIFT, NativeMethods.VK_S));
        try
        {
            SavePlacement(pinned: true);
            var hud = Desk();
            // The desk took Ctrl+Alt+S instead: nobody else can have it now.
            Assert.False(NativeMethods.RegisterHotKey(other, 8, NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT, NativeMethods.VK_S));
            Exit(hud);
        }
        finally
        {
            // Releasing the chord lets later desks take the default again.
            NativeMethods.UnregisterHotKey(other, 7);
        }
    });

    [Fact]
    public void SelfTestPassesUnderXvfb()
    {
        var exe = typeof(HudForm).Assembly.Location;
        // Runs the app's own assembly under mono with --selftest as a child process, with its
        // standard output redirected.
        var run = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --selftest") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Output is read to the end before the wait, so a full pipe cannot stall the child.
        var output = run.StandardOutput.ReadToEnd();
        Assert.True(run.WaitForExit(60_000));
        Assert.StartsWith("PASS topmost=yes", output);
        Assert.Equal(0, run.ExitCode);
    }

    /// <summary>
    /// A line with the chart process's pid, a cTrader chart title and an empty address field.
    /// </summary>
    private string ChartLine => _chart.Id + "\tEURUSD, H1 - cTrader\t";

    /// <summary>
    /// The file is overwritten each time, so the desktop holds exactly this one window.
    /// </summary>
    private void Front(string line) => File.WriteAllText(_desktop, line + "\n");

    private static void SavePlacement(bool pinned)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(HudPlacement.FilePath)!);
        // GuideSeen and Introduced are set to true so no first-run screens appear. Desk reloads
        // this file and saves it again.
        File.WriteAllText(HudPlacement.FilePath, "{\"GuideSeen\":true,\"Introduced\":true,\"Pinned\":" + (pinned ? "true" : "false") + "}");
    }

    /// <summary>
    /// Returns the rule toggles' texts in control-tree order.
    /// </summary>
    private static string[] Rules(HudForm hud) => All(hud).OfType<RuleToggle>().Select(t => t.Text).ToArray();
}
