namespace ValbeVio.HP19C;

/// <summary>The HP-19C's power switch, left to right.</summary>
public enum PowerSwitch
{
    Off,
    Prgm,
    Run,
}

/// <summary>The HP-19C's printer switch, left to right; the value is the switch code the ROM reads.</summary>
public enum PrinterMode : byte
{
    /// <summary>
    /// The values 0, 1 and 2 are cast straight into pik.SwitchCode, so reordering these members
    /// changes the codes the ROM sees.
    /// </summary>
    Man,
    Trace,
    Norm,
}

/// <summary>The HP-10's power switch.</summary>
public enum HP10Power
{
    Off,
    On,
}

/// <summary>The HP-10's print mode switch, left to right.</summary>
public enum HP10PrintMode
{
    Display,
    All,
    Print,
}
