/*
 * Adapts the classic calculator emulation to the WinForms device interface. ClassicDevices builds
 * one ClassicDevice for each entry in CalculatorModel.All, and each device drives the calculator
 * that ClassicBank holds for its model. For the HP-35, a stored setting swaps in a late variant,
 * and ROM, artwork, key layout and labels are all read through Model so the choice applies on the
 * next access. Clicks, keys and menu commands go to the calculator, painting reads its power,
 * mode-switch and display state, and Animate eases the drawn knobs toward their targets over time.
 * For the HP-65, the menu and the card area load and save programs through the shared user-program
 * store.
 */
using ValbeVio.Classic;
using Photo = ValbeVio.Classic.Photo;
using ProgramMemory = ValbeVio.Woodstock.ProgramMemory;
using CalculatorProgram = ValbeVio.Woodstock.CalculatorProgram;
using UserPrograms = ValbeVio.Woodstock.UserPrograms;

namespace ValbeVio.WinForms;

/// <summary>One device per classic calculator model.</summary>
internal static class ClassicDevices
{
    /// <summary>
    /// The list is built eagerly with ToList, so each call constructs new devices, and each
    /// constructor picks its calculator and loads its ROM at that point.
    /// </summary>
    public static IReadOnlyList<Device> Create(Family family) =>
        CalculatorModel.All.Select(model => (Device)new ClassicDevice(family, model)).ToList();
}

/// <summary>The Classic family device, including the HP-65 card reader.</summary>
internal sealed class ClassicDevice : Device
{
    /// <summary>
    /// Only the presence of this settings key matters; Model checks ContainsKey and never reads the
    /// stored value.
    /// </summary>
    private const string LateHp35Key = "classic.hp35late";

    private readonly CalculatorModel baseModel;
    private readonly ClassicCalculator calc;

    /// <summary>
    /// This is recomputed on every access, so changing the setting switches ROM file, image, layout
    /// and labels without rebuilding the device. Only an Hp35 base model can be redirected, and
    /// only to Hp35b.
    /// </summary>
    private CalculatorModel Model =>
        baseModel == CalculatorModel.Hp35 && AppSettings.Shared.State.ContainsKey(LateHp35Key)
            ? CalculatorModel.Hp35b
            : baseModel;

    /// <summary>
    /// The knob positions currently drawn, in photo units, which Animate moves toward KnobTargets.
    /// </summary>
    private (float power, float mode) knobs;

    public ClassicDevice(Family family, CalculatorModel model)
        : base(family, model.IsHp65 ? PhotoGeometry.ClassicHp65 : PhotoGeometry.Classic)
    {
        baseModel = model;
        // The calculator is taken from ClassicBank by base model rather than created here.
        calc = ClassicBank.Shared[model];
        // This uses Model rather than model, so a stored late-HP-35 choice loads the late ROM at
        // construction.
        calc.UseROM(Model.RomFile);     // right ROM immediately
        // The knobs start at their targets, so the first Animate call has nothing to move.
        knobs = KnobTargets;
    }

    /// <summary>HP-65 program memory.</summary>
    private static ProgramMemory Memory => Hp65Programs.Memory;

    // --- identity / assets ---

    public override string Id => baseModel.Id;
    public override string Name => baseModel.Name;
    public override string ImagePath => ResourceFile.PathOf(Model.Image, "png");
    public override bool IsAvailable => calc.IsAvailable;
    /// <summary>
    /// The missing-file name is built from the current Model's ROM file, so it follows the HP-35
    /// variant choice.
    /// </summary>
    public override string MissingFile => Model.RomFile + ".obj";
    /// <summary>
    /// Subscriptions go straight to the calculator's Changed event, and this class raises nothing
    /// itself.
    /// </summary>
    public override event Action? Changed { add => calc.Changed += value; remove => calc.Changed -= value; }
    /// <summary>
    /// Any held key is released before the calculator's activity changes, so a key pressed at
    /// deactivation is not left down.
    /// </summary>
    public override bool IsActive { set { calc.KeyUp(); calc.IsActive = value; } }
    public override void Tick() => calc.Tick();

