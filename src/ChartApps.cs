/*
 * Decides whether a top-level window shows a trading chart and gives each chart a key so it can be
 * found again. IsChart checks the process name first, then browser windows by
 * BrowserPage.ChartHost or title, and last any word-start title fragment. AnyMatching walks the
 * top-level windows with EnumWindows, skipping hidden, owned, cloaked or unsized ones, and stops
 * at the first chart whose Key matches; two static fields carry the key into the callback and the
 * result back out.
 */
using System.Runtime.InteropServices;

namespace LorlaLor.Companion;

/// Detects supported trading-chart apps by process name or a chart-like window title.
internal static class ChartApps
{
    /// <summary>
    /// Compared whole against the trimmed process name, ignoring case, so a name must match
    /// exactly.
    /// </summary>
    private static readonly string[] ProcessNames =
    {
        "ctrader", "ctrader64",
        "tradingview",
        "ninjatrader",
        "thinkorswim",
        "sierrachart",
        "bookmap",
        "quantower",
        "motivewave",
        "atas",
        "multicharts", "multicharts64",
        "tradovate",
        "rithmictraderpro", "rtraderpro",
        "daytradr", "jigsaw", "tickblaze", "wealthcharts", "deepchart", "deepcharts",
        "finamark", "tradesea", "tradelocker", "dxtrade", "matchtrader", "topstepx", "blackarrow", "alphatrader",
    };

    // Window-title fragments that indicate a chart is present.
    private static readonly string[] TitleMarks =
    {
        "ctrader", "metatrader", "ninjatrader", "thinkorswim", "sierra chart", "quantower",
        "bookmap", "motivewave", "multicharts", "atas", "tradovate", "rithmic", "r|trader", "topstepx",
        "projectx", "wealthcharts", "wealth charts", "deepchart", "volumetrica", "jigsaw", "tickblaze",
        "finamark", "tradesea", "dxtrade", "tradelocker", "trade locker", "match-trader", "matchtrader", "blackarrow", "alphatrader",
    };

