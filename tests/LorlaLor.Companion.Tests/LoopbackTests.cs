/*
 * Exercises two loopback HTTP services end to end through one shared HttpClient. The handoff tests
 * start CompanionHandoffServer, take the port and key from the query string Begin returns, and
 * POST JSON to it. They then check the status code and which tokens reached the callback. The
 * gallery test saves a PNG through CloudShots.SaveAndOpen, then fetches the page at CloudSite's
 * URL and the shot file it links to, and compares those bytes with the saved ones.
 */
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Text;

namespace LorlaLor.Companion.Tests;

public class LoopbackTests
{
    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Returns the HTTP status code, or 0 when the request cannot connect or times out, so a test
    /// can post to a closed listener without throwing.
    /// </summary>
    private static async Task<int> Post(string url, string json)
    {
        // Sent as the journal's page sends it, from the page the desk opens.
        var post = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        post.Headers.Add("Origin", "https://lorlalor.example");
        try { return (int)(await Http.SendAsync(post)).StatusCode; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return 0; }
    }

    private static (string Url, string Key) Handoff(Action<string> onToken)
    {
        // Each '&'-separated pair keeps only its value after '=', by position: the first is the
        // port and the second is the escaped key. For example, x=5000&y=ab%2Bc gives port 5000 and
        // key ab+c. A null result from Begin fails here with a NullReferenceException.
        var query = CompanionHandoffServer.Begin(onToken)!.Split('&').Select(p => p.Split('=')[1]).ToArray();
        return ("http://127.0.0.1:" + query[0] + "/handoff", Uri.UnescapeDataString(query[1]));
    }

    [Fact]
    public async Task TheRightKeyHandsTheTokenOverOnce()
    {
        var tokens = new List<string>();
        var (url, key) = Handoff(tokens.Add);
        // The token is sent padded with spaces; the final assertion expects it trimmed to tok.en.
        var body = "{\"key\":\"" + key + "\",\"token\":\" tok.en \"}";
        Assert.Equal(200, await Post(url, body));
        // The callback can run after the 200 arrives, so this polls up to 50 times at 20 ms, about
        // one second in all.
        for (var i = 0; i < 50 && tokens.Count == 0; i++) await Task.Delay(20);
        // The listener is gone by now (Mono may still answer a request it had queued, empty).
        await Post(url, body);
        await Task.Delay(100);
        // A single token shows that the second POST with the same key delivered nothing.
        Assert.Equal(new[] { "tok.en" }, tokens);
    }

    [Fact]
    public async Task AWrongKeyIsRefused()
    {
        var tokens = new List<string>();
        var (url, _) = Handoff(tokens.Add);
        // Stop sits in finally so the listener is shut down even when the status assertion fails.
        try { Assert.Equal(401, await Post(url, "{\"key\":\"00112233445566778899AABBCCDDEEFF\",\"token\":\"tok\"}")); }
        finally { CompanionHandoffServer.Stop(); }
        Assert.Empty(tokens);
    }

    [Fact]
    public async Task ASavedShotIsListedOnTheGalleryServedOnLoopback()
    {
        var shots = Path.Combine(CloudShots.Root, "shots");
        // Clearing the shots folder first lets Assert.Single find exactly the file this test
        // saves.
        if (Directory.Exists(shots)) Directory.Delete(shots, true);
        using var ms = new MemoryStream();
        using (var bmp = new Bitmap(4, 4)) bmp.Save(ms, ImageFormat.Png);

        // Mono 6.8 cannot shell-open a URL on Linux: the browser step throws once the shot and page are written.
        try { CloudShots.SaveAndOpen(ms.ToArray(), "BEFORE"); }
        catch (Win32Exception) { }
        var name = Path.GetFileName(Assert.Single(Directory.GetFiles(shots)));

        var site = CloudSite.UrlOrNull()!;
        var page = await Http.GetStringAsync(site);
        Assert.Contains("src=\"shots/" + name + "\"", page);
        Assert.Contains("Latest BEFORE chart shot is saved.", page);
        // The served file must equal the saved PNG byte for byte.
        Assert.Equal(ms.ToArray(), await Http.GetByteArrayAsync(site + "shots/" + name));
    }
}
