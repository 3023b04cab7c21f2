using ValbeVio.HP67;
using ValbeVio.HP91;

namespace ValbeVio.WinForms;

/// <summary>
///   One calculator displayed in a window.
/// </summary>
internal abstract class Device {
    /// <summary>
    /// Family.Create passes in the family being built, so each device refers back to the family
    /// that owns it.
    /// </summary>
    protected Device(Family family, PhotoGeometry geometry) {
        Family = family;
        Geometry = geometry;
    }

    public Family Family { get; }
    public PhotoGeometry Geometry { get; }
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string ImagePath { get; }
    public abstract bool IsAvailable { get; }
    public abstract string MissingFile { get; }

    /// <summary>Advances transient presentation effects, and reports whether repainting is needed.</summary>
    public virtual bool Animate(double seconds) => false;

    public abstract event Action? Changed;
    public abstract bool IsActive { set; }
    public abstract void Tick();
    public virtual bool RoundKeys => false;
    public abstract IReadOnlyList<(int Code, RectangleF Rect)> Keys { get; }

    /// <summary>Handles a key press on the photo; returns <c>false</c> when the point misses every key.</summary>
    public virtual bool Click(PointF point) => false;

    /// <summary>Handles a wheel movement while the pointer is on the display; returns whether it is used.</summary>
    public virtual bool Scroll(PointF point, float lines) => false;

    public abstract void KeyDown(int code);
    /// <summary>
    /// Release takes no key code, so it cannot say which key is let go.
    /// </summary>
    public abstract void KeyUp();
    /// <summary>
    /// Both lookups return null when nothing maps to a calculator key.
    /// </summary>
    public abstract int? KeyForChar(char c);
    public abstract int? KeyForKey(Keys key);
    public abstract void DrawDisplay(Graphics g, CalculatorRenderer r, DisplayStyle style);

    /// <summary>The special context-menu entries for the pointer position, when there are any.</summary>
    public virtual IReadOnlyList<ToolStripItem>? SpecialMenu(PointF point, IWin32Window owner) => null;

    public abstract void AddMenuItems(ToolStripItemCollection items, IWin32Window owner);

    /// <summary>Key codes whose labels this machine lets the photographed model paint.</summary>
    public virtual IReadOnlyCollection<int> LabelKeys => [];

    /// <summary>Non-label parts the photographed model moves.</summary>
    public virtual void DrawPhotoParts(Graphics g, CalculatorRenderer r, float opacity) { }

    /// <summary>Draws the labels of the keys in <paramref name="keys"/>, painted by the model.</summary>
    public virtual void DrawLabels(Graphics g, CalculatorRenderer r, IReadOnlyCollection<int> keys) { }

    /// <summary>
    /// The handler runs on each click; WinForms raises no Click for a disabled item, so it never
    /// runs while disabled.
    /// </summary>
    protected static ToolStripMenuItem MenuItem(string title, bool enabled, Action handler) {
        var item = new ToolStripMenuItem(title) { Enabled = enabled };
        item.Click += (_, _) => handler();
        return item;
    }

    /// <summary>
    /// The items are copied into an array here, so the sequence is enumerated only once, when the
    /// submenu is built.
    /// </summary>
    protected static ToolStripMenuItem Submenu(string title, IEnumerable<ToolStripItem> items) =>
        new(title, null, items.ToArray());
}