    /// True if `hwnd` is a supported desktop chart app or a chart browser tab.
    public static bool IsChart(IntPtr hwnd)
    {
        var process = NativeMethods.ProcessName(hwnd).Trim();
        var title = NativeMethods.WindowText(hwnd);

        // Processes named terminal or terminal64 count only when the title says MetaTrader; this
        // return also skips the title-mark check below for them.
        if (process.Equals("terminal", StringComparison.OrdinalIgnoreCase)
            || process.Equals("terminal64", StringComparison.OrdinalIgnoreCase))
            return title.Contains("MetaTrader", StringComparison.OrdinalIgnoreCase);

        if (ProcessNames.Any(name => process.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return true;

        // Browsers need a chart signal: a ChartHost result, a TradingView title or a title mark.
        if (IsBrowser(process) && IsBrowserChart(hwnd, title))
            return true;

        // Any other process still counts when its title carries a mark.
        return TitleMark(title) != null;
    }

    private static bool IsBrowserChart(IntPtr hwnd, string title)
    {
        if (IsTradingViewTitle(title) || BrowserPage.ChartHost(hwnd, title) != null)
            return true;
        return TitleMark(title) != null;
    }

    /// <summary>
    /// Walks every occurrence of each mark, so a later word-start hit still counts: in "datasets
    /// atas" the first "atas" at index 1 follows 'd' and is skipped, while the second follows a
    /// space and matches. Only the start is checked, so letters after a mark don't stop a match.
    /// </summary>
    private static string? TitleMark(string title)
    {
        // A mark must start a word, so "atas" inside "datasets" is no chart.
        foreach (var mark in TitleMarks)
            for (var at = title.IndexOf(mark, StringComparison.OrdinalIgnoreCase); at >= 0; at = title.IndexOf(mark, at + 1, StringComparison.OrdinalIgnoreCase))
                if (at == 0 || !char.IsLetterOrDigit(title[at - 1]))
                    return mark;
        return null;
    }

    /// <summary>
    /// Shared with the EnumWindows callback: AnyMatching sets the key and clears the hit before
    /// each scan, and the callback sets the hit.
    /// </summary>
    private static string _scanKey = "";
    private static bool _scanHit;

    /// True when any visible chart window matches [key] (any chart if key is empty).
    public static bool AnyMatching(string key)
    {
        _scanHit = false;
        _scanKey = key ?? "";
        // EnumWindows returns only after the enumeration ends, so _scanHit is final when read.
        NativeMethods.EnumWindows(ScanWindow, IntPtr.Zero);
        return _scanHit;
    }

    // Cached once (static readonly): a fresh delegate per call could be GC-collected while EnumWindows runs.
    private static readonly NativeMethods.EnumWindowsProc ScanWindow = OnScanWindow;

    private static bool OnScanWindow(IntPtr hwnd, IntPtr _)
    {
        // Returning false stops EnumWindows; this guard also ends it once a hit is found.
        if (_scanHit) return false;
        // Invisible, owned, cloaked or boundless windows are passed over and enumeration
        // continues.
        if (!NativeMethods.IsWindowVisible(hwnd)
            || NativeMethods.IsOwned(hwnd)
            || NativeMethods.IsCloaked(hwnd)
            || !NativeMethods.HasRealBounds(hwnd))
            return true;
        if (NativeMethods.WindowText(hwnd).Length == 0 || !IsChart(hwnd)) return true;
        // An empty key accepts the first chart found.
        if (_scanKey.Length == 0 || MatchesKey(hwnd, _scanKey))
        {
            _scanHit = true;
            return false;
        }
        return true;
    }

    /// Chart apps match by process name across windows; browser charts must match their exact
    /// ([Key]).
    private static bool MatchesKey(IntPtr hwnd, string key)
    {
        // App keys match by process across windows: key "ctrader:1234" against window
        // "ctrader:5678" fails the equality, then matches on the "ctrader:" prefix; "browser:"
        // keys must be equal.
        var windowKey = Key(hwnd);
        if (string.Equals(windowKey, key, StringComparison.OrdinalIgnoreCase))
            return true;
        if (key.StartsWith("browser:", StringComparison.OrdinalIgnoreCase))
            return false;
        var colon = key.IndexOf(':');
        // No colon, or a colon first, leaves no process part to compare.
        if (colon <= 0) return false;
        var process = key[..colon];
        return windowKey.StartsWith(process + ":", StringComparison.OrdinalIgnoreCase);
    }

    /// Identity of a chart: process plus window handle for apps; browser charts resolve to a host or title key.
    public static string Key(IntPtr hwnd)
    {
        var process = NativeMethods.ProcessName(hwnd).Trim();
        var title = NativeMethods.WindowText(hwnd);
        // Browser keys leave out the handle, so two browser windows on the same host give the same
        // key; the host wins over a TradingView title, which wins over a title mark.
        if (IsBrowser(process))
        {
            var browserKey = BrowserPage.ChartHost(hwnd, title);
            if (browserKey != null) return "browser:" + browserKey;
            if (IsTradingViewTitle(title)) return "browser:tradingview";
            var mark = TitleMark(title);
            if (mark != null) return "browser:" + mark;
        }
        // Other apps, and browsers with no chart signal, get the lower-cased process plus the
        // handle, e.g. "ctrader:65552".
        return process.ToLowerInvariant() + ":" + hwnd.ToInt64();
    }

    private static bool IsBrowser(string process)
    {
        return process.Equals("chrome", StringComparison.OrdinalIgnoreCase)
            || process.Equals("msedge", StringComparison.OrdinalIgnoreCase)
            || process.Equals("firefox", StringComparison.OrdinalIgnoreCase)
            || process.Equals("brave", StringComparison.OrdinalIgnoreCase)
            || process.Equals("opera", StringComparison.OrdinalIgnoreCase)
            || process.Equals("vivaldi", StringComparison.OrdinalIgnoreCase)
            || process.Equals("chromium", StringComparison.OrdinalIgnoreCase)
            || process.Equals("arc", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTradingViewTitle(string title)
    {
        var trimmed = title.Trim();
        if (!trimmed.Contains("TradingView", StringComparison.OrdinalIgnoreCase))
            return false;
        // Titles containing Search are rejected even when they mention TradingView.
        if (trimmed.Contains("Search", StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }
}
