using System.Runtime.InteropServices;

namespace LorlaLor.Companion;

/// <summary>The app's own AppUserModelID, so its balloons and taskbar entry read as LorlaLor Companion.</summary>
internal static class ToastIdentity
{
    private const string AppId = "LorlaLor.Companion";

    public static void Apply(IntPtr hwnd)
    {
        // Set for the whole process before the window shows, which covers this window and the tray.
        SetCurrentProcessExplicitAppUserModelID(AppId);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
