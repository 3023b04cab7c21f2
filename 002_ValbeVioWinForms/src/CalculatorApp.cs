namespace ValbeVio.WinForms;

/// <summary>
/// What a calculator application shows: its title and the calculator families it offers.
/// </summary>
public sealed class AppDefinition
{
    public required string Title { get; init; }
    public required IReadOnlyList<FamilyKind> Families { get; init; }
}

/// <summary>
/// Runs a calculator application: one window showing the families of its definition.
/// </summary>
public static class CalculatorApp
{
    /// <summary>The definition of the running application.</summary>
    public static AppDefinition Current { get; private set; } = null!;

    public static void Run(AppDefinition definition)
    {
        Current = definition;
        Family.Configure(definition.Families);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new CalculatorForm());
    }
}
