using ValbeVio.WinForms;

namespace ValbeVio.Tests;

/// <summary>Drives a device as the window does: keys, clicks, ticks and its context menu.</summary>
internal static class Drive
{
    public static PointF Center(RectangleF r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    /// <summary>Runs the device's calculator in real time.</summary>
    public static void RunFor(Device device, double seconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Ticks roughly every 5 ms of real time. With seconds at 0, no tick runs at all.
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            device.Tick();
            Thread.Sleep(5);
        }
    }

    /// <summary>Runs the device's calculator in real time until <paramref name="display"/> reads <paramref name="expected"/>.</summary>
    public static void RunUntil(Device device, Func<string> display, string expected)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        string shown;
        // Gives up after 5 s. The assert then reports the last display read.
        while ((shown = display()) != expected && clock.Elapsed.TotalSeconds < 5)
        {
            device.Tick();
            Thread.Sleep(5);
        }
        Assert.Equal(expected, shown);
    }

    /// <summary>Presses and releases a key, and gives the ROM time to wait for the next one.</summary>
    public static void Tap(Device device, int code, Func<string> display, string shows)
    {
        device.KeyDown(code);
        RunUntil(device, display, shows);
        device.KeyUp();
        // The 50 ms after release lets the ROM return to waiting for a key.
        RunFor(device, 0.05);
    }

    /// <summary>Clicks the context menu entry at the end of <paramref name="path"/>.</summary>
    public static void Choose(Device device, params string[] path)
    {
        using var menu = new ContextMenuStrip();
        device.AddMenuItems(menu.Items, null!);
        var items = menu.Items;
        ToolStripMenuItem? item = null;
        foreach (var text in path)
        {
            // Each path entry must match exactly one menu item at its level, or Single throws.
            item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
            items = item.DropDownItems;
        }
        // The path must not be empty, or item is still null here.
        item!.PerformClick();
    }

    public static ToolStripMenuItem[] MenuItems(Device device)
    {
        var menu = new ContextMenuStrip();
        device.AddMenuItems(menu.Items, null!);
        return menu.Items.OfType<ToolStripMenuItem>().ToArray();
    }

    /// <summary>Answers the next dialog: types <paramref name="name"/> into the name dialog, or confirms a message.</summary>
    public static Task Answer(string? name = null, DialogResult result = DialogResult.OK) => Task.Run(() =>
    {
        var dialog = RunningApp.WaitFor(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal));
        dialog.Invoke(() =>
        {
            if (name is not null) ((TextBox)RunningApp.Field(dialog, "name")).Text = name;
            dialog.DialogResult = result;
        });
    });

    /// <summary>Saves through the Save program menu (or another save menu), answering its dialog.</summary>
    public static void Save(Device device, string entry, string? name = null, string menu = "",
        DialogResult result = DialogResult.OK)
    {
        // The answer is started before Choose, because Choose blocks inside the modal dialog.
        var answered = Answer(name, result);
        Choose(device, menu.Length == 0 ? Strings.SaveProgram : menu, entry);
        answered.Wait();
    }
}
