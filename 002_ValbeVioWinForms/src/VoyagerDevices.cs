/*
 * Adapts each Voyager calculator model to the host's Device abstraction, forwarding keys, ticks,
 * activation and change notifications to a Calculator looked up by model in the shared bank. Host
 * characters and keys are mapped to calculator key codes, and the display is painted by LcdPainter
 * with the layout for the chosen style. The context menu offers ON-key combinations and, for
 * models with program memory, loading and saving programs through the shared user program store.
 */
using System.Media;
using ValbeVio.Voyager;

namespace ValbeVio.WinForms;

/// <summary>
/// One device per calculator model of the Voyager family.
/// </summary>
internal static class VoyagerDevices
{
	/// <summary>
	/// One device per entry of CalculatorModel.All, in that order, all sharing the given family.
	/// </summary>
	public static IReadOnlyList<Device> Create(Family family) =>
		CalculatorModel.All.Select(model => (Device)new VoyagerDevice(family, model)).ToList();
}

internal sealed class VoyagerDevice(Family family, CalculatorModel model) : Device(family, PhotoGeometry.Voyager)
{
	private readonly Calculator calc = CalculatorBank.Shared[model];

	public override string Id => model.Id;
	public override string Name => model.Name;
	public override string ImagePath => ResourceFile.PathOf(model.Image, "png");
	public override bool IsAvailable => calc.IsAvailable;
	public override string MissingFile => model.RomFile + ".obj";
	public override event Action? Changed { add => calc.Changed += value; remove => calc.Changed -= value; }

	public override bool IsActive
	{
		// Releases any held key before switching activation, so a key still down at deactivation
		// is not left pressed.
		set { calc.KeyUp(); calc.IsActive = value; }
	}
	public override void Tick() => calc.Tick();
	/// <summary>
	/// Built once from every keyboard code and its rectangle on the photo geometry; being static,
	/// it is shared by all models.
	/// </summary>
	private static readonly IReadOnlyList<(int Code, RectangleF Rect)> KeyRects =
		Keyboard.AllCodes.Select(code => (code, Photo.KeyRect(code))).ToList();
	public override IReadOnlyList<(int Code, RectangleF Rect)> Keys => KeyRects;

	public override void KeyDown(int code) => calc.KeyDown(code);
	public override void KeyUp() => calc.KeyUp();

	/// <summary>
	/// Comma and period both give key 48, the same code that ToggleDecimal presses with ON;
	/// unmatched characters fall back to the model's letter table and yield null when absent.
	/// </summary>
	public override int? KeyForChar(char c) => c switch
	{
		>= '0' and <= '9' => Keyboard.Digit(c - '0'),
		',' or '.' => 48,
		'+' => 40,
		'-' => 30,
		'*' => 20,
		'/' => 10,
		_ => model.LetterKeys.TryGetValue(c, out var code) ? code : null,
	};

	/// <summary>
	/// Only Enter and Back/Delete are mapped; any other key returns null.
	/// </summary>
	public override int? KeyForKey(System.Windows.Forms.Keys key) => key switch
	{
		System.Windows.Forms.Keys.Enter => 36,
		System.Windows.Forms.Keys.Back or System.Windows.Forms.Keys.Delete => 35,
		_ => null,
	};

	public override void DrawDisplay(Graphics g, CalculatorRenderer r, DisplayStyle style) =>
		LcdPainter.Draw(g, r, calc.Display, Photo.Lcd(style));

	/// <summary>
	/// The ON combinations are enabled only while the calculator is available; program entries need
	/// CanTransferPrograms, and loads of programs with an error stay disabled.
	/// </summary>
	public override void AddMenuItems(ToolStripItemCollection menu, IWin32Window owner)
	{
		bool running = calc.IsAvailable;
		menu.Add(new ToolStripSeparator());
		menu.Add(MenuItem(Strings.ToggleDecimal, running, () => calc.PressWithON(48)));
		menu.Add(MenuItem(Strings.SelfTest, running, () => calc.PressWithON(20)));
		menu.Add(MenuItem(Strings.ClearMemory, running, () => ClearMemory(owner)));

		var memory = model.ProgramMemory;
		if (memory is null) return;
		bool enabled = calc.CanTransferPrograms;
		var programs = UserPrograms.Shared.Programs(memory);
		var load = programs.Select(p => MenuItem(p.Title, enabled && p.Error is null, () => Load(p))).Cast<ToolStripItem>().ToList();
		// An empty load list gets a single disabled placeholder so the submenu is never empty.
		if (load.Count == 0) load.Add(MenuItem(Strings.NoSavedPrograms, false, () => { }));
		var save = programs.Select(p => MenuItem(p.Title, enabled, () => Save(memory, p, owner))).Cast<ToolStripItem>().ToList();
		save.Add(new ToolStripSeparator());
		save.Add(MenuItem(Strings.New, enabled, () => Save(memory, null, owner)));
		menu.Add(new ToolStripSeparator());
		menu.Add(Submenu(Strings.LoadProgram, load));
		menu.Add(Submenu(Strings.SaveProgram, save));
		menu.Add(MenuItem(Strings.ShowFolder, true, WoodstockDevice.ShowFolder));
	}

	private void ClearMemory(IWin32Window owner)
	{
		if (MessageBox.Show(owner, Strings.ClearMemoryInfo,
			Strings.ClearMemoryQuestion(model.Name), MessageBoxButtons.OKCancel,
			MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.OK)
			calc.PressWithON(30);
	}

	private void Load(CalculatorProgram program)
	{
		// Repeats the menu's error check; a refused load is signalled with a beep.
		if (program.Error is not null) return;
		if (!calc.LoadProgram(program.Content)) SystemSounds.Beep.Play();
	}

	private void Save(ProgramMemory memory, CalculatorProgram? program, IWin32Window owner)
	{
		// A null read leaves nothing to save, so the method returns without any dialog.
		ProgramContent? content = calc.ReadProgram();
		if (content is null) return;
		try
		{
			// Empty memory turns an overwrite into a delete: a new save only informs, while an
			// existing slot is deleted after a confirmation that defaults to Cancel.
			if (memory.IsEmpty(content))
			{
				if (program is null)
				{
					MessageBox.Show(owner, Strings.NothingToSave, Strings.MemoryAndRegistersEmpty,
						MessageBoxButtons.OK, MessageBoxIcon.Information);
					return;
				}
				if (MessageBox.Show(owner, Strings.DeleteInfoRegisters,
					Strings.DeleteQuestion(program.Number, program.Name), MessageBoxButtons.OKCancel,
					MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
				UserPrograms.Shared.Delete(program.Number, memory);
			}
			else
			{
				using NameDialog dialog = new(
					program is null ? Strings.SaveNewTitle : Strings.OverwriteTitle(program.Number, program.Name),
					program?.Name ?? "", false);
				if (dialog.ShowDialog(owner) != DialogResult.OK) return;
				// A null number stores the content as a new program under the entered name.
				UserPrograms.Shared.Save(content, dialog.ProgramName, program?.Number, memory);
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Only I/O and access errors are reported here; any other exception propagates to the
			// caller.
			MessageBox.Show(owner, ex.Message, Strings.SaveFailed, MessageBoxButtons.OK,
				MessageBoxIcon.Error);
		}
	}
}
