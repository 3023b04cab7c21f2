using ValbeVio.WinForms;

namespace ValbeVio.Apps;

/// <summary>
/// Shows the calculator families named on the command line, e.g. <c>Calculators.exe Woodstock Spice</c>;
/// the Woodstock family when none is named. Names that are no family are skipped.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args) => CalculatorApp.Run(new AppDefinition
    {
        Title = "HP Calculators",
        Families = !args.Any(IsFamily)
            ? [FamilyKind.Woodstock]
            : args.Where(IsFamily).Select(name => (FamilyKind)Enum.Parse(typeof(FamilyKind), name, ignoreCase: true)).ToList(),
    });

    /// <summary>
    /// Matches names ignoring case, as the Enum.Parse call in Main does, so any name accepted here
    /// always parses there.
    /// </summary>
    private static bool IsFamily(string name) => Enum.GetNames(typeof(FamilyKind)).Contains(name, StringComparer.OrdinalIgnoreCase);
}
