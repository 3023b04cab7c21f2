/*
 * Drives a borderless, layered calculator window whose image is pushed through UpdateLayered
 * rather than painted. A 15 ms timer ticks the selected device, advances two fades and animates
 * every device, and redraws only when the dirty flag was set by input, device events or animation.
 * A settings change starts either an alpha cross-fade, when both models share a geometry, or a
 * whole-window fade out and back in that rebuilds the renderer. Mouse points are converted to
 * photo coordinates and mouse and keyboard input are mapped to device key codes. Held and labelled
 * keys go into each frame's RenderState, and the position is saved when a move ends and on
 * closing.
 */
namespace ValbeVio.WinForms;

/// <summary>
/// The calculator window: click-through outside the photographed body, cross-fading between
/// models, persisting its position and the preferences shared with the main application.
/// </summary>
internal sealed class CalculatorForm : Form
{
    /// <summary>
    /// Both durations are in seconds, compared against the stopwatch's TotalSeconds; the family
    /// fade spends this long on each half, out and then in.
    /// </summary>
    private const double CrossfadeDuration = 0.6;
    private const double FamilyFadeDuration = 0.15;

    private readonly AppSettings settings = AppSettings.Shared;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 15 };
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Stopwatch time of the previous tick, used to derive each tick's animation step.
    /// </summary>
    private double lastFrameTime;

    private CalculatorRenderer? renderer;
    /// <summary>
    /// Set by device Changed events, input handlers and animations, and cleared by Render; it
    /// starts true so the first tick draws.
    /// </summary>
    private bool dirty = true;

    /// <summary>
    /// Re-read from the settings on every access, so it switches at once when ModelId changes,
    /// while shown follows only when a fade completes.
    /// </summary>
    private Device Current => Family.Find(settings.ModelId);
    private int? hoveredKey;
    /// <summary>
    /// Maps each physical key to the device key code it pressed, so OnKeyUp releases only keys that
    /// pressed something and auto-repeat can be recognised.
    /// </summary>
    private readonly Dictionary<Keys, int> keyboardKeys = new();
    private bool ctrlDown;
    /// <summary>
    /// The key code held by the left mouse button while the mouse is captured, or null.
    /// </summary>
    private int? mouseKey;
    /// <summary>
    /// A key whose KeyDown had no direct mapping; OnKeyPress tries its character instead.
    /// </summary>
    private Keys? lastKeyDown;

    // Alpha cross-fade between models of the same geometry.
    private Device shown;
    /// <summary>
    /// The model fading in over shown, or null when no cross-fade runs; incomingOpacity goes from 0
    /// to 1.
    /// </summary>
    private Device? incoming;
    private double fadeStart;
    private float incomingOpacity;
    /// <summary>
    /// Whole-window alpha from 0 to 255 passed to UpdateLayered; only the family fade changes it.
    /// </summary>
    private byte windowOpacity = 255;
    /// <summary>
    /// Lets OnSettingsChanged rebuild the renderer only when the size setting actually changed.
    /// </summary>
    private int lastSizePercent;

    /// <summary>
    /// Out fades the window to transparent and then swaps the model, In fades it back, None means
    /// no window fade.
    /// </summary>
    private enum FamilyFade { None, Out, In }
    private FamilyFade familyFade = FamilyFade.None;
    private double familyFadeStart;

    // Whole-window rectangle; the window has no frame or title bar.
    private Rectangle windowBounds;

    private readonly ContextMenuStrip contextMenu = new();

    public CalculatorForm()
    {
        Text = CalculatorApp.Current.Title;
        // AutoScaleMode is off because the renderer receives the DPI itself and sizes the frame.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = true;
        AutoScaleMode = AutoScaleMode.None;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        foreach (var device in Family.All.SelectMany(f => f.Devices))
        {
            // Every device, not just the selected one, can request a redraw.
            device.Changed += () => dirty = true;
        }

        // The first frame shows the selected model directly, with no fade.
        shown = Current;
        lastSizePercent = settings.SizePercent;
        settings.Changed += OnSettingsChanged;
        timer.Tick += (_, _) => OnTick();
        if (!NativeMethods.IsMono) FollowDpiChanges();
    }

    /// <summary>The screen's DPI; Mono's WinForms has no <see cref="Control.DeviceDpi"/> and stays at 96.</summary>
    private int Dpi => NativeMethods.IsMono ? 96 : WindowsDpi();

    /// <summary>
    /// Keeping DeviceDpi in its own non-inlined method means it is JIT-compiled only when called,
    /// and Dpi calls it only off Mono.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private int WindowsDpi() => DeviceDpi;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // A layered window with a system menu and a minimize box.
            cp.ExStyle |= NativeMethods.WS_EX_LAYERED;
            // These style bits give the frameless window a system menu and the ability to be
            // minimised.
            cp.Style |= NativeMethods.WS_MINIMIZEBOX | NativeMethods.WS_SYSMENU;
            return cp;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        // A throwaway renderer, disposed at the end of this method, used only to learn the frame
        // size before the window is placed.
        using var sizing = new CalculatorRenderer(shown.Geometry, settings.SizePercent, Dpi);
        var frameSize = sizing.FrameSize;
        Point origin;
        // A saved position is reused only if the strip near its top centre overlaps some screen,
        // and it is then clamped onto that screen.
        if (settings.WindowX is { } x && settings.WindowY is { } y &&
            IsOnScreen(new Rectangle(x, y, frameSize.Width, frameSize.Height)))
        {
            origin = OnScreen(new Point(x, y), frameSize);
        }
        else
        {
            // Without a saved position the frame is centred on the primary working area; e.g. area
            // 1920x1040 at 0,0 and frame 400x700 give origin (760,170), and the vertical offset is
            // kept at 0 or more so the top stays visible.
            var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
            origin = new Point(area.X + (area.Width - frameSize.Width) / 2,
                               area.Y + Math.Max(0, (area.Height - frameSize.Height) / 2));
        }
        windowBounds = new Rectangle(origin, frameSize);
        // Bounds is set only here; afterwards windowBounds follows the window through WM_MOVE or
        // OnMove.
        Bounds = windowBounds;
        CreateRenderer(keepCenter: false);
        UpdateActiveCalculator();
        Render();
        timer.Start();
        if (!Current.IsAvailable)
        {
            // BeginInvoke delays the warning until handle creation has finished and messages are
            // being processed.
            BeginInvoke(ShowMissingFile);
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Render();
    }

    private void ShowMissingFile()
    {
        MessageBox.Show(this, Strings.RomMissing(Current.MissingFile),
                        CalculatorApp.Current.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Tests only a strip of the middle half of the width, 40 px high and 20 px below the top; e.g.
    /// r = (100,50,400,700) tests (200,70,200,40).
    /// </summary>
    private static bool IsOnScreen(Rectangle r) =>
        Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(new Rectangle(r.X + r.Width / 4, r.Y + 20, r.Width / 2, 40)));

    /// <summary>
    /// Recreates the renderer at the current size; the window keeps its centre if requested
    /// or its corner otherwise.
    /// </summary>
    private void CreateRenderer(bool keepCenter)
    {
        var previous = windowBounds;
        // The centre is taken from the old bounds before they are replaced; e.g. a 400x700 frame
        // at (100,100) has centre (300,450), so a new 200x350 frame goes to (200,275) before
        // clamping.
        var center = new Point(previous.X + previous.Width / 2, previous.Y + previous.Height / 2);
        renderer?.Dispose();
        renderer = new CalculatorRenderer(shown.Geometry, settings.SizePercent, Dpi);
        var size = renderer.FrameSize;
        var origin = keepCenter ? OnScreen(new Point(center.X - size.Width / 2, center.Y - size.Height / 2), size)
                                : previous.Location;
        windowBounds = new Rectangle(origin, size);
        // The new bitmap is pushed at once so the window's size matches the new renderer, and no
        // separate redraw is needed.
        NativeMethods.UpdateLayered(this, renderer.Compose(CurrentRenderState()), origin, windowOpacity);
        dirty = false;
    }

    /// <summary>
    /// Keeps the window on a visible screen: moving it to a smaller neighbouring screen must
    /// not strand it off the edge.
    /// </summary>
    private static Point OnScreen(Point location, Size size)
    {
        // The screen is chosen by the frame's centre and the corner clamped into its working area;
        // e.g. area 0–1920, width 400 and x 1700 give x 1520. If the frame is wider than the area,
        // Max puts it on the left edge.
        var area = Screen.FromPoint(new Point(location.X + size.Width / 2,
                                              location.Y + size.Height / 2)).WorkingArea;
        return new Point(Math.Max(area.Left, Math.Min(location.X, area.Right - size.Width)),
                         Math.Max(area.Top, Math.Min(location.Y, area.Bottom - size.Height)));
    }

    /// <summary>On Windows, the frame is drawn anew for a screen of another DPI (Mono has no DPI changes).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void FollowDpiChanges() => DpiChanged += (_, _) =>
    {
        // At a new DPI the frame is rebuilt around the same centre.
        CreateRenderer(keepCenter: true);
        Render();
    };

    /// <summary>Mono sends no WM_MOVE: the window's position comes from its own move.</summary>
    protected override void OnMove(EventArgs e)
    {
        base.OnMove(e);
        if (NativeMethods.IsMono && IsHandleCreated) windowBounds = NativeMethods.WindowBounds(this);
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg == NativeMethods.WM_MOVE && IsHandleCreated)
        {
            // Render passes this location to UpdateLayered on every frame, so it has to follow the
            // window's real position.
            windowBounds = NativeMethods.WindowBounds(this);
        }
        else if (m.Msg == NativeMethods.WM_EXITSIZEMOVE)
        {
            // Saved once when a move ends, not on every WM_MOVE.
            SaveWindowPosition();
        }
    }

    /// <summary>
    /// Stores the window position in the settings.
    /// </summary>
    private void SaveWindowPosition()
    {
        settings.WindowX = windowBounds.X;
        settings.WindowY = windowBounds.Y;
        settings.Save();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The timer is stopped first so that no tick draws while the form closes.
        timer.Stop();
        Family.SaveContinuousMemory();
        SaveWindowPosition();
        base.OnFormClosing(e);
    }

    private void OnTick()
    {
        var now = clock.Elapsed.TotalSeconds;
        // Caps the step at 0.25 s, so after a 2 s stall the animations advance only 0.25 s; a
        // negative difference becomes 0.
        var delta = Math.Clamp(now - lastFrameTime, 0.0, 0.25);
        lastFrameTime = now;
        // Only the selected device ticks, but every device animates.
        Current.Tick();
        AnimateFamilyFade(now);
        AnimateCrossfade(now);
        foreach (var device in Family.All.SelectMany(f => f.Devices))
        {
            if (device.Animate(delta)) dirty = true;
        }
        // Nothing is composed unless something marked the frame dirty.
        if (dirty) Render();
    }

    private void Render()
    {
        // Nothing is drawn before the renderer and handle exist; dirty is cleared before
        // composing, so changes made during Compose trigger another frame.
        if (renderer is null || !IsHandleCreated) return;
        dirty = false;
        NativeMethods.UpdateLayered(this, renderer.Compose(CurrentRenderState()),
                                    windowBounds.Location, windowOpacity);
    }

    private RenderState CurrentRenderState()
    {
        return new RenderState
        {
            Shown = shown,
            Incoming = incoming,
            IncomingOpacity = incomingOpacity,
            // While the window fades out, the model being left stays on display.
            Current = familyFade == FamilyFade.Out ? shown : Current,
            Style = settings.DisplayStyle,
            PressedKeys = PressedKeys(),
            LabelKeys = LabelKeys()
        };
    }

    /// <summary>
    /// Switching to a model of another geometry: a fade out, the renderer recreated for the
    /// new model, a fade back in.
    /// </summary>
    private void AnimateFamilyFade(double now)
    {
        if (familyFade == FamilyFade.None) return;
        // t is the fraction of the current half that has elapsed, from 0 to 1.
        var t = Math.Clamp((now - familyFadeStart) / FamilyFadeDuration, 0.0, 1.0);
        dirty = true;
        if (familyFade == FamilyFade.Out)
        {
            // e.g. t = 0.5 gives 127.5, which Math.Round takes to 128.
            windowOpacity = (byte)Math.Round(255 * (1 - t));
            if (t < 1) return;
            windowOpacity = 0;
            // Once fully transparent, the window switches to the new model, drops any cross-fade
            // and rebuilds the renderer for the new geometry around the same centre.
            shown = Current;
            incoming = null;
            CreateRenderer(keepCenter: true);
            familyFade = FamilyFade.In;
            familyFadeStart = now;
            if (!shown.IsAvailable) ShowMissingFile();
        }
        else
        {
            windowOpacity = (byte)Math.Round(255 * t);
            // The fade ends when the window is fully opaque again.
            if (t >= 1) familyFade = FamilyFade.None;
        }
    }

    private HashSet<int> PressedKeys()
    {
        // Keyboard and mouse codes are merged; the same code held both ways appears once.
        var keys = new HashSet<int>(keyboardKeys.Values);
        if (mouseKey is { } k) keys.Add(k);
        return keys;
    }

    /// <summary>
    /// The keys whose labels are shown: every visible label while Ctrl is down, otherwise the
    /// hovered key's own.
    /// </summary>
    private IReadOnlyCollection<int> LabelKeys()
    {
        if (!settings.ShowKeyLabels) return Array.Empty<int>();
        IReadOnlyCollection<int> visible = Current.LabelKeys;
        if (ctrlDown) return visible;
        return hoveredKey is { } hovered && visible.Contains(hovered) ? new[] { hovered } : Array.Empty<int>();
    }

    private void AnimateCrossfade(double now)
    {
        if (incoming is null) return;
        // Smoothstep easing: t = 0.25 gives 0.15625, t = 0.5 gives 0.5, t = 1 gives 1.
        var t = Math.Clamp((now - fadeStart) / CrossfadeDuration, 0.0, 1.0);
        incomingOpacity = (float)(t * t * (3 - 2 * t));
        dirty = true;
        if (t >= 1)
        {
            // At the end the incoming model becomes the one shown.
            shown = incoming;
            incoming = null;
            incomingOpacity = 0f;
        }
    }

    /// <summary>
    /// Picks up changed settings and fades the display to the newly chosen model.
    /// </summary>
    private void OnSettingsChanged()
    {
        // The target is compared with the model being faded to, so repeated events for the same
        // model do not restart a fade.
        var displayed = incoming ?? shown;
        var target = Current;
        if (!ReferenceEquals(target, displayed))
        {
            // Held input belongs to the model being left, so it is dropped.
            keyboardKeys.Clear();
            mouseKey = null;
            Capture = false;
            UpdateActiveCalculator();
            // During a fade out nothing starts, because the swap at its end reads Current anyway.
            if (target.Geometry == shown.Geometry && familyFade != FamilyFade.Out)
            {
                incoming = target;
                fadeStart = clock.Elapsed.TotalSeconds;
                incomingOpacity = 0f;
                if (!target.IsAvailable) ShowMissingFile();
            }
            else if (familyFade != FamilyFade.Out)
            {
                // Fades out from the current opacity.
                familyFadeStart = clock.Elapsed.TotalSeconds - (1 - windowOpacity / 255.0) * FamilyFadeDuration;
                familyFade = FamilyFade.Out;
            }
        }
        if (settings.SizePercent != lastSizePercent)
        {
            lastSizePercent = settings.SizePercent;
            // A new size is rebuilt around the same centre.
            CreateRenderer(keepCenter: true);
        }
        // Redrawn on every change, since display style or key labels may have changed.
        dirty = true;
        Render();
    }

    private void UpdateActiveCalculator()
    {
        var current = Current;
        foreach (var device in Family.All.SelectMany(f => f.Devices))
        {
            // Exactly the selected device is marked active, and all others inactive.
            device.IsActive = ReferenceEquals(device, current);
        }
    }

    private int? KeyAt(PointF p)
    {
        // The first rectangle containing the photo point wins, so the order of Keys decides
        // overlaps; returns null when none matches.
        foreach (var (code, rect) in Current.Keys)
        {
            if (rect.Contains(p)) return code;
        }
        return null;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Clicks during a fade out, before the renderer exists or outside the photographed body
        // are ignored.
        if (familyFade == FamilyFade.Out || renderer is null || !renderer.HitsPhoto(shown, e.Location))
            return;

        var photoPoint = renderer.ToPhoto(e.Location);
        var current = Current;
        if (e.Button is MouseButtons.Left or MouseButtons.Right)
        {
            // A device's special menu at that point takes precedence over both key presses and the
            // context menu.
            if (current.SpecialMenu(photoPoint, this) is { } custom)
            {
                ShowMenu(custom);
                return;
            }
        }
        if (e.Button == MouseButtons.Right)
        {
            ShowContextMenu();
            return;
        }
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // Clickable areas of the device come before the keys.
        if (current.Click(photoPoint)) return;

        if (KeyAt(photoPoint) is { } code)
        {
            mouseKey = code;
            // Capture makes the button release arrive here even if the pointer leaves the window.
            Capture = true;
            current.KeyDown(code);
            dirty = true;
        }
        else
        {
            // Anywhere else drags the borderless window.
            NativeMethods.BeginWindowDrag(this);
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Only a left release ends a mouse key press.
        if (e.Button == MouseButtons.Left && mouseKey is not null)
        {
            mouseKey = null;
            Capture = false;
            Current.KeyUp();
            dirty = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (renderer is null) return;
        // The local hoveredKey shadows the field; the field changes, and a redraw is requested,
        // only when the key under the pointer differs.
        var hoveredKey = renderer.HitsPhoto(shown, e.Location)
            ? KeyAt(renderer.ToPhoto(e.Location))
            : null;
        if (hoveredKey != this.hoveredKey)
        {
            this.hoveredKey = hoveredKey;
            dirty = true;
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (renderer is null || familyFade == FamilyFade.Out) return;
        // Delta / 120 turns wheel units into notches, so one notch is 1.0.
        if (Current.Scroll(renderer.ToPhoto(e.Location), e.Delta / 120f))
            dirty = true;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // The hovered key's label goes once the pointer leaves the window.
        if (hoveredKey is not null)
        {
            hoveredKey = null;
            dirty = true;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.ControlKey)
        {
            // Auto-repeat of Ctrl changes nothing and causes no redraw.
            if (!ctrlDown)
            {
                ctrlDown = true;
                dirty = true;
            }
            return;
        }
        if (e.Control && e.KeyCode == Keys.Q)
        {
            Close();
            return;
        }
        // Other Ctrl or Alt combinations are left to the system.
        if (e.Control || e.Alt) return;

        e.Handled = true;
        // A key already held is auto-repeat, and it is suppressed so the device does not get
        // repeated KeyDown calls.
        if (keyboardKeys.ContainsKey(e.KeyCode))
        {
            e.SuppressKeyPress = true;
            return;
        }
        // A direct key mapping is tried first; otherwise the key is remembered so its typed
        // character can be mapped in OnKeyPress.
        if (Current.KeyForKey(e.KeyCode) is { } code)
        {
            e.SuppressKeyPress = true;
            PressKeyboardKey(e.KeyCode, code);
        }
        else
        {
            lastKeyDown = e.KeyCode;
        }
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // Only a key press from the immediately preceding unmapped KeyDown is used, and it is
        // cleared so it is used once.
        if (lastKeyDown is not { } keyCode) return;
        lastKeyDown = null;
        if (Current.KeyForChar(e.KeyChar) is not { } code) return;
        e.Handled = true;
        PressKeyboardKey(keyCode, code);
    }

    private void PressKeyboardKey(Keys key, int code)
    {
        // Recording the physical key lets its KeyUp release the device key.
        keyboardKeys[key] = code;
        Current.KeyDown(code);
        dirty = true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.KeyCode == Keys.ControlKey)
        {
            ctrlDown = false;
            dirty = true;
            return;
        }
        // Remove succeeds only for keys that pressed a device key, so other releases reach the
        // device as nothing.
        if (keyboardKeys.Remove(e.KeyCode))
        {
            Current.KeyUp();
            dirty = true;
        }
    }

    /// <summary>
    /// Releasing held keys when the window is deactivated keeps keys from looking stuck when
    /// the application loses focus.
    /// </summary>
    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // Losing focus forgets Ctrl, pending characters and held keys, releasing the device once
        // if any were held.
        ctrlDown = false;
        lastKeyDown = null;
        if (keyboardKeys.Count > 0)
        {
            keyboardKeys.Clear();
            Current.KeyUp();
        }
        dirty = true;
    }

    private void ShowMenu(IReadOnlyList<ToolStripItem> items)
    {
        // The menu is reused, so the previous items are disposed before the new ones are added.
        foreach (var old in contextMenu.Items.Cast<ToolStripItem>().ToList()) old.Dispose();
        contextMenu.Items.Clear();
        contextMenu.Items.AddRange(items.ToArray());
        contextMenu.Show(Cursor.Position);
    }

    private void ShowContextMenu()
    {
        foreach (var old in contextMenu.Items.Cast<ToolStripItem>().ToList()) old.Dispose();
        contextMenu.Items.Clear();
        var current = Current;

        var modelMenu = new ToolStripMenuItem(Strings.Model);
        // With a single family, its models are listed directly with no family level.
        if (Family.All.Count == 1)
        {
            AddModelChoices(modelMenu, Family.All[0], current);
        }
        else
        {
            foreach (var family in Family.All)
            {
                // A family is checked when it contains the current model.
                var item = new ToolStripMenuItem(family.Name) { Checked = ReferenceEquals(family, current.Family) };
                AddModelChoices(item, family, current);
                modelMenu.DropDownItems.Add(item);
            }
        }
        contextMenu.Items.Add(modelMenu);
        // The current device appends its own menu items after the model menu.
        current.AddMenuItems(contextMenu.Items, this);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(SettingsMenu());

        contextMenu.Items.Add(new ToolStripSeparator());
        var quit = new ToolStripMenuItem(Strings.Quit) { ShortcutKeyDisplayString = $"{Strings.Ctrl}+Q" };
        quit.Click += (_, _) => Close();
        contextMenu.Items.Add(quit);

        contextMenu.Show(Cursor.Position);
    }

    /// <summary>
    /// Display style, size, language and key labels.
    /// </summary>
    private ToolStripMenuItem SettingsMenu()
    {
        var menu = new ToolStripMenuItem(Strings.Settings);

        var display = new ToolStripMenuItem(Strings.DisplayMenu);
        foreach (var style in Enum.GetValues<DisplayStyle>())
        {
            display.DropDownItems.Add(Choice(Strings.NameOf(style), settings.DisplayStyle == style,
                                             s => s.DisplayStyle = style));
        }
        menu.DropDownItems.Add(display);

        var size = new ToolStripMenuItem(Strings.Size);
        foreach (var percent in AppSettings.Sizes)
        {
            size.DropDownItems.Add(Choice(Strings.NameOfSize(percent), settings.SizePercent == percent,
                                          s => s.SizePercent = percent));
        }
        menu.DropDownItems.Add(size);

        // Deliberately not translated: a language you cannot read should still be marked
        // recognisably as the current choice.
        var language = new ToolStripMenuItem("Sprache / Language");
        foreach (var l in Enum.GetValues<Language>())
        {
            language.DropDownItems.Add(Choice(Strings.NameOf(l), settings.Language == l,
                                              s => s.Language = l));
        }
        menu.DropDownItems.Add(language);

        menu.DropDownItems.Add(new ToolStripSeparator());
        menu.DropDownItems.Add(Choice(Strings.KeyHelp, settings.ShowKeyLabels,
                                      s => s.ShowKeyLabels = !s.ShowKeyLabels));
        return menu;
    }

    private ToolStripMenuItem Choice(string text, bool selected, Action<AppSettings> apply)
    {
        var item = new ToolStripMenuItem(text) { Checked = selected };
        // Each choice applies its change through settings.Update.
        item.Click += (_, _) => settings.Update(apply);
        return item;
    }

    private void AddModelChoices(ToolStripMenuItem parent, Family family, Device current)
    {
        foreach (var device in family.Devices)
        {
            var item = new ToolStripMenuItem(device.Name) { Checked = ReferenceEquals(device, current) };
            // Choosing a model only changes ModelId; the switch itself is made when the settings
            // change.
            item.Click += (_, _) => settings.Update(s => s.ModelId = device.Id);
            parent.DropDownItems.Add(item);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            timer.Dispose();
            contextMenu.Dispose();
            renderer?.Dispose();
            // The settings object comes from AppSettings.Shared, so the handler is removed so that
            // it no longer calls into this disposed form.
            settings.Changed -= OnSettingsChanged;
        }
        base.Dispose(disposing);
    }
}
