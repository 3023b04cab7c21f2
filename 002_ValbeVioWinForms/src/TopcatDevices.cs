/*
 * Lists the Topcat family's devices; only the HP-91 is created.
 */
using ValbeVio.HP91;
namespace ValbeVio.WinForms;

internal static class TopcatDevices
{
    public static IReadOnlyList<Device> Create(Family family) => new Device[]
    {
        new HP91Device(family)
    };
}
