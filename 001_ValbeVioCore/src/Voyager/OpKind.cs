namespace ValbeVio.Voyager;

/// <summary>The kinds of the HP-10C's program steps and keyboard operations (<see cref="Op"/>).</summary>
public enum OpKind
{
    Gto, Digit, Point, Chs, Eex, Enter, Clx, RollDown, Swap, LastX,
    Add, Subtract, Multiply, Divide, Power, Percent,
    Sqrt, Square, Exp, Ln, TenX, Log, Reciprocal, Factorial, Pi,
    ToHMS, ToH, ToRad, ToDeg, Integer, Fraction,
    Sin, Cos, Tan, Asin, Acos, Atan, ToRect, ToPolar,
    Degrees, Radians, Grads, Fix, Sci, Eng,
    Sto, Rcl, StoAdd, StoSubtract, StoMultiply, StoDivide,
    SigmaPlus, SigmaMinus, Mean, StdDev, LinReg, YHat, XHat,
    ClearReg, RunStop, Pause, XLessEqualY, XEqualZero,
}

/// <summary>How a Voyager model is run: by its ROM on the Nut (the default), or by the built-in HP-10C.</summary>
public enum EmulationKind
{
    /// <summary>
    /// As the first member it has the value zero, so default(EmulationKind) is Microcode.
    /// </summary>
    Microcode,
    Manual,
}
