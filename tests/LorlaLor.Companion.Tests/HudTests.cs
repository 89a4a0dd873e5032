using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace LorlaLor.Companion.Tests;

/// <summary>The desk as Main starts it: a HudForm on its own UI thread, over a stand-in desktop and the API stand-in.</summary>
[Collection("Desktop")]
public sealed class HudTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hud-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string _desktop;
    private readonly Process _chart;
    private HudForm? _hud;
    private Thread? _ui;

    public HudTests()
    {
        // A fresh profile each time: no placement, account, pick or trial state from an earlier test.
        var appData = Path.GetDirectoryName(AccountStore.FilePath)!;
        if (Directory.Exists(appData)) Directory.Delete(appData, true);
        // A chart app is known by its process name: a copy of sleep named ctrader.
        var exe = Path.Combine(_dir, "ctrader");
        File.Copy("/bin/sleep", exe);
        Process.Start("chmod", "+x " + exe)!.WaitForExit();
        _chart = Process.Start(exe, "600")!;
        _desktop = Path.Combine(_dir, "desk.txt");
        Environment.SetEnvironmentVariable("LORLALOR_DESKTOP", _desktop);
        // Right after the start Mono may still name the process by its path.
        Front(ChartLine);
        Until(() => NativeMethods.ProcessName(NativeMethods.GetForegroundWindow()) == "ctrader", "the chart process");
        Front("self\tNotes\t");
    }

    public void Dispose()
    {
        if (_hud is { IsDisposed: false }) _hud.Invoke(new Action(_hud.ExitApp));
        _ui?.Join(10_000);
        _chart.Kill();
        Environment.SetEnvironmentVariable("LORLALOR_DESKTOP", null);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void ShowsOverAChartHidesWhenAnotherWindowComesUpAndStaysWhilePinned()
    {
        SavePlacement(pinned: false);
        Start();
        Front(ChartLine);
        Until(() => On(() => _hud!.Visible), "shown over the chart");
        Front("self\tNotes\t");
        Until(() => On(() => !_hud!.Visible), "hidden off the chart");
        Front(ChartLine);
        Until(() => On(() => _hud!.Visible), "back over the chart");

        Stop();
        SavePlacement(pinned: true);
        Start();
        Front(ChartLine);
        Until(() => On(() => _hud!.Visible), "pinned desk shown");
        Front("self\tNotes\t");
        Thread.Sleep(1500);
        Assert.True(On(() => _hud!.Visible));
    }

    [Fact]
    public async Task PaintsTheLiveSessionListsRulesSwitchesStrategyAndEndsTheSession()
    {
        var acct = (await StubApi.NewAccountAsync()).Store;
        await TzApi.SaveStrategyAsync(acct, "Breakout", new[] { "Wait for the retest" });
        await TzApi.SaveStrategyAsync(acct, "Pullback", new[] { "Buy the first pullback" });
        var strategies = (await TzApi.FetchAsync(acct)).Strategies;
        var breakout = strategies.Single(s => s.Name == "Breakout").Id;
        int session = await TzApi.StartDeskSessionAsync(acct, breakout);
        await TzApi.LogSessionTradeAsync(acct, new DeskSessionTradeDraft { Outcome = "win", Followed = true, RResult = 2, StrategyId = breakout });
        acct.Save();
        SavePlacement(pinned: true);

        Start();
        var strip = On(() => Find<SessionStrip>(_hud!).Single());
        Until(() => On(() => strip.DisciplineText) == "1", "TRADES from the live session");
        Assert.Equal("+2R", On(() => strip.TimeText));
        Assert.Equal(new[] { "R", "CANDLE", "TRADES" }, On(() => new[] { strip.LeftCaption, strip.MiddleCaption, strip.RightCaption }));
        Until(() => Rules().SequenceEqual(new[] { "WAIT FOR THE RETEST" }), "the strategy's rules");

        // The strategy name opens the switch menu; picking the other set changes the rules at once.
        On(() => Click(Find<Label>(_hud!).Single(l => l.Text == "Breakout")));
        var menu = On(() => (ContextMenuStrip)typeof(HudForm).GetField("_strategyMenu", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_hud));
        On(() => menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Pullback").PerformClick());
        Assert.Equal(new[] { "BUY THE FIRST PULLBACK" }, Rules());

        // END SESSION asks first; Yes closes the session on the journal.
        _hud!.BeginInvoke(new Action(() => Click(Find<EndSessionButton>(_hud).Single())));
        Until(() => Application.OpenForms.Cast<Form>().Any(f => f != _hud && f.Visible), "the end-session question");
        On(() => Find<Button>(Application.OpenForms.Cast<Form>().First(f => f != _hud && f.Visible)).First(b => b.Text.Replace("&", "") == "Yes").PerformClick());
        Until(() => On(() => strip.DisciplineText) == "—", "the session ended on the desk");
        Assert.Null((await TzApi.FetchAsync(acct)).SessionId);
        Assert.NotEqual(0, session);
    }

    [Fact]
    public void SnipChordFallsBackWhenTheDefaultIsTaken()
    {
        var other = new IntPtr(0x4242);
        // Another program holds Ctrl+Shift+S.
        Assert.True(NativeMethods.RegisterHotKey(other, 7, NativeMethods.MOD_CONTROL | NativeMethods.MOD_SHIFT, NativeMethods.VK_S));
        try
        {
            SavePlacement(pinned: true);
            Start();
            // The desk took Ctrl+Alt+S instead: nobody else can have it now.
            Until(() => !NativeMethods.RegisterHotKey(other, 8, NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT, NativeMethods.VK_S), "the fallback chord armed");
        }
        finally
        {
            NativeMethods.UnregisterHotKey(other, 7);
        }
    }

    [Fact]
    public void SelfTestPassesUnderXvfb()
    {
        var exe = typeof(HudForm).Assembly.Location;
        var run = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --selftest") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = run.StandardOutput.ReadToEnd();
        Assert.True(run.WaitForExit(60_000));
        Assert.StartsWith("PASS topmost=yes", output);
        Assert.Equal(0, run.ExitCode);
    }

    private string ChartLine => _chart.Id + "\tEURUSD, H1 - cTrader\t";

    private void Front(string line) => File.WriteAllText(_desktop, line + "\n");

    private static void SavePlacement(bool pinned)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(HudPlacement.FilePath)!);
        File.WriteAllText(HudPlacement.FilePath, "{\"GuideSeen\":true,\"Introduced\":true,\"Pinned\":" + (pinned ? "true" : "false") + "}");
    }

    /// <summary>Main's Application.Run(new HudForm()), on a thread of its own so the test can watch it.</summary>
    private void Start()
    {
        var ready = new ManualResetEventSlim();
        _ui = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _hud = new HudForm();
            _hud.HandleCreated += (_, _) => ready.Set();
            Application.Run(_hud);
        });
        _ui.SetApartmentState(ApartmentState.STA);
        _ui.Start();
        Assert.True(ready.Wait(20_000));
    }

    private void Stop()
    {
        _hud!.Invoke(new Action(_hud.ExitApp));
        _ui!.Join(10_000);
    }

    private T On<T>(Func<T> read) => (T)_hud!.Invoke(read);

    private void On(Action act) => _hud!.Invoke(act);

    private string[] Rules() => On(() => Find<RuleToggle>(_hud!).Select(t => t.Text).ToArray());

    private static IEnumerable<T> Find<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : Array.Empty<T>()).Concat(Find<T>(c)));

    /// <summary>A user's click on an owner-drawn control.</summary>
    private static void Click(Control c) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { EventArgs.Empty });

    private static void Until(Func<bool> done, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException(what);
            Thread.Sleep(100);
        }
    }
}
