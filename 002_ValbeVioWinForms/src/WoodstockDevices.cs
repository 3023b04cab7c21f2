/*
 * Builds the Woodstock family's device list and adapts each model's microcode calculator to the
 * app's Device interface. Create sets a system beep for the calculators and wraps every
 * CalculatorModel in a WoodstockDevice. When all is set, it also adds three other devices. A
 * WoodstockDevice passes keys, switch clicks, ticks and change notifications to a
 * MicrocodeCalculator taken from MicrocodeBank.Shared. It eases the knob images toward the switch
 * positions, draws the LED display through LedPainter and builds menus that load, save and delete
 * programs through UserPrograms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ValbeVio.Woodstock;

namespace ValbeVio.WinForms;

/// <summary>
/// Creates the devices of the Woodstock family.
/// </summary>
internal static class WoodstockDevices
{
	/// <summary>
	/// Creates Woodstock devices, optionally with the other devices of the family.
	/// </summary>
	public static IReadOnlyList<Device> Create(Family family, bool all)
	{
		// Beep is set on the type, not on one instance, so this hook applies to every
		// MicrocodeCalculator.
		MicrocodeCalculator.Beep = () => System.Media.SystemSounds.Beep.Play();
		List<Device> devices = [.. CalculatorModel.All.Select(m => new WoodstockDevice(family, m))];
		if (all)
		{
			devices.Add(new HP19Device(family));
			devices.Add(new HP67Device(family));
			devices.Add(new HP10Device(family));
		}
		return devices;
	}
}

/// <summary>
/// A WinForms view model for Woodstock calculators.
/// </summary>
internal sealed class WoodstockDevice : Device
{
	// A power switch and mode knob animation time constant.
	private const double KnobTime = 0.03;
	private readonly CalculatorModel model;
	// The microcode calculator shared for this model.
	private readonly MicrocodeCalculator calc;
	// Active knob angles, in easing towards a switch position.
	private (float Power, float Mode) knobs;

	/// <param name="model">A calculator model.</param>
	public WoodstockDevice(Family family, CalculatorModel model)
		: base(family, PhotoGeometry.Woodstock)
	{
		this.model = model;
		// Taken from the bank keyed by model rather than created here.
		calc = MicrocodeBank.Shared[model];
		// Starting at the targets means the first Animate has nothing to ease.
		knobs = KnobTargets;
	}

	public override string Id => model.Id;
	public override string Name => model.Name;
	public override string? ImagePath => ResourceFile.PathOf(model.Image, "png");
	public override bool IsAvailable => calc.IsAvailable;
	public override string? MissingFile => model.RomFile + ".obj";
	public override event Action? Changed
	{
		// Handlers attach straight to the calculator's event, so a device holds no subscription
		// state of its own.
		add => calc.Changed += value;
		remove => calc.Changed -= value;
	}

	public override bool IsActive
	{
		set
		{
			// Releases any held key before the calculator becomes active or inactive, so a key
			// pressed before the switch does not stay down.
			calc.KeyUp();
			calc.IsActive = value;
		}
	}

	public override void Tick() => calc.Tick();

	// Knob angles for the current switch positions.
	private (float Power, float Mode) KnobTargets =>
		(calc.IsOn ? model.PowerKnobOn : model.PowerKnobOff,
			calc.ModeSwitchRight ? model.ModeKnobRight : model.ModeKnobLeft);

	/// <summary>
	/// Advances the power and mode knobs.
	/// </summary>
	public override bool Animate(double seconds)
	{
		// Snaps to the target once closer than 0.05; otherwise it moves the fraction k of the
		// remaining distance.
		float Step(float from, float to, float k) => Math.Abs(to - from) < 0.05f ? to : from + (to - from) * k;
		var target = KnobTargets;
		// Returns false only when both knobs already sit on their targets.
		if (knobs == target)
			return false;
		// Frame-rate independent easing: a 16 ms frame gives k = 1 - e^(-0.533) ≈ 0.41.
		float k = (float)(1 - Math.Exp(-seconds / KnobTime));
		knobs = (Step(knobs.Power, target.Power, k), Step(knobs.Mode, target.Mode, k));
		return true;
	}

	/// <summary>
	/// One static list of key rectangles, built from Keyboard.Rows and Photo.KeyRect, serves every
	/// model.
	/// </summary>
	public override IReadOnlyList<(int Code, RectangleF Rect)> Keys => KeyRects;

	public override void KeyDown(int code) => calc.KeyDown(code);
	public override void KeyUp() => calc.KeyUp();

	public override bool Click(PointF p)
	{
		if (Photo.PowerSwitchArea.Contains(p))
		{
			calc.SetPower(!calc.IsOn);
			return true;
		}
		if (Photo.ModeSwitchArea.Contains(p))
		{
			// A click on the mode switch area is consumed even when the model has no mode switch,
			// so it never falls through to other handling.
			if (model.HasModeSwitch)
				calc.SetModeSwitch(!calc.ModeSwitchRight);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Digits map to codes 0 to 9. Letters not in this list come from the model's LetterKeys, and a
	/// character with no mapping gives null.
	/// </summary>
	public override int? KeyForChar(char c) => c switch
	{
		>= '0' and <= '9' => c - '0',
		'c' => 32,
		'e' => 33,
		',' or '.' => 73,
		'+' => 51,
		'-' => 41,
		'*' => 61,
		'/' => 71,
		_ => model.LetterKeys.TryGetValue(c, out int key) ? key : null,
	};

	public override int? KeyForKey(Keys key) => key switch
	{
		System.Windows.Forms.Keys.Enter => 31,
		System.Windows.Forms.Keys.Back or System.Windows.Forms.Keys.Delete => 34,
		_ => null,
	};

	/// <summary>
	/// A copy of the model's label key set.
	/// </summary>
	public override IReadOnlyCollection<int> LabelKeys => [.. model.BlueLabels.Keys];

	public override void DrawPhotoParts(Graphics g, CalculatorRenderer r, float opacity)
	{
		// The knob image path is asserted non-null.
		Bitmap knob = r.ImageOf(ResourceFile.PathOf(model.Knob, "png")!, Photo.KnobSize);
		// The eased knob value is used as the x coordinate at a fixed y of 90 in photo units, then
		// converted to pixels.
		PointF power = r.ToPixels(new PointF(knobs.Power, 90));
		CalculatorRenderer.DrawImage(g, knob, power.X, power.Y, opacity);
		if (model.HasModeSwitch)
		{
			PointF mode = r.ToPixels(new PointF(knobs.Mode, 90));
			CalculatorRenderer.DrawImage(g, knob, mode.X, mode.Y, opacity);
		}
	}

	public override void DrawDisplay(Graphics g, CalculatorRenderer r, DisplayStyle style)
	{
		LEDLayout layout = Photo.Led(style);
		SizeF cell = new(layout.Cell.Width * r.Scale, layout.Cell.Height * r.Scale);
		// The Original style uses its own lit color; every other style uses Palette.LedOn.
		LedPainter.Draw(g, calc.DisplayCells, layout, r.ToPixels(layout.Origin), cell, layout.Spacing * r.Scale, r.Unit,
			style == DisplayStyle.Original ? Palette.LedOnOriginal : Palette.LedOn);
	}

	public override void DrawLabels(Graphics g, CalculatorRenderer r, IReadOnlyCollection<int> keys)
	{
		for (int row = 0; row < Keyboard.Rows.Length; row++)
			for (int col = 0; col < Keyboard.Rows[row].Length; col++)
			{
				int code = Keyboard.Rows[row][col];
				// Only keys that are requested and have a blue label on this model are drawn; rows
				// from index 3 down use the light background.
				if (keys.Contains(code) && model.BlueLabels.TryGetValue(code, out string? text))
					DrawBlueLabel(g, r, text, Photo.KeyRect(row, col), light: row >= 3, model.BlackLabels);
			}
	}

	private static void DrawBlueLabel(Graphics g, CalculatorRenderer r, string text, RectangleF keyRect, bool light, bool black)
	{
		// The label covers the lower part of the key.
		float height = keyRect.Height * 0.36f;
		// Example: a key 20 high and 30 wide gets a label 7.2 high ending 0.5 above the key's
		// bottom, 25.2 wide.
		RectangleF rect = new(keyRect.X + 1, keyRect.Bottom - height - 0.5f, (keyRect.Width - 2) * 0.9f, height);
		// For the text color a black-label model wins over the row; for the fill the light row
		// wins.
		Color color = black ? Color.Black : light ? Palette.BlueLabelOnLight : Palette.BlueLabel;
		Color fill = light ? Palette.LightLabelBackground : black ? Palette.OliveLabelBackground : Palette.DarkLabelBackground;
		KeyLabelPainter.Draw(g, r, text, rect, color, fill, fontScale: 0.8f, blur: 2f);
	}

	public override void AddMenuItems(ToolStripItemCollection menu, IWin32Window owner)
	{
		if (model.ProgramMemory is not { } memory)
			return; // This device does not support program memories.
		MicrocodeBank shared = MicrocodeBank.Shared;
		// One check gates every load and save item; the show-folder item stays enabled.
		bool enabled = shared.CanLoadProgram(model);
		IReadOnlyList<CalculatorProgram> programs = UserPrograms.Shared.Programs(memory);
		IReadOnlyList<ProgramCollection> collections = shared.Collections(model);
		ToolStripItem[] Items(IEnumerable<CalculatorProgram> programs) =>
			[.. programs.Select(p => MenuItem(p.Title, enabled && p.Error is null, () =>
				shared.Load(p, model)))];
		// With a single collection, its programs are listed directly instead of in one submenu.
		ToolStripItem[] loadApplication = collections.Count == 1 ? Items(collections[0].Programs) :
			[.. collections.Select(c => Submenu(c.Name, Items(c.Programs)))];
		List<ToolStripItem> openMenu = [.. Items(programs)];
		// A disabled placeholder keeps the submenu from being empty.
		if (openMenu.Count == 0)
			openMenu.Add(MenuItem(Strings.NoSavedPrograms, false, () => { }));
		// Existing programs can be overwritten, or New asks for a name and saves without a number.
		List<ToolStripItem> saveMenu =
		[
			.. programs.Select(p => (ToolStripItem)MenuItem(p.Title, enabled, () => Save(memory, p, owner))),
			new ToolStripSeparator(),
			MenuItem(Strings.New, enabled, () => Save(memory, null, owner)),
		];
		menu.Add(new ToolStripSeparator());
		menu.Add(Submenu(Strings.LoadApplication, loadApplication));
		menu.Add(Submenu(Strings.LoadProgram, openMenu));
		menu.Add(Submenu(Strings.SaveProgram, saveMenu));
		// Binds to the parameterless ShowFolder overload.
		menu.Add(MenuItem(Strings.ShowFolder, true, ShowFolder));
	}

	/// <summary>
	/// Saves a program from the calculator.
	/// </summary>
	private void Save(ProgramMemory memory, CalculatorProgram? program, IWin32Window owner)
	{
		static string? GetName(IWin32Window owner, CalculatorProgram? program)
		{
			using NameDialog name = new(program is not null ? Strings.OverwriteTitle(program.Number, program.Name) : Strings.SaveNewTitle, program?.Name ?? "", true);
			return name.ShowDialog(owner) == DialogResult.OK ? name.ProgramName : null;
		}
		// Straight from the calculator. Null indicates no program, and an empty array indicates an empty memory.
		byte[]? steps = calc.ReadProgram();
		if (steps is null)
			return;
		try
		{
			// An empty memory cannot be saved; with an existing program chosen, it offers to
			// delete that program instead, defaulting to Cancel.
			if (steps.Length == 0)
			{
				if (program is null)
				{
					_ = MessageBox.Show(owner, Strings.NothingToSave,
						Strings.MemoryEmpty, MessageBoxButtons.OK, MessageBoxIcon.Information);
					return;
				}
				if (MessageBox.Show(owner, Strings.DeleteInfo,
					Strings.DeleteQuestion(program.Number, program.Name),
					MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
					return;
				UserPrograms.Shared.Delete(program.Number, memory);
			}
			else
			{
				string? name = GetName(owner, program);
				if (name is null)
					return;
				// A null number saves the program as new; otherwise it overwrites that number.
				UserPrograms.Shared.Save(steps, name, program?.Number, memory);
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			_ = MessageBox.Show(owner, ex.Message, Strings.SaveFailed, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}

	/// <summary>
	/// Shows the program memory folder.
	/// </summary>
	/// <param name="memory">A program memory. This function will create its folder.</param>
	public static void ShowFolder(ProgramMemory memory)
	{
		string folder = UserPrograms.FolderFor(memory);
		// The folder is created first so that the shell has something to open.
		_ = System.IO.Directory.CreateDirectory(folder);
		// The path is quoted so folders with spaces reach FolderOpener as one argument.
		_ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(NativeMethods.FolderOpener, $"\"{folder}\"") { UseShellExecute = true });
	}

	public static void ShowFolder()
	{
		_ = System.IO.Directory.CreateDirectory(AppSettings.Folder);
		// Only the HP-25 and HP-29 memories are visited, and the returned paths are discarded.
		foreach (ProgramMemory memory in new[] { CalculatorModel.Hp25ProgramMemory, CalculatorModel.Hp29ProgramMemory })
			_ = UserPrograms.FolderFor(memory);
		_ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(NativeMethods.FolderOpener, $"\"{AppSettings.Folder}\"") { UseShellExecute = true });
	}

	// Where each keyboard key is on the photo.
	private static readonly IReadOnlyList<(int Key, RectangleF Rect)> KeyRects =
		[.. Keyboard.Rows.SelectMany((row, r) =>
			row.Select((code, c) => (code, Photo.KeyRect(r, c))))];
}