    /// <summary>Where the knobs should be: the power state and the mode switch position.</summary>
    private (float power, float mode) KnobTargets =>
        (calc.IsOn ? Model.PowerKnob.X : Model.PowerKnobOffX,
         Model.ModeSwitch?.Positions[calc.ModeSwitchPosition] ?? 0f);

    /// <summary>Move the knobs toward their targets (an exponential approach), and report
    /// whether they moved.</summary>
    public override bool Animate(double seconds)
    {
        // With this time constant, every 0.03 s of elapsed time shrinks the remaining gap by a
        // factor of e.
        const double KnobTime = 0.03;       // exp time constant: 0.03 s

        // A knob snaps to its target once within 0.05 units, which ends the approach so the exact
        // equality check below can eventually return false.
        static float Step(float from, float to, float k) =>
            Math.Abs(to - from) < 0.05f ? to : from + (to - from) * k;
        var target = KnobTargets;
        if (knobs == target) return false;
        // For example, a 1/60 s frame gives k = 1 − e^(−0.556) ≈ 0.43, so the knob covers about
        // 43% of the remaining gap; k depends on elapsed time, not frame count.
        var k = (float)(1 - Math.Exp(-seconds / KnobTime));
        knobs = (Step(knobs.power, target.power, k), Step(knobs.mode, target.mode, k));
        return true;
    }

    // --- photo interaction ---

    public override IReadOnlyList<(int Code, RectangleF Rect)> Keys =>
        Photo.AllKeys.Select(k => (k.Code, Model.KeyLayout.Rect(k))).ToList();

    public override void KeyDown(int code) => calc.KeyDown(KeyID.From(code));
    public override void KeyUp() => calc.KeyUp();

    /// <summary>
    /// The power switch area is tested first, so a click where it overlaps the mode switch toggles
    /// power.
    /// </summary>
    public override bool Click(PointF p)
    {
        if (Model.PowerSwitchArea.Contains(p))
        {
            calc.SetPower(!calc.IsOn);
            return true;
        }
        if (Model.ModeSwitch is { } sw && sw.Area.Contains(p))
        {
            // This picks the switch position whose center (left edge plus half the knob width) is
            // nearest the click X. With positions 10 and 30 and width 8, the centers are 14 and
            // 34, so a click at 25 picks position 1. On a tie the lower index wins, because the
            // comparison is strict.
            var closest = 0;
            for (var i = 1; i < sw.Positions.Length; i++)
                if (Math.Abs(sw.Positions[i] + sw.Size.Width / 2 - p.X) <
                    Math.Abs(sw.Positions[closest] + sw.Size.Width / 2 - p.X)) closest = i;
            calc.SetModeSwitch(closest);
            return true;
        }
        return false;
    }

    // Digits and arithmetic keys by position; the rest are the model's named keys.
    public override int? KeyForChar(char c) => (c switch
    {
        '7' => (KeyID?)new KeyID(4, 1), '8' => new KeyID(4, 2), '9' => new KeyID(4, 3),
        '4' => new KeyID(5, 1), '5' => new KeyID(5, 2), '6' => new KeyID(5, 3),
        '1' => new KeyID(6, 1), '2' => new KeyID(6, 2), '3' => new KeyID(6, 3),
        '0' => new KeyID(7, 1), ',' or '.' => new KeyID(7, 2),
        '-' => new KeyID(4, 0), '+' => new KeyID(5, 0), '*' => new KeyID(6, 0), '/' => new KeyID(7, 0),
        'c' => Model.ChsKey, 'e' => Model.EexKey,
        _ => Model.LetterKeys.TryGetValue(c, out var k) ? k : null,
    })?.Code;

