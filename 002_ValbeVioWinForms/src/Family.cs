/*
 * Builds one Family per requested kind, in the order given, and keeps them in the static All list.
 * Each Family holds the devices made for its kind and a save delegate that writes that kind's
 * shared memory. Find searches the devices of every family by Id and falls back to the first
 * device of the first family, so Configure must have produced at least one family with a device
 * before Find is called. SaveContinuousMemory runs every family's save delegate in All order.
 */
using ValbeVio.HP01;
using ValbeVio.HP19C;
using ValbeVio.HP41;
using ValbeVio.HP91;
using ValbeVio.Spice;
using ValbeVio.Woodstock;
using ValbeVio.Pioneer;
using ValbeVio.Voyager;

namespace ValbeVio.WinForms;

/// <summary>
///   A family of calculators that share one continuous-memory image; only the
///   <see cref="FamilyKind">families</see> given to <see cref="Configure"/> are loaded.
/// </summary>
internal sealed class Family {
    /// <summary>
    /// Starts empty and stays empty for a kind the switch below does not handle.
    /// </summary>
    public IReadOnlyList<Device> Devices { get; private set; } = [];
    public required string Name { get; init; }
    /// <summary>
    /// Defaults to a no-op, so kinds that assign nothing here (Classic, HP67 and any unlisted kind)
    /// do nothing when saved.
    /// </summary>
    private Action save = () => { };

    /// <summary>
    /// Empty until Configure runs; Find indexes All[0] and would throw on an empty list.
    /// </summary>
    public static IReadOnlyList<Family> All { get; private set; } = [];

    /// <summary>Builds the families enabled in <paramref name="kinds"/>, in the given order.</summary>
    public static void Configure(IEnumerable<FamilyKind> kinds) => All = kinds.Select(Create).ToList();

    private static Family Create(FamilyKind kind) {
        Family family = new() { Name = NameOf(kind) };
        switch (kind) {
        case FamilyKind.Classic:
            family.Devices = ClassicDevices.Create(family);
            break;
        case FamilyKind.Woodstock:
        case FamilyKind.WoodstockAll: {
            // Both Woodstock kinds use one factory, and the closure captures this flag. Only
            // WoodstockAll also saves the HP-19C and HP-10 memories after the shared microcode
            // bank.
            bool all = kind == FamilyKind.WoodstockAll;
            family.Devices = WoodstockDevices.Create(family, all);
            family.save = () => {
                MicrocodeBank.Shared.SaveContinuousMemory();
                if (!all) return;
                HP19Calculator.Shared.SaveContinuousMemory();
                HP10Calculator.Shared.SaveContinuousMemory();
            };
            break;
        }
        case FamilyKind.HP67:
            family.Devices = [new HP67Device(family)];
            break;
        case FamilyKind.HP19C:
            family.Devices = [new HP19Device(family), new HP10Device(family)];
            family.save = () => {
                HP19Calculator.Shared.SaveContinuousMemory();
                HP10Calculator.Shared.SaveContinuousMemory();
            };
            break;
        case FamilyKind.Topcat:
            family.Devices = TopcatDevices.Create(family);
            // A method group evaluates its receiver when the delegate is made, so this binds to
            // the HP91Calculator.Shared instance that exists when Create runs.
            family.save = HP91Calculator.Shared.SaveState;
            break;
        case FamilyKind.Spice:
            family.Devices = SpiceDevices.Create(family);
            family.save = SpiceBank.Shared.SaveContinuousMemory;
            break;
        case FamilyKind.HP41:
            family.Devices = HP41Devices.Create(family);
            family.save = ValbeVio.HP41.CalculatorBank.Shared.SaveContinuousMemory;
            break;
        case FamilyKind.Voyager:
            family.Devices = VoyagerDevices.Create(family);
            family.save = Voyager.CalculatorBank.Shared.SaveContinuousMemory;
            break;
        case FamilyKind.Pioneer:
            family.Devices = PioneerDevices.Create(family);
            family.save = Pioneer.CalculatorBank.Shared.SaveContinuousMemory;
            break;
        case FamilyKind.HP01:
            family.Devices = HP01Devices.Create(family);
            family.save = HP01Watch.Shared.SaveState;
            break;
        }
        return family;
    }

    /// <summary>
    /// WoodstockAll shows the same name as Woodstock, while kinds not listed here use their enum
    /// name, for example "Classic".
    /// </summary>
    private static string NameOf(FamilyKind kind) => kind switch {
        FamilyKind.WoodstockAll => "Woodstock",
        FamilyKind.HP41 => "HP-41",
        FamilyKind.HP67 => "HP-67",
        FamilyKind.HP19C => "HP-19C",
        FamilyKind.HP01 => "HP-01",
        _ => kind.ToString()
    };

    /// <summary>The device identified by <paramref name="id"/>, or the first one when unknown.</summary>
    public static Device Find(string id) =>
        All.SelectMany(f => f.Devices).FirstOrDefault(d => d.Id == id) ?? All[0].Devices[0];

    /// <summary>Saves the continuous memory of every family, at shutdown.</summary>
    public static void SaveContinuousMemory() {
        // Families are saved in the order Configure received their kinds.
        foreach (Family family in All) family.save();
    }
}
