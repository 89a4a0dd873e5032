namespace LorlaLor.Companion;

/// <summary>Keeps a form above the other windows, as charts and browsers keep raising theirs.</summary>
internal static class TopMostKeeper
{
    public static void Attach(Form form)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        void Keep(object? sender, EventArgs e)
        {
            // Never while the user types in another window of the app: that window would go under the desk.
            if (form.Visible && form.IsHandleCreated && !FocusGuard.TypingElsewhere)
                NativeMethods.KeepTopMost(form.Handle);
        }

        form.Shown += Keep;
        timer.Tick += Keep;
        form.FormClosed += (_, _) => timer.Dispose();
        timer.Start();
    }
}
