namespace ValbeVio.Classic;

/// <summary>What the classic processors (<see cref="ACT"/>, and <see cref="ACT65"/> with the HP-65's program
/// memory) offer the calculator that drives them.</summary>
public interface IProcessor
{
    /// <summary>
    /// Bit 0 is set while a key is down; the mode switch's bits are ORed in before each cycle.
    /// </summary>
    ushort S { get; set; }
    bool DisplayOn { get; }
    /// <summary>
    /// Per digit; only the low four bits are read.
    /// </summary>
    byte[] A { get; }
    byte[] B { get; }
    void Reset();
    void ReplaceROM(ushort[] rom);
    void PressKey(byte keycode);
    void ExecuteCycle();
}
