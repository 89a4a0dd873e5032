/*
 * Reports whether keyboard input is going into a text field in one of the app's windows. It checks
 * the markup editor and two form flags first. It then scans each open form except HudForm that
 * holds focus, descending through nested active containers to the focused control and walking back
 * up its parents for a TextBox or RichTextBox.
 */
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>
/// True while the user is typing into a text field in one of the app's windows.
/// </summary>
internal static class FocusGuard
{
    public static bool TypingElsewhere
    {
        get
        {
            var markup = SnipController.Markup;
            if (markup is { IsDisposed: false } && markup.IsEditingText)
                return true;

            if (LogTradeForm.IsActive || CandleAlertForm.IsActive) return true;

            foreach (Form? form in Application.OpenForms)
            {
                if (form is HudForm) continue;
                if (form is null || form.IsDisposed || !form.ContainsFocus) continue;
                if (HasFocusedTextInput(form)) return true;
            }

            return false;
        }
    }

    public static bool HasFocusedTextInput(Control root)
    {
        var ctrl = GetDeepActive(root);
        while (ctrl is not null)
        {
            if (ctrl is TextBox or RichTextBox) return true;
            ctrl = ctrl.Parent;
        }

        return false;
    }

    private static Control? GetDeepActive(Control root)
    {
        var ctrl = root is ContainerControl cc ? cc.ActiveControl : null;
        while (ctrl is ContainerControl { ActiveControl: not null } nested)
            ctrl = nested.ActiveControl;
        // When there is no active child, the root counts only if it contains focus.
        return ctrl ?? (root.ContainsFocus ? root : null);
    }
}
