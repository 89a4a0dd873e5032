/*
 * Covers WinForms parts that need a UI thread or local I/O: AdSlot taking its heights, creatives
 * and rotation from CompanionPolicyStore, RuleToggle's row measurement, and BrandCache's disk copy
 * of icons served by a throwaway local HttpListener. The ad test writes the store's private static
 * snapshot through reflection and restores the earlier one in finally, because other tests read
 * the same static state.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using LorlaLor.Companion.Net;

namespace LorlaLor.Companion.Tests;

public class DeskControlTests
{
    /// <summary>
    /// The two creatives have distinct labels, so the slot's text tells which one is showing.
    /// </summary>
    private static readonly CompanionAdCreative A = new() { Id = "a", Label = "Journal Pro", Sublabel = "Review every trade", ClickUrl = "https://desk.example/a" };
    private static readonly CompanionAdCreative B = new() { Id = "b", Label = "Zen Reset", ClickUrl = "https://desk.example/b" };

    /// <summary>The snapshot RefreshAsync would have stored; the policy server is not the subject here.</summary>
    private static void UsePolicy(CompanionPolicy policy) =>
        typeof(CompanionPolicyStore).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, policy);

    [Fact]
    public void AdSlotTakesItsHeightAndCreativeFromThePolicyAndRotates() => Ui.On(() =>
    {
        var before = CompanionPolicyStore.Current;
        using var bar = new AdSlot("bar") { Width = 188 };
        using var markup = new AdSlot("markup") { Width = 300 };
        try
        {
            UsePolicy(new CompanionPolicy { AdsEnabled = false, AdBarHeight = 52, AdMarkupHeight = 36, AdCreatives = [A, B] });
            bar.ApplyPolicy();
            // With ads off and no partner creative, the bar collapses to zero height.
            Assert.Equal(0, bar.Height);

            // A partner creative shows even with policy ads off, at each placement's own height.
            CompanionPolicyStore.SetPartnerCreative(B);
            bar.ApplyPolicy();
            markup.ApplyPolicy();
            Assert.Equal((52, "Zen Reset"), (bar.Height, bar.Text));
            Assert.Equal(36, markup.Height);
            // The partner creative is cleared before the rotation checks, because it would
            // otherwise show in place of the policy creatives.
            CompanionPolicyStore.SetPartnerCreative(null);

            // A one-second turn keeps the rotation waits short.
            UsePolicy(new CompanionPolicy { AdsEnabled = true, AdRotateSeconds = 1, AdBarHeight = 52, AdCreatives = [A, B] });
            bar.ApplyPolicy();
            var first = bar.Text;
            Assert.Contains(first, new[] { "Journal Pro", "Zen Reset" });
            // Reflows re-apply the policy; the creative stays until its turn is up.
            bar.ApplyPolicy();
            Assert.Equal(first, bar.Text);
            Assert.True(Ui.PumpUntil(() => bar.Text != first, 10000));

            var shown = bar.Text;
            bar.PauseRotation();
            // Waiting 1.6 s, longer than one turn, shows that the pause holds the current
            // creative.
            Ui.PumpUntil(() => false, 1600);
            Assert.Equal(shown, bar.Text);
            bar.ResumeRotation();
            Assert.True(Ui.PumpUntil(() => bar.Text != shown, 10000));
        }
        finally
        {
            CompanionPolicyStore.SetPartnerCreative(null);
            UsePolicy(before);
        }
    });

    [Fact]
    public void RuleToggleMeasureWrapsThenClipsPastThreeLines()
    {
        var one = RuleToggle.Measure("Stop is placed", 188);
        var two = RuleToggle.Measure("Wait for a clean break and a retest of the level before the entry", 188);
        var many = RuleToggle.Measure(string.Join(" ", Enumerable.Repeat("Wait for the retest of the level", 8)), 188);
        Assert.False(one.Clipped);
        Assert.False(two.Clipped);
        Assert.True(two.Height > one.Height);
        Assert.True(many.Clipped);
        // Eight repetitions wrap far past three lines at 188 px, yet the clipped row stays under
        // 80 px.
        Assert.True(many.Height < 80, "a clipped rule keeps a three-line row, got " + many.Height);
    }

    [Fact]
    public async Task BrandCacheKeepsAGoodIconOnDiskAndAnswersNullForABadOne()
    {
        var png = new MemoryStream();
        using (var icon = new Bitmap(24, 24)) icon.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        // Binding to port 0 lets the OS pick a free port, which is released at once and reused for
        // the HttpListener prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var root = $"http://127.0.0.1:{port}/";
        var served = 0;
        using var http = new HttpListener();
        http.Prefixes.Add(root);
        http.Start();
        // Serves the PNG only at /icon.png and an HTML body for any other path, with a 404 only
        // for /gone.png. It counts requests so the test can tell a disk hit from a download, and
        // the loop ends when Stop makes GetContextAsync throw.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                Interlocked.Increment(ref served);
                var body = ctx.Request.Url!.AbsolutePath == "/icon.png" ? png.ToArray() : System.Text.Encoding.UTF8.GetBytes("<html>not an image</html>");
                ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/gone.png" ? 404 : 200;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        });

        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorlaLor", "Companion", "brand");
        // Files already in the cache folder are counted first, so the assertions measure only what
        // this test adds.
        var kept = Directory.Exists(dir) ? Directory.GetFiles(dir).Length : 0;

        using (var first = await BrandCache.LoadAsync(root + "icon.png"))
            Assert.Equal(new Size(24, 24), first!.Size);
        Assert.Equal(kept + 1, Directory.GetFiles(dir).Length);
        Assert.Equal(1, served);
        // The second launch reads the disk copy and asks nothing.
        using (var again = await BrandCache.LoadAsync(root + "icon.png"))
            Assert.Equal(new Size(24, 24), again!.Size);
        Assert.Equal(1, served);

        Assert.Null(await BrandCache.LoadAsync(root + "page.png"));
        // An HTML body with status 200 and a 404 both give null.
        Assert.Null(await BrandCache.LoadAsync(root + "gone.png"));
        // Neither bad response leaves a file behind.
        Assert.Equal(kept + 1, Directory.GetFiles(dir).Length);
        http.Stop();
        // A host that doesn't answer gives no icon, as a bad one doesn't.
        Assert.Null(await TzApi.DownloadIconAsync(new Uri(root + "icon.png")));
    }
}
