using System.Runtime.InteropServices;

namespace LorlaLor.Companion;

/// <summary>net48's TextBox has no PlaceholderText; the Win32 cue banner is the same grey hint.</summary>
internal static class TextBoxCue
{
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            set => SendMessage(box.Handle, 0x1501 /* EM_SETCUEBANNER */, 1, value);
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, string lParam);
}