    /// <summary>
    /// Only Return and Backspace/Delete are mapped. Delete yields null when the model has no CLx
    /// key.
    /// </summary>
    public override int? KeyForKey(Keys key) => key switch
    {
        System.Windows.Forms.Keys.Return => Model.EnterKey.Code,
        System.Windows.Forms.Keys.Back or System.Windows.Forms.Keys.Delete => Model.ClxKey?.Code,
        _ => null,
    };

    /// <summary>
    /// Concat does not remove duplicates, so a key with both a blue label and an active default
    /// label appears twice.
    /// </summary>
    public override IReadOnlyCollection<int> LabelKeys =>
        Model.BlueLabels.Keys.Concat(calc.ActiveDefaultLabels().Keys).Select(k => k.Code).ToList();

    /// <summary>The painted parts of the keyboard: turned knobs, red dot.</summary>
    public override void DrawPhotoParts(Graphics g, CalculatorRenderer r, float opacity)
    {
        // Model is read once, so every part of this draw uses the same variant.
        var m = Model;
        var knob = r.ImageOf(ResourceFile.PathOf(m.Knob, "png"), m.PowerKnob.Size);
        // The power knob moves only along X, taken from the animated knobs.power, while its Y is
        // fixed by the model.
        var point = r.ToPixels(new PointF(knobs.power, m.PowerKnob.Y));
        CalculatorRenderer.DrawImage(g, knob, point.X, point.Y, opacity);

        // The red dot, lit while power is on.
        if (m.RedDot is { } dot && calc.IsOn && opacity > 0.5f)
            DrawRedDot(g, r, dot);

        if (m.ModeSwitch is { } sw)
        {
            var mode = r.ImageOf(ResourceFile.PathOf(sw.Knob, "png"), sw.Size);
            var modePoint = r.ToPixels(new PointF(knobs.mode, sw.Y));
            CalculatorRenderer.DrawImage(g, mode, modePoint.X, modePoint.Y, opacity);
        }
    }

