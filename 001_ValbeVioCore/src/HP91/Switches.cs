namespace ValbeVio.HP91;

/// <summary>The HP-91's power switch.</summary>
public enum PowerSwitch
{
    Off,
    On,
}

/// <summary>The HP-91's printer switch, left to right.</summary>
public enum PrinterMode
{
    Man,
    All,
    Norm,
}

/// <summary>The HP-91's angle switch, left to right (<see cref="Photo.AngleKnob"/>).</summary>
public enum AngleMode
{
    Deg,
    Grd,
    Rad,
}
