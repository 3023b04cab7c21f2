using ValbeVio.Spice;

namespace ValbeVio.WinForms;

/// <summary>Every Spice calculator in <see cref="CalculatorModel.All"/>, as a device.</summary>
internal static class SpiceDevices
{
    /// <summary>
    /// One device per model, in the order of CalculatorModel.All.
    /// </summary>
    public static IReadOnlyList<Device> Create(Family family) => CalculatorModel.All.Select(m => (Device)new SpiceDevice(family, m)).ToList();
}
