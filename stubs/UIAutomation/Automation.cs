/*
 * Stand-in for the UI Automation client (Windows supplies the real one), with only the members
 * LayoutProbe calls. An element is a Windows Forms control of this process: its Name is the
 * AutomationId, its AccessibleDescription the class name, and its screen bounds the bounding
 * rectangle, so the stand-in desktop's taskbar controls make up the tree that is walked.
 */
using WinForms = System.Windows.Forms;

namespace System.Windows.Automation;

public enum TreeScope { Element = 1, Children = 2, Descendants = 4, Subtree = 7 }

public class Condition
{
    public static readonly Condition TrueCondition = new();
}

public class ElementNotAvailableException : InvalidOperationException
{
    public ElementNotAvailableException() : base("The element is no longer available.") { }
}

public sealed class AutomationElementCollection(List<AutomationElement> elements) : System.Collections.IEnumerable
{
    public int Count => elements.Count;
    public System.Collections.IEnumerator GetEnumerator() => elements.GetEnumerator();
}

public sealed class AutomationElement
{
    private readonly WinForms.Control _control;

    private AutomationElement(WinForms.Control control) => _control = control;

    /// <summary>The control that owns the window handle.</summary>
    public static AutomationElement FromHandle(IntPtr hwnd) =>
        WinForms.Control.FromHandle(hwnd) is { } control ? new(control) : throw new ElementNotAvailableException();

    /// <summary>Only the true condition is served: every element in the scope.</summary>
    public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
    {
        var found = new List<AutomationElement>();
        if ((scope & TreeScope.Element) != 0) found.Add(this);
        void Walk(WinForms.Control parent, bool deep)
        {
            foreach (WinForms.Control child in parent.Controls)
            {
                found.Add(new AutomationElement(child));
                if (deep) Walk(child, deep);
            }
        }
        if ((scope & (TreeScope.Children | TreeScope.Descendants)) != 0)
            Walk(_control, (scope & TreeScope.Descendants) != 0);
        return new AutomationElementCollection(found);
    }

    public AutomationElementInformation Current =>
        _control.IsDisposed ? throw new ElementNotAvailableException() : new AutomationElementInformation(_control);

    public readonly struct AutomationElementInformation
    {
        internal AutomationElementInformation(WinForms.Control control)
        {
            var bounds = control.Visible ? control.RectangleToScreen(control.ClientRectangle) : Drawing.Rectangle.Empty;
            BoundingRectangle = bounds.IsEmpty ? Rect.Empty : new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            ClassName = control.AccessibleDescription ?? control.GetType().Name;
            AutomationId = control.Name;
        }

        public Rect BoundingRectangle { get; }
        public string ClassName { get; }
        public string AutomationId { get; }
    }
}
