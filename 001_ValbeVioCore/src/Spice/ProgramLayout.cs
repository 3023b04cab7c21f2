namespace ValbeVio.Spice;

/// <summary>How a calculator keeps its program steps in RAM (see <see cref="ProgramMemory.Location"/>).</summary>
public enum ProgramLayout
{
    /// <summary>HP-33E/33C: 49 steps from register 9 up.</summary>
    Hp33,

    /// <summary>HP-34C: steps from register 30 down, their end marked in register 31.</summary>
    Hp34,

    /// <summary>HP-38E/38C: the first step in the control register, the others from register 29 down.</summary>
    Hp38,
}
