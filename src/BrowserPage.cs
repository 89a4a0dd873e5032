using System.Collections.Concurrent;
using System.Windows.Automation;

namespace LorlaLor.Companion;

/// <summary>Chart identity from the browser tab, not its window title. The address bar is read
/// over UI Automation. Walking the tree is slow and the lookup runs often, so results are cached
/// per window and the walk happens on a background thread.</summary>
internal static class BrowserPage
{
    private static readonly string[] ChartHosts =
    {
        "tradingview.com", "tradovate.com", "ninjatrader.com", "topstepx.com", "wealthcharts.com",
        "tradelocker.com", "match-trader.com", "dx.trade", "dxtrade.com", "ctrader.com",
        "deepchart.com", "volumetricatrading.com",
    };

    private static readonly object Gate = new();
    private static readonly Dictionary<string, string> Cache = new();   // consensus: host or ""
    private static readonly HashSet<string> Pending = new();            // keys with a read in flight
    private static readonly BlockingCollection<(nint Hwnd, string Key)> Jobs = new();

    static BrowserPage()
    {
        var reader = new Thread(ReadLoop) { IsBackground = true, Name = "Chart page" };
        // UI Automation client calls are made from an STA thread here, and it has to be set before
        // Start.
        reader.SetApartmentState(ApartmentState.STA);
        reader.Start();
    }

    /// <summary>True when the window's current tab is a TradingView chart. Never blocks: an
    /// unread window reports false until the background read lands.</summary>
    public static bool IsTradingView(nint hwnd, string title)
    {
        var host = ChartHost(hwnd, title);
        // A cached host only matches when it contains "tradingview", so other chart sites count as
        // false here.
        return host != null && host.Contains("tradingview", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The bare chart host of the window's current tab, or null when unread / not a chart.
    /// An unread window is queued for a background read.</summary>
    public static string? ChartHost(nint hwnd, string title)
    {
        var key = StableKey(hwnd, title);
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var host))
                return host.Length == 0 ? null : host;
            // Pending stops a window from being queued twice while its first read is still
            // running.
            if (Pending.Add(key))
                Jobs.Add((hwnd, key));   // bounded by open windows; the reader drains it
        }
        return null;
    }

    private static void ReadLoop()
    {
        // A single reader thread handles one window at a time, so a stalled window delays every
        // read queued after it.
        foreach (var job in Jobs.GetConsumingEnumerable())
        {
            var host = "";
            try
            {
                var url = ReadUrl(job.Hwnd);
                // Matching is a substring test, and the first listed host that appears anywhere in
                // the address wins, so the order of ChartHosts decides ties.
                foreach (var candidate in ChartHosts)
                    if (url.Contains(candidate, StringComparison.OrdinalIgnoreCase)) { host = candidate; break; }
            }
            catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException
                                            or System.Runtime.InteropServices.COMException)
            {
                host = "";                                  // not a browser, or it closed mid-way
            }
            lock (Gate)
            {
                // Clearing drops every cached window at once, so the next lookups for those
                // windows return null until their reads are queued again and land.
                if (Cache.Count > 32) Cache.Clear();        // one entry per open window, not a log
                // An empty string caches "read, not a chart", so that window is not queued again
                // until its key changes.
                Cache[job.Key] = host;
                Pending.Remove(job.Key);
            }
        }
    }

    /// <summary>Cache key from the window handle and the lower-cased letters of its title, so a
    /// title change (a new tab) triggers a fresh read.</summary>
    private static string StableKey(nint hwnd, string title)
    {
        var letters = new System.Text.StringBuilder(title.Length);
        foreach (var c in title) if (char.IsLetter(c)) letters.Append(char.ToLowerInvariant(c));
        // Only letters are kept, so a title change in digits or punctuation alone (a ticking
        // price, say) keeps the same key and reuses the cached host.
        return (long)hwnd + ":" + letters;
    }

    /// <summary>The address-bar text, found top-down as an Edit control whose name mentions
    /// "Address". Document subtrees are skipped and the walk is bounded in depth; the caller runs
    /// on a background thread because FromHandle can stall on a busy window.</summary>
    private static string ReadUrl(nint hwnd)
    {
        try
        {
            var address = FindAddress(AutomationElement.FromHandle(hwnd), 0);
            if (address == null) return "";
            return address.TryGetCurrentPattern(ValuePattern.Pattern, out var p)
                ? (p as ValuePattern)?.Current.Value ?? ""
                : "";
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException
                                        or System.Runtime.InteropServices.COMException)
        {
            return "";
        }
    }

    private static AutomationElement? FindAddress(AutomationElement node, int depth)
    {
        // Depth is capped so a deep browser tree cannot make the walk run without end; an address
        // bar lower than this is never found.
        if (depth > 7) return null;
        AutomationElementCollection children;
        try { children = node.FindAll(TreeScope.Children, Condition.TrueCondition); }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException)
        {
            return null;
        }
        foreach (AutomationElement child in children)
        {
            string name;
            ControlType type;
            try { name = child.Current.Name ?? ""; type = child.Current.ControlType; }
            catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException)
            {
                continue;
            }
            if (type == ControlType.Edit && name.Contains("Address", StringComparison.OrdinalIgnoreCase))
                return child;
            // Web page content is not descended into, since a text field on the page could also
            // match "Address".
            if (type != ControlType.Document && FindAddress(child, depth + 1) is { } found)
                return found;
        }
        return null;
    }
}
