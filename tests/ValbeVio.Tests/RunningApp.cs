using System.Reflection;
using System.Runtime.CompilerServices;
using ValbeVio.WinForms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValbeVio.Tests;

/// <summary>
/// The program's window as <see cref="CalculatorApp.Run"/> starts it, on a thread of its own,
/// driven through the form's own mouse and key handlers.
/// </summary>
internal sealed class RunningApp : IDisposable
{
    private readonly Thread thread;

    /// <summary>Keeps the tests' settings and programs apart from the user's.</summary>
    [ModuleInitializer]
    internal static void UseTestFolder()
    {
        AppSettings.FolderName = "HP Calculators Tests";
        if (Directory.Exists(AppSettings.Folder)) Directory.Delete(AppSettings.Folder, recursive: true);
    }

    public RunningApp(params FamilyKind[] families)
    {
        thread = new Thread(() => CalculatorApp.Run(new AppDefinition { Title = "Test", Families = families }));
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Form = WaitFor(() => Application.OpenForms.OfType<CalculatorForm>().FirstOrDefault(f => f.Visible));
    }

    public CalculatorForm Form { get; }

    /// <summary>The device the window shows, once a fade has ended.</summary>
    public Device Shown => On(form => (Device)Field(form, "shown"));

    public T On<T>(Func<CalculatorForm, T> action) => (T)Form.Invoke(action, Form);

    public void On(Action<CalculatorForm> action) => Form.Invoke(action, Form);

    /// <summary>Presses a mouse button at a point given in photo coordinates.</summary>
    public void MouseDown(MouseButtons button, PointF photo) => On(form =>
    {
        var pixels = ((CalculatorRenderer)Field(form, "renderer")).ToPixels(photo);
        Call(form, "OnMouseDown", new MouseEventArgs(button, 1, (int)pixels.X + 1, (int)pixels.Y + 1, 0));
    });

    public void MouseUp() => On(form => Call(form, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));

    /// <summary>A point on the photo below the keys, in photo coordinates.</summary>
    private PointF BelowTheKeys => On(form =>
    {
        var size = ((Device)Field(form, "shown")).Geometry.PhotoSize;
        return new PointF(size.Width / 2, size.Height - 5);
    });

    /// <summary>Right-clicks the photo and clicks the context menu's entry at the end of <paramref name="path"/>.</summary>
    public void ChooseFromMenu(params string[] path)
    {
        MouseDown(MouseButtons.Right, BelowTheKeys);
        On(form =>
        {
            var menu = (ContextMenuStrip)Field(form, "contextMenu");
            var items = menu.Items;
            ToolStripMenuItem? item = null;
            foreach (var text in path)
            {
                item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
                items = item.DropDownItems;
            }
            menu.Close();
            item!.PerformClick();
        });
    }

    /// <summary>The texts of the context menu's entries.</summary>
    public string[] MenuTexts()
    {
        MouseDown(MouseButtons.Right, BelowTheKeys);
        return On(form =>
        {
            var menu = (ContextMenuStrip)Field(form, "contextMenu");
            menu.Close();
            return menu.Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToArray();
        });
    }

    public static T WaitFor<T>(Func<T?> value, int milliseconds = 10000)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            if (value() is { } found && (found is not bool b || b)) return found;
            if (clock.ElapsedMilliseconds > milliseconds) throw new TimeoutException();
            Thread.Sleep(20);
        }
    }

    public static object Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    public static object? Call(object target, string name, params object[] arguments) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(target, arguments);

    public void Dispose()
    {
        On(form => form.Close());
        thread.Join();
    }
}