    /// <summary>
    /// The red dot is drawn in two layers: a glow ellipse inflated by two scaled units that fades
    /// from mostly opaque to transparent, then the dot itself.
    /// </summary>
    private static void DrawRedDot(Graphics g, CalculatorRenderer r, RectangleF dot)
    {
        var center = r.ToPixels(dot);
        // The graphics state is saved and restored so the antialiasing set here does not affect
        // later drawing.
        var state = g.Save();
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var glowRadius = 2f * r.Scale;
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            var glow = RectangleF.Inflate(center, glowRadius, glowRadius);
            path.AddEllipse(glow);
            using var brush = new System.Drawing.Drawing2D.PathGradientBrush(path)
            {
                CenterColor = Color.FromArgb(0xcc, Palette.LedOn),
                SurroundColors = [Color.FromArgb(0, Palette.LedOn)],
            };
            g.FillEllipse(brush, glow);
        }
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            path.AddEllipse(center);
            // The gradient center is shifted up and left within the dot to give it an off-center
            // highlight.
            using var brush = new System.Drawing.Drawing2D.PathGradientBrush(path)
            {
                CenterPoint = new PointF(center.X + center.Width * 0.4f, center.Y + center.Height * 0.35f),
                CenterColor = Color.FromArgb(0xff, 0x8c, 0x80),
                SurroundColors = [Color.FromArgb(0xbf, 0x0d, 0x0d)],
            };
            g.FillEllipse(brush, center);
        }
        g.Restore(state);
    }

    public override void DrawDisplay(Graphics g, CalculatorRenderer r, DisplayStyle style)
    {
        var layout = Photo.Led(style, Model);
        // The layout's origin, cell size and spacing are in photo units and are converted to
        // pixels with the renderer's scale.
        LedPainter.Draw(g, calc.DisplayCells, layout, r.ToPixels(layout.Origin),
                        new SizeF(layout.Cell.Width * r.Scale, layout.Cell.Height * r.Scale),
                        layout.Spacing * r.Scale, r.Unit);
    }

    public override void DrawLabels(Graphics g, CalculatorRenderer r, IReadOnlyCollection<int> keys)
    {
        // An active default label overrides a blue label on the same key and is drawn white on the
        // dark background.
        var activeLabels = calc.ActiveDefaultLabels();
        var m = Model;
        foreach (var key in Photo.AllKeys)
        {
            // Only keys in the requested set are drawn, and keys with neither kind of label are
            // skipped.
            if (!keys.Contains(key.Code)) continue;
            var overridden = activeLabels.TryGetValue(key, out var text);
            if (!overridden && !m.BlueLabels.TryGetValue(key, out text)) continue;

            var rect = m.KeyLayout.Rect(key);
            // The label is 36% of the key's height and sits 0.5 units above the key's bottom edge.
            var height = rect.Height * 0.36f;
            // Keys wider than 56 units get a fixed 28-unit label set 3 units in from the right
            // edge. Other keys get 90% of (width − 2) at X + 1; for example, a 40-unit key gets a
            // label 34.2 units wide.
            var isWide = rect.Width > 56;
            var labelWidth = isWide ? 28f : (rect.Width - 2) * 0.9f;
            var x = isWide ? rect.Right - 28 - 3 : rect.X + 1;
            // Keys in row 3 and below count as light keys and get the light-background colors,
            // unless their row is listed as gray.
            var light = key.Row >= 3;
            var gray = m.GrayKeyRows.Contains(key.Row);
            var fg = overridden ? Color.White
                : light ? Palette.BlueLabelOnLight : Palette.BlueLabel;
            var background = overridden ? Palette.DarkLabelBackground
                : gray ? GrayLabelBackground
                : light ? Palette.LightLabelBackground : Palette.DarkLabelBackground;
            KeyLabelPainter.Draw(g, r, text!,
                                 new RectangleF(x, rect.Bottom - height - 0.5f, labelWidth, height),
                                 fg, background, 0.8f, 2f);
        }
    }

    /// <summary>Label background on the gray-key rows.</summary>
    private static readonly Color GrayLabelBackground = Color.FromArgb(0x9e, 0x9c, 0x91);

    // --- menu ---

    private bool Enabled => calc.IsAvailable && calc.IsOn;

    /// <summary>
    /// The HP-35 gets an early/late ROM pair, and the HP-65 gets program and step-number items.
    /// Other models add nothing.
    /// </summary>
    public override void AddMenuItems(ToolStripItemCollection menu, IWin32Window owner)
    {
        if (baseModel == CalculatorModel.Hp35)
        {
            menu.Add(new ToolStripSeparator());
            var early = MenuItem(Strings.Hp35Early, true, () => SelectVariant(late: false));
            // The check marks follow the current setting through Model, so the pair always shows
            // exactly one choice.
            early.Checked = Model != CalculatorModel.Hp35b;
            var late = MenuItem(Strings.Hp35Late, true, () => SelectVariant(late: true));
            late.Checked = Model == CalculatorModel.Hp35b;
            menu.Add(early);
            menu.Add(late);
        }

        if (!baseModel.IsHp65) return;

        menu.Add(new ToolStripSeparator());
        menu.Add(LoadProgramMenu());
        menu.Add(SaveProgramMenu(owner));
        menu.Add(MenuItem(Strings.ShowFolder, true,
            () => WoodstockDevice.ShowFolder(Hp65Programs.Memory)));
        var stepNumber = MenuItem(Strings.ShowStepNumber, true,
            () => AppSettings.Shared.Update(s =>
            {
                // This toggles the setting: Remove returns false when the key is absent, and only
                // then is it added.
                if (!s.State.Remove("classic.stepNumber"))
                    s.State["classic.stepNumber"] = "1";
            }));
        stepNumber.Checked = ClassicCalculator.ShowStepNumber;
        menu.Add(stepNumber);
    }

    /// <summary>Store the early/late ROM choice and switch to it now.</summary>
    private void SelectVariant(bool late)
    {
        // The setting is written first because Model reads it, and the UseROM call below depends
        // on Model's new value.
        AppSettings.Shared.Update(s =>
        {
            if (late) s.State[LateHp35Key] = "1";
            else s.State.Remove(LateHp35Key);
        });
        calc.UseROM(Model.RomFile);
        // The knobs jump straight to their new targets instead of animating after the switch.
        knobs = KnobTargets;
    }

    /// <summary>The HP-65's magnetic-card slot.</summary>
    public override IReadOnlyList<ToolStripItem>? SpecialMenu(PointF point, IWin32Window owner)
    {
        // This returns null unless the model has a card area and the point lies inside it.
        if (Model.CardArea is not { } card || !card.Contains(point)) return null;
        // Mode switch position 1 offers loading a program, and any other position offers saving
        // the card.
        var readMode = calc.ModeSwitchPosition == 1;
        return [readMode ? LoadProgramMenu() : SaveProgramMenu(owner)];
    }

    private ToolStripMenuItem LoadProgramMenu()
    {
        // Each program item is disabled while the calculator is unavailable or off, or when that
        // program has an error.
        var programs = UserPrograms.Shared.Programs(Memory)
            .Select<CalculatorProgram, ToolStripItem>(program =>
                MenuItem(program.Title, Enabled && program.Error is null,
                         () => calc.LoadProgram(program)))
            .ToList();
        // A disabled placeholder is added so the submenu is never empty.
        if (programs.Count == 0)
            programs.Add(MenuItem(Strings.NoSavedPrograms, false, () => { }));
        return Submenu(Strings.LoadProgram, programs);
    }

    private ToolStripMenuItem SaveProgramMenu(IWin32Window owner)
    {
        var items = UserPrograms.Shared.Programs(Memory)
            .Select<CalculatorProgram, ToolStripItem>(program =>
                MenuItem(program.Title, Enabled, () => Save(program, owner)))
            .ToList();
        items.Add(new ToolStripSeparator());
        // New passes a null program, which leads Save to prompt for a fresh name and store without
        // an existing number.
        items.Add(MenuItem(Strings.New, Enabled, () => Save(null, owner)));
        return Submenu(Strings.SaveProgram, items);
    }

    /// <summary>Save the card bytes, or delete the chosen program when the card is empty.</summary>
    private void Save(CalculatorProgram? program, IWin32Window owner)
    {
        // A null result from ReadProgram ends the save silently.
        if (calc.ReadProgram() is not { } bytes) return;
        try
        {
            if (bytes.Length == 0)          // a card with nothing on it — delete
            {
                // With no program chosen there is nothing to delete, so the user is only informed.
                // Otherwise deletion needs confirmation, with Cancel as the default button.
                if (program is null)
                    MessageBox.Show(owner, Strings.NothingToSave, Strings.MemoryEmpty,
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                else if (MessageBox.Show(owner, Strings.DeleteInfo,
                             Strings.DeleteQuestion(program.Number, program.Name),
                             MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                             MessageBoxDefaultButton.Button2) == DialogResult.OK)
                    UserPrograms.Shared.Delete(program.Number, Hp65Programs.Memory);
            }
            else
            {
                // The dialog is pre-filled with the existing name, or with an empty string for a
                // new program, and that text is selected.
                using var dialog = new NameDialog(
                    program is null ? Strings.SaveNewTitle : Strings.OverwriteTitle(program.Number, program.Name),
                    program?.Name ?? "", selectAll: true);
                if (dialog.ShowDialog(owner) == DialogResult.OK)
                    UserPrograms.Shared.Save(bytes, dialog.ProgramName, program?.Number, Hp65Programs.Memory);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are reported here, and any other exception propagates.
            MessageBox.Show(owner, error.Message, Strings.SaveFailed, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
