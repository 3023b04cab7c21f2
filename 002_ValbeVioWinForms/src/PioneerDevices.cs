/*
 * Builds one Device per Pioneer model. Each device passes keys, ticks, activity and Changed events
 * to the Calculator the shared bank holds for its model. The LCD is painted from that calculator's
 * Display. PC keys are mapped through the model's Keyboard helpers, and menu items press the key
 * combinations the model defines.
 */
using ValbeVio.Pioneer;

namespace ValbeVio.WinForms;

/// <summary>
/// One device per calculator model of the Pioneer family.
/// </summary>
internal static class PioneerDevices
{
	public static IReadOnlyList<Device> Create(Family family) =>
		CalculatorModel.All.Select(model => (Device)new PioneerDevice(family, model)).ToList();
}

internal sealed class PioneerDevice(Family family, CalculatorModel model) : Device(family, PhotoGeometry.Pioneer)
{
	private readonly Calculator calc = CalculatorBank.Shared[model];

	public override string Id => model.Id;
	public override string Name => model.Name;
	public override string ImagePath => ResourceFile.PathOf(model.Image, "png");
	public override bool IsAvailable => calc.IsAvailable;
	public override string MissingFile => model.RomFile + ".rom";
	public override event Action? Changed { add => calc.Changed += value; remove => calc.Changed -= value; }

	public override bool IsActive
	{
		// Releases any held key before switching activity.
		set { calc.KeyUp(); calc.IsActive = value; }
	}
	public override void Tick() => calc.Tick();
	/// <summary>
	/// Static, so the list is built once and shared by every Pioneer device.
	/// </summary>
	private static readonly IReadOnlyList<(int Code, RectangleF Rect)> KeyRects =
		Keyboard.Keys.Select(k => (k.Key, k.Rect)).ToList();
	public override IReadOnlyList<(int Code, RectangleF Rect)> Keys => KeyRects;

	public override void KeyDown(int code) => calc.KeyDown(code);
	public override void KeyUp() => calc.KeyUp();

	public override int? KeyForChar(char c) => Keyboard.KeyForChar(model, c);

	/// <summary>
	/// Enter maps the same for all models. Delete, Escape and the arrows depend on the model, and
	/// other keys give null.
	/// </summary>
	public override int? KeyForKey(System.Windows.Forms.Keys key) => key switch
	{
		System.Windows.Forms.Keys.Enter => Keyboard.Enter,
		System.Windows.Forms.Keys.Back or System.Windows.Forms.Keys.Delete => Keyboard.DeleteKey(model),
		System.Windows.Forms.Keys.Escape => Keyboard.EscapeKey(model),
		System.Windows.Forms.Keys.Up => Keyboard.UpKey(model),
		System.Windows.Forms.Keys.Down => Keyboard.DownKey(model),
		_ => null,
	};

	public override void DrawDisplay(Graphics g, CalculatorRenderer r, DisplayStyle style) =>
		PioneerLcdPainter.Draw(g, r, model, calc.Display, style);

	public override void AddMenuItems(ToolStripItemCollection menu, IWin32Window owner)
	{
		var combinations = KeyCombination.All(model);
		// A model without combinations adds no separator and no items.
		if (combinations.Count == 0) return;
		menu.Add(new ToolStripSeparator());
		foreach (var combination in combinations)
			menu.Add(MenuItem($"{combination.Title} ({combination.Label})", calc.IsAvailable, () => calc.Press(combination.Keys)));
	}
}
