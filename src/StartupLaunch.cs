using System.IO;

namespace LorlaLor.Companion;

/// <summary>First launch on this PC: a desktop icon, so the desk can be opened again after it is closed.</summary>
internal static class StartupLaunch
{
    /// <summary>True when this launch put the desktop icon in place.</summary>
    public static bool DesktopAdded { get; private set; }

    public static void Run()
    {
        // Only the first launch places it (no install stamp yet); a later launch never brings back an icon the user removed.
        if (!string.IsNullOrEmpty(AccountStore.Load().InstalledUtc)) return;
        var exe = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        if (string.IsNullOrEmpty(exe)) return;
        try
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var link = Path.Combine(desktop, "LorlaLor Companion.url");
            if (desktop.Length == 0 || File.Exists(link)) return;
            File.WriteAllText(link, "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
            DesktopAdded = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No desktop to write to: the desk still starts.
        }
    }
}
