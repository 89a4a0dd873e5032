using System.Globalization;
using System.Reflection;
using System.Text.Json;
using static LorlaLor.Companion.Tests.Ui;

namespace LorlaLor.Companion.Tests;

/// <summary>
/// The markup window as the snip leaves it, driven through its own buttons, keys and canvas, with
/// the desk (a real HudForm) signed in to the journal stand-in where the job needs one.
/// </summary>
[Collection("StubApi")]
public class MarkupTests
{
    private static readonly HttpClient Http = new();

    private static void Click(MarkupForm form, string tip) => Ui.Click(Find<GlyphButton>(form, b => b.Tip == tip));

    private static void Press(Control c, string what, int x, int y) => Raise(c, what, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));

    /// <summary>A black snip in a fresh markup window, with the Arrow tool picked.</summary>
    private static MarkupForm Markup(Action<byte[]>? attachAfter = null)
    {
        var snip = new Bitmap(400, 240);
        using (var g = Graphics.FromImage(snip)) g.Clear(Color.Black);
        var form = new MarkupForm(snip, Screen.PrimaryScreen, attachAfter);
        form.Show();
        Click(form, "Arrow");
        return form;
    }

    /// <summary>A left-to-right drag across the canvas, <paramref name="below"/> view pixels under its middle.</summary>
    private static void DrawArrow(MarkupForm form, int below = 0)
    {
        var canvas = Find<MarkupCanvas>(form);
        int x = canvas.ClientSize.Width / 2, y = canvas.ClientSize.Height / 2 + below;
        Press(canvas, "OnMouseDown", x - 60, y);
        Press(canvas, "OnMouseMove", x, y);
        Press(canvas, "OnMouseUp", x + 60, y);
    }

    /// <summary>The rows of the image's middle column that carry ink.</summary>
    private static List<int> InkedRows(byte[] png)
    {
        using var image = new Bitmap(new MemoryStream(png));
        return Enumerable.Range(0, image.Height).Where(y => image.GetPixel(image.Width / 2, y).GetBrightness() > 0.5f).ToList();
    }

    private static JsonElement Data(AccountStore account, string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, TzApi.BaseUrl + path);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", account.Token);
        using var response = Wait(Http.SendAsync(request));
        return JsonDocument.Parse(Wait(response.Content.ReadAsStringAsync())).RootElement.GetProperty("data").Clone();
    }

    /// <summary>
    /// The desk signed in as the account with its strategy picked, once its poll has brought the
    /// strategy and the live session in; the markup window reads both from it.
    /// </summary>
    private static void WithDesk(Action<AccountStore, int, int> job) => On(() =>
    {
        AccountStore account = Wait(StubApi.NewAccountAsync()).Store;
        Wait(TzApi.SaveStrategyAsync(account, "Breakout", new[] { "Wait for the close" }));
        int strategyId = Wait(TzApi.FetchAsync(account)).StrategyId;
        int sessionId = Wait(TzApi.StartDeskSessionAsync(account, strategyId));
        account.Save();
        StrategyPick.Save(strategyId);
        var desk = Desk();
        try
        {
            Assert.True(PumpUntil(() => desk.CurrentStrategyId == strategyId && HudForm.ActiveSessionId == sessionId));
            job(account, strategyId, sessionId);
        }
        finally
        {
            // A poll still under way would set the entitlement and ad policy in later tests.
            PumpUntil(() => !(bool)typeof(HudForm).GetField("_polling", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(desk));
            Exit(desk);
            SnipController.BindHud(null);
            File.Delete(AccountStore.FilePath);
        }
    });

    [Fact]
    public void AMarkedShotLandsInTheSessionWithItsSlotThenOnTheOpenTrade() => WithDesk((account, _, sessionId) =>
    {
        var form = Markup();
        DrawArrow(form);
        Click(form, "Send to the journal");
        Assert.True(PumpUntil(() => form.IsDisposed));
        var chart = Assert.Single(Data(account, "pvt/sessionControl/getActiveSession").GetProperty("session").GetProperty("charts").EnumerateArray());
        Assert.Equal("before", chart.GetProperty("slot").GetString());
        Assert.NotEmpty(InkedRows(Wait(Http.GetByteArrayAsync(chart.GetProperty("url").GetString()))));

        long tradeId = Wait(TzApi.LogSessionTradeAsync(account, new DeskSessionTradeDraft { Outcome = "win", Followed = true }));
        form = Markup();
        DrawArrow(form);
        var slot = Find<ChartSlotPick>(form);
        Press(slot, "OnMouseDown", slot.Width - 10, 10);
        Click(form, "Send to the journal");
        Assert.True(PumpUntil(() => form.IsDisposed));
        var trade = Assert.Single(Data(account, "pvt/sessionControl/trades/open").GetProperty("trades").EnumerateArray());
        Assert.Equal(tradeId, trade.GetProperty("tradeId").GetInt64());
        Assert.Equal("after", Assert.Single(trade.GetProperty("charts").EnumerateArray()).GetProperty("slot").GetString());
        // The trade's shot is not the session's too.
        Assert.Single(Data(account, "pvt/sessionControl/getActiveSession").GetProperty("session").GetProperty("charts").EnumerateArray());
    });

    [Fact]
    public void APinnedReminderIsKeptOnThisPcAndReachesTheStrategysSetupChart() => WithDesk((account, strategyId, _) =>
    {
        var form = Markup();
        DrawArrow(form);
        Click(form, "Pin as the rules reminder");
        Assert.True(PumpUntil(() => form.IsDisposed));

        var local = File.ReadAllBytes(Path.Combine(SetupShots.Dir, strategyId + ".png"));
        Assert.NotEmpty(InkedRows(local));
        var strategy = Wait(TzApi.FetchAsync(account)).Strategies.Single(s => s.Id == strategyId);
        Assert.Equal(local, Wait(TzApi.DownloadPngAsync(strategy.SetupChartUrl)));
        // The server's stamp replaced the pending marker, so the next pull keeps the local copy.
        var stamp = File.ReadAllText(Path.Combine(SetupShots.Dir, strategyId + ".png.at"));
        Assert.Equal(DateTime.Parse(strategy.SetupChartAt, CultureInfo.InvariantCulture).ToUniversalTime(), DateTime.Parse(stamp, CultureInfo.InvariantCulture).ToUniversalTime());
    });

    [Fact]
    public void SavingOnThisPcWritesTheGalleryUntilAnUnlinkedInstallIsPastItsGraceDays() => On(() =>
    {
        var shots = Path.Combine(CloudShots.Root, "shots");
        if (Directory.Exists(shots)) Directory.Delete(shots, true);
        try
        {
            new AccountStore { InstalledUtc = DateTime.UtcNow.AddDays(-6).ToString("o") }.Save();
            var form = Markup();
            DrawArrow(form);
            Click(form, "Save on this PC");
            Assert.True(PumpUntil(() => form.IsDisposed));
            var saved = Assert.Single(Directory.GetFiles(shots));
            Assert.NotEmpty(InkedRows(File.ReadAllBytes(saved)));
            Assert.Contains(Path.GetFileName(saved), File.ReadAllText(Path.Combine(CloudShots.Root, "index.html")));

            new AccountStore { InstalledUtc = DateTime.UtcNow.AddDays(-8).ToString("o") }.Save();
            form = Markup();
            DrawArrow(form);
            Click(form, "Save on this PC");
            Assert.False(form.IsDisposed);
            Assert.Contains("Link the phone", Find<Label>(form, l => l.Text.Length > 0 && l.Dock == DockStyle.Fill).Text);
            Assert.Single(Directory.GetFiles(shots));
            form.Close();
        }
        finally { File.Delete(AccountStore.FilePath); }
    });

    [Fact]
    public void TheLogFormHiddenForAChartSnipComesBackWhenItsMarkupIsReplacedOrKept() => On(() =>
    {
        var desk = Desk();
        try
        {
            LogTradeForm.ShowNear(desk, new AccountStore(), Array.Empty<StrategyOption>(), 0, Array.Empty<string>(), Array.Empty<string>(), () => { });
            var log = Application.OpenForms.OfType<LogTradeForm>().Single();
            var attach = Find<BrandButton>(log, b => b.Label == "ATTACH CHART");
            // What the overlay hands on once a region is dragged.
            void Dragged() => SnipController.Complete(new ScreenShot(Screen.PrimaryScreen, new Bitmap(400, 240)), new Rectangle(0, 0, 400, 240));

            // A desk snip's markup is open when ATTACH CHART starts another snip; cancelled, it gives the form back.
            SnipController.Begin(desk);
            Dragged();
            Ui.Click(attach);
            Assert.False(log.Visible);
            SnipController.Cancel();
            Assert.True(log.Visible);

            // The chart snip's marked markup is kept when a desk snip asks; closing it gives the form back.
            Ui.Click(attach);
            Dragged();
            var markup = SnipController.Markup;
            Click(markup, "Arrow");
            DrawArrow(markup);
            using var answer = new System.Windows.Forms.Timer { Interval = 100 };
            answer.Tick += (_, _) =>
            {
                if (Application.OpenForms.Cast<Form>().Select(f => Find<Button>(f, b => b.Text.Replace("&", "") == "Cancel")).FirstOrDefault(b => b != null) is { } cancel)
                    cancel.PerformClick();
            };
            answer.Start();
            SnipController.Begin(desk);
            answer.Stop();
            markup.Close();
            Assert.True(log.Visible);
            log.Close();
        }
        finally { Exit(desk); }
    });

    [Fact]
    public void UndoTakesTheLastMarkAndAttachAfterGetsTheRenderedPng() => On(() =>
    {
        byte[]? attached = null;
        var form = Markup(png => attached = png);
        DrawArrow(form);
        DrawArrow(form, below: 60);
        Raise(form, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Z));
        Assert.True(form.HasMarks);
        Click(form, "Attach to the trade");

        Assert.True(PumpUntil(() => form.IsDisposed));
        var rows = InkedRows(attached!);
        Assert.NotEmpty(rows);
        // Only the first arrow, across the middle, is left.
        Assert.All(rows, y => Assert.InRange(y, 120 - 10, 120 + 10));
    });
}
