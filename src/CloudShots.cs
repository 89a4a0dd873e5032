/*
 * Saves chart screenshots as PNG files under the user's application-data folder, keeps only the
 * newest ones, and shows them on a generated HTML gallery page. SaveAndOpen writes the image,
 * trims the folder, records the shot with TrialWeekStore, rebuilds index.html from the PageHtml
 * template and opens it. OpenGallery does the same page steps without saving. The page opens
 * through CloudSite's loopback URL when a listener can be started, and straight from disk
 * otherwise. A grace period is counted from a first-run timestamp on AccountStore: TouchInstall
 * sets it, and DaysLeft and CloudOnly read it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;

namespace LorlaLor.Companion;

internal static class CloudShots
{
    /// <summary>
    /// Length of the grace period in whole days, added to the stored install time in DaysLeft.
    /// </summary>
    public const int GraceDays = 7;

    /// <summary>
    /// Base folder shared with CloudSite: index.html is written here and images go in its shots
    /// subfolder. The path is recomputed on each read, so both classes resolve the same location.
    /// </summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorlaLor", "Companion", "cloud");

    /// <summary>
    /// Stamps the install time only when the stored value is missing or cannot be parsed. A valid
    /// value is left alone, so repeated calls keep the first timestamp and Save runs only when a
    /// new one is written.
    /// </summary>
    public static void TouchInstall(AccountStore account)
    {
        // RoundtripKind keeps the Kind that the "o" format encodes, so a value written below
        // parses back as UTC.
        if (DateTime.TryParse(account.InstalledUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _)) return;
        // The round-trip "o" format with the invariant culture gives an ISO 8601 string with a UTC
        // marker, independent of the user's locale.
        account.InstalledUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        account.Save();
    }

    public static int DaysLeft(AccountStore account)
    {
        // Runs first so InstalledUtc, which uses DateTime.Parse and throws on a missing or
        // malformed value, always gets a parsable string.
        TouchInstall(account);
        // Ceiling counts any part of a day as a full day: installed 6.5 days ago leaves 0.5 days,
        // reported as 1. The result reaches zero only once the full seven days have passed.
        var left = (int)Math.Ceiling((InstalledUtc(account).AddDays(GraceDays) - DateTime.UtcNow).TotalDays);
        // Past the grace period the raw difference is negative, for example -3 ten days after
        // install. Clamping returns 0, so callers can test for equality with zero.
        return Math.Max(0, left);
    }

    /// <summary>
    /// True only for an unlinked account whose grace days have run out. Because &amp;&amp;
    /// short-circuits, DaysLeft and its possible save run only for unlinked accounts, and a linked
    /// account is never cloud-only.
    /// </summary>
    public static bool CloudOnly(AccountStore account) => !account.Linked && DaysLeft(account) == 0;

    /// <summary>
    /// Returns the path of the written PNG. The slot text only feeds the notice on the page and
    /// plays no part in the file name.
    /// </summary>
    public static string SaveAndOpen(byte[] png, string slot)
    {
        // Loads the account fresh from storage and stamps the install time on first use.
        var account = AccountStore.Load();
        TouchInstall(account);
        // Creates the shots folder if it is absent. If the folder already exists, nothing changes.
        Directory.CreateDirectory(ShotDir());
        // The name comes from the local clock to the second, in yyyyMMdd-HHmmss form. Two saves
        // within the same second map to the same name, and File.WriteAllBytes replaces the
        // existing file.
        var name = "chart-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".png";
        var path = Path.Combine(ShotDir(), name);
        File.WriteAllBytes(path, png);
        // Trims after writing, so the new shot counts toward the kept set. As the newest by
        // creation time, it sorts first and stays.
        TrimOldShots();
        // Passes the account only when it is linked, and null for an unlinked one.
        TrialWeekStore.MarkShotLocal(account.Linked ? account : null);
        // Rebuilds index.html so the new shot appears, then opens it. The slot drives the notice
        // above the grid.
        Open(WritePage(slot));
        return path;
    }

    /// <summary>
    /// Shows the gallery without saving anything. An empty slot leaves out the fresh-shot notice.
    /// </summary>
    public static void OpenGallery()
    {
        var account = AccountStore.Load();
        TouchInstall(account);
        // Needed because WritePage enumerates the folder with DirectoryInfo.GetFiles, which throws
        // DirectoryNotFoundException when the folder does not exist.
        Directory.CreateDirectory(ShotDir());
        Open(WritePage(""));
    }

    /// <summary>
    /// Relies on TouchInstall having run first, since DateTime.Parse throws on a null or malformed
    /// value. ToUniversalTime leaves a UTC value unchanged and treats a local or unspecified one as
    /// local time.
    /// </summary>
    private static DateTime InstalledUtc(AccountStore account) => DateTime.Parse(account.InstalledUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();

    /// <summary>
    /// The single place in this class for the image folder. CloudSite builds the same path on its
    /// own from Root and "shots".
    /// </summary>
    private static string ShotDir() => Path.Combine(Root, "shots");

    private static void TrimOldShots()
    {
        // Keeps the 24 newest PNGs by creation time and deletes the rest; with 30 files, the 6
        // oldest go. ToList fixes the list before any file is deleted.
        foreach (var file in new DirectoryInfo(ShotDir()).GetFiles("*.png").OrderByDescending(file => file.CreationTimeUtc).Skip(24).ToList())
        {
            // A file whose deletion raises IOException is skipped and stays until a later trim.
            // Other exceptions, such as UnauthorizedAccessException, are not caught here.
            try { file.Delete(); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Regenerates the whole gallery page from the current folder contents and returns the path of
    /// index.html. An empty latestSlot means no notice is shown.
    /// </summary>
    private static string WritePage(string latestSlot)
    {
        // Sorted newest first, so the grid lists shots in reverse creation order. No cap is
        // applied here; the folder size depends on TrimOldShots.
        var files = new DirectoryInfo(ShotDir()).GetFiles("*.png").OrderByDescending(file => file.CreationTimeUtc).ToList();
        var cards = new StringBuilder();
        // An empty folder yields a single placeholder paragraph instead of figures.
        if (files.Count == 0)
            cards.Append("<p class=\"empty\">No chart shots yet. Take one in Chart Companion and save it here.</p>");
        else foreach (var file in files)
        {
            // The caption shows the local creation time, while the ordering uses the UTC value of
            // the same instant.
            var made = file.CreationTime.ToString("d MMM yyyy · HH:mm", CultureInfo.InvariantCulture);
            // The relative src shots/name resolves both when the page is opened from disk beside
            // the shots folder and when it is served by CloudSite's /shots/ route. File names and
            // captions are HTML-encoded before insertion.
            cards.Append("<figure class=\"shot\"><div class=\"face\"><img src=\"shots/")
                .Append(WebUtility.HtmlEncode(file.Name))
                .Append("\" alt=\"Chart shot\"><figcaption>").Append(WebUtility.HtmlEncode(made)).Append("</figcaption></div></figure>");
        }

        // The slot text is HTML-encoded before it goes into the notice. A null or empty slot
        // leaves the placeholder blank.
        var head = string.IsNullOrEmpty(latestSlot) ? "" : "<p class=\"fresh\">Latest " + WebUtility.HtmlEncode(latestSlot) + " chart shot is saved.</p>";
        // Fills the two template markers by plain string replacement; no other templating is
        // applied.
        var html = PageHtml.Replace("{{FRESH}}", head).Replace("{{CARDS}}", cards.ToString());
        Directory.CreateDirectory(Root);
        var page = Path.Combine(Root, "index.html");
        // Overwrites the previous page on every call. WriteAllText writes UTF-8 without a byte
        // order mark, which matches the charset in the template and in CloudSite's response
        // header.
        File.WriteAllText(page, html);
        return page;
    }

    /// <summary>
    /// Prefers the loopback URL from CloudSite, which starts its listener on first use, and falls
    /// back to the file path. UseShellExecute hands either one to the system's default handler.
    /// </summary>
    private static void Open(string page) => Process.Start(new ProcessStartInfo(CloudSite.UrlOrNull() ?? page) { UseShellExecute = true });

    /// <summary>
    /// Static page template: only the {{FRESH}} and {{CARDS}} markers are filled in. Everything
    /// else, including the inline styles and the embedded SVG image, is emitted unchanged. The raw
    /// string literal strips the common leading indentation.
    /// </summary>
    private const string PageHtml = """
        <!DOCTYPE html>
        <html lang="en">
        <head>
          <meta charset="UTF-8" />
          <meta name="viewport" content="width=device-width, initial-scale=1" />
          <title>LorlaLor chart shots</title>
          <link rel="preconnect" href="https://fonts.googleapis.com" />
          <link href="https://fonts.googleapis.com/css2?family=Rajdhani:wght@600;700&family=Share+Tech+Mono&display=swap" rel="stylesheet" />
          <style>
            :root { --bg:#020408; --cyan:#00f2ff; --amber:#ffb020; --text:#e0fbfc; --muted:#8a9bb0; --cut:14px; }
            body { margin:0; min-height:100vh; background:radial-gradient(circle at 18% 12%, rgba(0,242,255,.08), transparent 36%), var(--bg); color:var(--text); font-family:Rajdhani, system-ui, sans-serif; }
            main { width:min(920px, calc(100% - 32px)); margin:28px auto 48px; }
            .frame { padding:1px; background:rgba(255,176,32,.72); clip-path:polygon(var(--cut) 0,100% 0,100% calc(100% - var(--cut)),calc(100% - var(--cut)) 100%,0 100%,0 var(--cut)); }
            .face { clip-path:inherit; background:#061018; padding:18px 18px 16px; }
            .eyebrow { margin:0; letter-spacing:.14em; color:var(--amber); font-size:12px; font-weight:700; }
            h1 { margin:6px 0 8px; font-size:32px; }
            p { color:var(--muted); line-height:1.45; font-family:"Share Tech Mono", ui-monospace, monospace; font-size:14px; }
            .connect-row { display:flex; flex-wrap:wrap; gap:22px; align-items:center; margin-top:16px; }
            .connect { color:var(--text); margin:0; flex:1; }
            .qr { flex:0 0 240px; background:#fff; padding:12px 12px 10px; text-decoration:none; }
            .qr svg { width:216px; height:216px; display:block; }
            .qr span { display:block; margin-top:8px; text-align:center; color:#061018; font-family:"Share Tech Mono", ui-monospace, monospace; font-size:12px; letter-spacing:.04em; }
            .fresh { color:var(--cyan); }
            .grid { display:grid; grid-template-columns:repeat(auto-fill, minmax(240px, 1fr)); gap:12px; margin-top:18px; }
            .shot { margin:0; background:rgba(0,242,255,.45); clip-path:polygon(10px 0,100% 0,100% calc(100% - 10px),calc(100% - 10px) 100%,0 100%,0 10px); }
            .shot .face { padding:0; }
            img { width:100%; display:block; }
            figcaption { padding:8px 10px; color:var(--muted); font-family:"Share Tech Mono", ui-monospace, monospace; font-size:12px; }
            .empty { margin-top:18px; }
          </style>
        </head>
        <body>
          <main>
            <section class="frame">
              <div class="face">
                <p class="eyebrow">CHART COMPANION · LOCAL</p>
                <h1>Your chart shots</h1>
                <p>Saved on this PC.</p>
                <div class="connect-row">
                  <p class="connect">Connect the LorlaLor app with the 6-digit code from Desktop journal. Enter it in Chart Companion. Chart shots can then land on the live trade, and the rest of the features open up. Scan the code to open the app on your phone.</p>
                  <a class="qr" href="https://lorlalor.example/get" aria-label="Scan to open the LorlaLor app">
                    <svg viewBox="0 0 23.2 23.2" xmlns="http://www.w3.org/2000/svg" role="img">
                      <rect width="23.2" height="23.2" fill="#ffffff"/>
                      <path fill="#020408" d="M1.6,1.6H2.4V2.4H1.6zM2.4,1.6H3.2V2.4H2.4zM3.2,1.6H4V2.4H3.2zM4,1.6H4.8V2.4H4zM4.8,1.6H5.6V2.4H4.8zM5.6,1.6H6.4V2.4H5.6zM6.4,1.6H7.2V2.4H6.4zM12,1.6H12.8V2.4H12zM16,1.6H16.8V2.4H16zM16.8,1.6H17.6V2.4H16.8zM17.6,1.6H18.4V2.4H17.6zM18.4,1.6H19.2V2.4H18.4zM19.2,1.6H20V2.4H19.2zM20,1.6H20.8V2.4H20zM20.8,1.6H21.6V2.4H20.8zM1.6,2.4H2.4V3.2H1.6zM6.4,2.4H7.2V3.2H6.4zM8.8,2.4H9.6V3.2H8.8zM9.6,2.4H10.4V3.2H9.6zM10.4,2.4H11.2V3.2H10.4zM11.2,2.4H12V3.2H11.2zM12,2.4H12.8V3.2H12zM12.8,2.4H13.6V3.2H12.8zM13.6,2.4H14.4V3.2H13.6zM16,2.4H16.8V3.2H16zM20.8,2.4H21.6V3.2H20.8zM1.6,3.2H2.4V4H1.6zM3.2,3.2H4V4H3.2zM4,3.2H4.8V4H4zM4.8,3.2H5.6V4H4.8zM6.4,3.2H7.2V4H6.4zM8,3.2H8.8V4H8zM9.6,3.2H10.4V4H9.6zM11.2,3.2H12V4H11.2zM14.4,3.2H15.2V4H14.4zM16,3.2H16.8V4H16zM17.6,3.2H18.4V4H17.6zM18.4,3.2H19.2V4H18.4zM19.2,3.2H20V4H19.2zM20.8,3.2H21.6V4H20.8zM1.6,4H2.4V4.8H1.6zM3.2,4H4V4.8H3.2zM4,4H4.8V4.8H4zM4.8,4H5.6V4.8H4.8zM6.4,4H7.2V4.8H6.4zM8,4H8.8V4.8H8zM10.4,4H11.2V4.8H10.4zM12,4H12.8V4.8H12zM12.8,4H13.6V4.8H12.8zM16,4H16.8V4.8H16zM17.6,4H18.4V4.8H17.6zM18.4,4H19.2V4.8H18.4zM19.2,4H20V4.8H19.2zM20.8,4H21.6V4.8H20.8zM1.6,4.8H2.4V5.6H1.6zM3.2,4.8H4V5.6H3.2zM4,4.8H4.8V5.6H4zM4.8,4.8H5.6V5.6H4.8zM6.4,4.8H7.2V5.6H6.4zM8,4.8H8.8V5.6H8zM10.4,4.8H11.2V5.6H10.4zM14.4,4.8H15.2V5.6H14.4zM16,4.8H16.8V5.6H16zM17.6,4.8H18.4V5.6H17.6zM18.4,4.8H19.2V5.6H18.4zM19.2,4.8H20V5.6H19.2zM20.8,4.8H21.6V5.6H20.8zM1.6,5.6H2.4V6.4H1.6zM6.4,5.6H7.2V6.4H6.4zM8,5.6H8.8V6.4H8zM8.8,5.6H9.6V6.4H8.8zM9.6,5.6H10.4V6.4H9.6zM10.4,5.6H11.2V6.4H10.4zM13.6,5.6H14.4V6.4H13.6zM14.4,5.6H15.2V6.4H14.4zM16,5.6H16.8V6.4H16zM20.8,5.6H21.6V6.4H20.8zM1.6,6.4H2.4V7.2H1.6zM2.4,6.4H3.2V7.2H2.4zM3.2,6.4H4V7.2H3.2zM4,6.4H4.8V7.2H4zM4.8,6.4H5.6V7.2H4.8zM5.6,6.4H6.4V7.2H5.6zM6.4,6.4H7.2V7.2H6.4zM8,6.4H8.8V7.2H8zM9.6,6.4H10.4V7.2H9.6zM11.2,6.4H12V7.2H11.2zM12.8,6.4H13.6V7.2H12.8zM14.4,6.4H15.2V7.2H14.4zM16,6.4H16.8V7.2H16zM16.8,6.4H17.6V7.2H16.8zM17.6,6.4H18.4V7.2H17.6zM18.4,6.4H19.2V7.2H18.4zM19.2,6.4H20V7.2H19.2zM20,6.4H20.8V7.2H20zM20.8,6.4H21.6V7.2H20.8zM8,7.2H8.8V8H8zM8.8,7.2H9.6V8H8.8zM11.2,7.2H12V8H11.2zM12.8,7.2H13.6V8H12.8zM13.6,7.2H14.4V8H13.6zM14.4,7.2H15.2V8H14.4zM1.6,8H2.4V8.8H1.6zM3.2,8H4V8.8H3.2zM4,8H4.8V8.8H4zM4.8,8H5.6V8.8H4.8zM5.6,8H6.4V8.8H5.6zM6.4,8H7.2V8.8H6.4zM9.6,8H10.4V8.8H9.6zM11.2,8H12V8.8H11.2zM12,8H12.8V8.8H12zM12.8,8H13.6V8.8H12.8zM13.6,8H14.4V8.8H13.6zM16,8H16.8V8.8H16zM16.8,8H17.6V8.8H16.8zM17.6,8H18.4V8.8H17.6zM18.4,8H19.2V8.8H18.4zM19.2,8H20V8.8H19.2zM2.4,8.8H3.2V9.6H2.4zM4,8.8H4.8V9.6H4zM7.2,8.8H8V9.6H7.2zM8,8.8H8.8V9.6H8zM8.8,8.8H9.6V9.6H8.8zM9.6,8.8H10.4V9.6H9.6zM10.4,8.8H11.2V9.6H10.4zM11.2,8.8H12V9.6H11.2zM12.8,8.8H13.6V9.6H12.8zM14.4,8.8H15.2V9.6H14.4zM15.2,8.8H16V9.6H15.2zM16.8,8.8H17.6V9.6H16.8zM20,8.8H20.8V9.6H20zM3.2,9.6H4V10.4H3.2zM4,9.6H4.8V10.4H4zM6.4,9.6H7.2V10.4H6.4zM8.8,9.6H9.6V10.4H8.8zM10.4,9.6H11.2V10.4H10.4zM11.2,9.6H12V10.4H11.2zM13.6,9.6H14.4V10.4H13.6zM16,9.6H16.8V10.4H16zM18.4,9.6H19.2V10.4H18.4zM20,9.6H20.8V10.4H20zM20.8,9.6H21.6V10.4H20.8zM1.6,10.4H2.4V11.2H1.6zM4,10.4H4.8V11.2H4zM7.2,10.4H8V11.2H7.2zM9.6,10.4H10.4V11.2H9.6zM10.4,10.4H11.2V11.2H10.4zM16.8,10.4H17.6V11.2H16.8zM20.8,10.4H21.6V11.2H20.8zM2.4,11.2H3.2V12H2.4zM5.6,11.2H6.4V12H5.6zM6.4,11.2H7.2V12H6.4zM8,11.2H8.8V12H8zM8.8,11.2H9.6V12H8.8zM10.4,11.2H11.2V12H10.4zM11.2,11.2H12V12H11.2zM12,11.2H12.8V12H12zM12.8,11.2H13.6V12H12.8zM14.4,11.2H15.2V12H14.4zM15.2,11.2H16V12H15.2zM16,11.2H16.8V12H16zM16.8,11.2H17.6V12H16.8zM17.6,11.2H18.4V12H17.6zM19.2,11.2H20V12H19.2zM20,11.2H20.8V12H20zM20.8,11.2H21.6V12H20.8zM1.6,12H2.4V12.8H1.6zM3.2,12H4V12.8H3.2zM4.8,12H5.6V12.8H4.8zM7.2,12H8V12.8H7.2zM8,12H8.8V12.8H8zM8.8,12H9.6V12.8H8.8zM9.6,12H10.4V12.8H9.6zM12.8,12H13.6V12.8H12.8zM14.4,12H15.2V12.8H14.4zM16.8,12H17.6V12.8H16.8zM18.4,12H19.2V12.8H18.4zM20,12H20.8V12.8H20zM1.6,12.8H2.4V13.6H1.6zM4.8,12.8H5.6V13.6H4.8zM6.4,12.8H7.2V13.6H6.4zM8.8,12.8H9.6V13.6H8.8zM9.6,12.8H10.4V13.6H9.6zM10.4,12.8H11.2V13.6H10.4zM11.2,12.8H12V13.6H11.2zM13.6,12.8H14.4V13.6H13.6zM16,12.8H16.8V13.6H16zM16.8,12.8H17.6V13.6H16.8zM17.6,12.8H18.4V13.6H17.6zM18.4,12.8H19.2V13.6H18.4zM20,12.8H20.8V13.6H20zM20.8,12.8H21.6V13.6H20.8zM1.6,13.6H2.4V14.4H1.6zM3.2,13.6H4V14.4H3.2zM4.8,13.6H5.6V14.4H4.8zM7.2,13.6H8V14.4H7.2zM8,13.6H8.8V14.4H8zM8.8,13.6H9.6V14.4H8.8zM10.4,13.6H11.2V14.4H10.4zM15.2,13.6H16V14.4H15.2zM16,13.6H16.8V14.4H16zM16.8,13.6H17.6V14.4H16.8zM17.6,13.6H18.4V14.4H17.6zM20.8,13.6H21.6V14.4H20.8zM1.6,14.4H2.4V15.2H1.6zM3.2,14.4H4V15.2H3.2zM4,14.4H4.8V15.2H4zM4.8,14.4H5.6V15.2H4.8zM6.4,14.4H7.2V15.2H6.4zM7.2,14.4H8V15.2H7.2zM9.6,14.4H10.4V15.2H9.6zM10.4,14.4H11.2V15.2H10.4zM11.2,14.4H12V15.2H11.2zM12,14.4H12.8V15.2H12zM13.6,14.4H14.4V15.2H13.6zM14.4,14.4H15.2V15.2H14.4zM15.2,14.4H16V15.2H15.2zM16,14.4H16.8V15.2H16zM16.8,14.4H17.6V15.2H16.8zM17.6,14.4H18.4V15.2H17.6zM19.2,14.4H20V15.2H19.2zM8,15.2H8.8V16H8zM8.8,15.2H9.6V16H8.8zM11.2,15.2H12V16H11.2zM12,15.2H12.8V16H12zM14.4,15.2H15.2V16H14.4zM17.6,15.2H18.4V16H17.6zM18.4,15.2H19.2V16H18.4zM1.6,16H2.4V16.8H1.6zM2.4,16H3.2V16.8H2.4zM3.2,16H4V16.8H3.2zM4,16H4.8V16.8H4zM4.8,16H5.6V16.8H4.8zM5.6,16H6.4V16.8H5.6zM6.4,16H7.2V16.8H6.4zM9.6,16H10.4V16.8H9.6zM11.2,16H12V16.8H11.2zM12,16H12.8V16.8H12zM12.8,16H13.6V16.8H12.8zM14.4,16H15.2V16.8H14.4zM16,16H16.8V16.8H16zM17.6,16H18.4V16.8H17.6zM19.2,16H20V16.8H19.2zM20,16H20.8V16.8H20zM20.8,16H21.6V16.8H20.8zM1.6,16.8H2.4V17.6H1.6zM6.4,16.8H7.2V17.6H6.4zM8,16.8H8.8V17.6H8zM8.8,16.8H9.6V17.6H8.8zM9.6,16.8H10.4V17.6H9.6zM12.8,16.8H13.6V17.6H12.8zM14.4,16.8H15.2V17.6H14.4zM17.6,16.8H18.4V17.6H17.6zM18.4,16.8H19.2V17.6H18.4zM20,16.8H20.8V17.6H20zM20.8,16.8H21.6V17.6H20.8zM1.6,17.6H2.4V18.4H1.6zM3.2,17.6H4V18.4H3.2zM4,17.6H4.8V18.4H4zM4.8,17.6H5.6V18.4H4.8zM6.4,17.6H7.2V18.4H6.4zM8,17.6H8.8V18.4H8zM9.6,17.6H10.4V18.4H9.6zM12,17.6H12.8V18.4H12zM12.8,17.6H13.6V18.4H12.8zM13.6,17.6H14.4V18.4H13.6zM14.4,17.6H15.2V18.4H14.4zM15.2,17.6H16V18.4H15.2zM16,17.6H16.8V18.4H16zM16.8,17.6H17.6V18.4H16.8zM17.6,17.6H18.4V18.4H17.6zM19.2,17.6H20V18.4H19.2zM1.6,18.4H2.4V19.2H1.6zM3.2,18.4H4V19.2H3.2zM4,18.4H4.8V19.2H4zM4.8,18.4H5.6V19.2H4.8zM6.4,18.4H7.2V19.2H6.4zM8,18.4H8.8V19.2H8zM8.8,18.4H9.6V19.2H8.8zM9.6,18.4H10.4V19.2H9.6zM10.4,18.4H11.2V19.2H10.4zM15.2,18.4H16V19.2H15.2zM16,18.4H16.8V19.2H16zM17.6,18.4H18.4V19.2H17.6zM18.4,18.4H19.2V19.2H18.4zM19.2,18.4H20V19.2H19.2zM20,18.4H20.8V19.2H20zM20.8,18.4H21.6V19.2H20.8zM1.6,19.2H2.4V20H1.6zM3.2,19.2H4V20H3.2zM4,19.2H4.8V20H4zM4.8,19.2H5.6V20H4.8zM6.4,19.2H7.2V20H6.4zM8,19.2H8.8V20H8zM9.6,19.2H10.4V20H9.6zM12,19.2H12.8V20H12zM12.8,19.2H13.6V20H12.8zM18.4,19.2H19.2V20H18.4zM19.2,19.2H20V20H19.2zM20.8,19.2H21.6V20H20.8zM1.6,20H2.4V20.8H1.6zM6.4,20H7.2V20.8H6.4zM8.8,20H9.6V20.8H8.8zM12.8,20H13.6V20.8H12.8zM13.6,20H14.4V20.8H13.6zM14.4,20H15.2V20.8H14.4zM15.2,20H16V20.8H15.2zM16,20H16.8V20.8H16zM16.8,20H17.6V20.8H16.8zM17.6,20H18.4V20.8H17.6zM18.4,20H19.2V20.8H18.4zM20.8,20H21.6V20.8H20.8zM1.6,20.8H2.4V21.6H1.6zM2.4,20.8H3.2V21.6H2.4zM3.2,20.8H4V21.6H3.2zM4,20.8H4.8V21.6H4zM4.8,20.8H5.6V21.6H4.8zM5.6,20.8H6.4V21.6H5.6zM6.4,20.8H7.2V21.6H6.4zM8,20.8H8.8V21.6H8zM8.8,20.8H9.6V21.6H8.8zM9.6,20.8H10.4V21.6H9.6zM11.2,20.8H12V21.6H11.2zM12,20.8H12.8V21.6H12zM12.8,20.8H13.6V21.6H12.8zM16,20.8H16.8V21.6H16zM16.8,20.8H17.6V21.6H16.8zM17.6,20.8H18.4V21.6H17.6zM18.4,20.8H19.2V21.6H18.4zM19.2,20.8H20V21.6H19.2zM20,20.8H20.8V21.6H20zM20.8,20.8H21.6V21.6H20.8z"/>
                    </svg>
                    <span>SCAN TO OPEN THE APP</span>
                  </a>
                </div>
                {{FRESH}}
              </div>
            </section>
            <div class="grid">{{CARDS}}</div>
          </main>
        </body>
        </html>
        """;
}
