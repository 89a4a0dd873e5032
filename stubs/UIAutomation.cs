using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

// Stands in for UI Automation (UIAutomationClient, UIAutomationTypes) off Windows, with the members
// BrowserPage calls. A window of the desktop stand-in (stubs/win32/desktop.c, LORLALOR_DESKTOP)
// has one Edit child, "Address and search bar", whose value is its line's address; a line with no
// address has no children.
namespace System.Windows.Automation;

internal enum TreeScope { Children = 2 }

internal class Condition
{
    public static readonly Condition TrueCondition = new();
}

internal sealed class ControlType
{
    public static readonly ControlType Window = new(), Edit = new(), Document = new();
}

internal sealed class AutomationPattern { }

internal sealed class ElementNotAvailableException : InvalidOperationException { }

internal struct AutomationElementInformation
{
    public string Name { get; internal set; }
    public ControlType ControlType { get; internal set; }
}

internal sealed class AutomationElementCollection : IEnumerable
{
    private readonly AutomationElement[] _items;
    internal AutomationElementCollection(AutomationElement[] items) => _items = items;
    public int Count => _items.Length;
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

internal sealed class AutomationElement
{
    private readonly string? _address;   // the Edit's value; null for the window itself
    private readonly AutomationElement[] _children;

    private AutomationElement(AutomationElementInformation current, string? address, AutomationElement[] children)
    {
        Current = current;
        _address = address;
        _children = children;
    }

    public AutomationElementInformation Current { get; }

    public static AutomationElement FromHandle(IntPtr hwnd)
    {
        var text = new StringBuilder(2048);
        if (DesktopAddressW(hwnd, text, text.Capacity) < 0) throw new ElementNotAvailableException();
        var children = text.Length == 0
            ? new AutomationElement[0]
            : new[] { new AutomationElement(new() { Name = "Address and search bar", ControlType = ControlType.Edit }, text.ToString(), new AutomationElement[0]) };
        return new AutomationElement(new() { Name = "", ControlType = ControlType.Window }, null, children);
    }

    public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        => new(_children);

    public bool TryGetCurrentPattern(AutomationPattern pattern, out object? value)
    {
        value = pattern == ValuePattern.Pattern && _address != null ? new ValuePattern(_address) : null;
        return value != null;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int DesktopAddressW(IntPtr hwnd, StringBuilder text, int max);
}

internal sealed class ValuePattern
{
    public static readonly AutomationPattern Pattern = new();
    internal ValuePattern(string value) => Current = new ValuePatternInformation { Value = value };
    public ValuePatternInformation Current { get; }

    public struct ValuePatternInformation
    {
        public string Value { get; internal set; }
    }
}
