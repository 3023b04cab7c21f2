/*
 * Builds a fixed modal dialog with an explanatory label, a name box and Save/Cancel buttons. Save
 * is enabled only while the text is a valid name, and Enter and Escape press Save and Cancel. The
 * caller reads the trimmed name from ProgramName after an OK result.
 */
namespace ValbeVio.WinForms;

/// <summary>
/// Asks for the name under which a program is saved.
/// </summary>
internal sealed class NameDialog : Form
{
    /// <summary>
    /// The same limit feeds the label's text, so the stated limit matches what the box accepts.
    /// </summary>
    private const int MaxLength = 30;
    private readonly TextBox name = new() { MaxLength = MaxLength, Width = 320 };

    /// <param name="selectAll">Whether the initial name starts selected, so that typing replaces it.</param>
    public NameDialog(string title, string initialName, bool selectAll)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(10);

        var save = new Button { Text = Strings.Save, DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = Strings.Cancel, DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        // With right-to-left flow, the first button added sits rightmost, so Save appears left of
        // Cancel.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(save);
        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        layout.Controls.Add(new Label { Text = Strings.NameInfo(MaxLength), AutoSize = true });
        layout.Controls.Add(name);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        AcceptButton = save;
        CancelButton = cancel;

        name.Text = initialName;
        name.TextChanged += (_, _) => save.Enabled = IsValid(name.Text);
        // The handler was attached after the text was set, so this sets Save's starting state; an
        // empty initial name leaves it disabled.
        save.Enabled = IsValid(initialName);
        Shown += (_, _) =>
        {
            // Without select-all, the caret goes to the end, so typing appends to the initial
            // name.
            if (selectAll) name.SelectAll();
            else name.Select(name.TextLength, 0);
        };
    }

    /// <summary>The name entered.</summary>
    public string ProgramName => name.Text.Trim();

    /// <summary>Letters and digits, words apart; not empty.</summary>
    private static bool IsValid(string text) =>
        text.Trim().Length > 0 && text.All(c => char.IsLetterOrDigit(c) || c == ' ');
}
