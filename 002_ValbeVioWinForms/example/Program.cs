using ValbeVio.WinForms;

namespace ValbeVio.Apps;

/// <summary>
/// Shows the calculator families named on the command line, e.g. <c>Calculators.exe Woodstock Spice</c>;
/// the Woodstock family when none is named.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args) => CalculatorApp.Run(new AppDefinition
    {
        Title = "HP Calculators",
        Families = args.Length == 0
            ? [FamilyKind.Woodstock]
            : args.Select(name => (FamilyKind)Enum.Parse(typeof(FamilyKind), name, ignoreCase: true)).ToList(),
    });
}
