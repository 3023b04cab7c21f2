using ValbeVio.WinForms;

namespace ValbeVio.Apps;

/// <summary>
/// Program.
/// </summary>
internal static class Program {
    /// <summary>
    /// Main entry point.
    /// </summary>
    [STAThread]
    private static void Main() => CalculatorApp.Run(new AppDefinition {
        Title = "Woodstock",
        Families = [FamilyKind.Woodstock],
    });
}
