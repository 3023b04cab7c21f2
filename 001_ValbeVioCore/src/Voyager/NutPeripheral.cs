/*
 * Abstract base for addressed peripherals: subclasses implement read, write and state save and
 * restore, with optional hooks for data writes and per-cycle work.
 */
namespace ValbeVio.Voyager;


public abstract class NutPeripheral
{
    public abstract int Address { get; }
    protected internal abstract void Read(int n);
    protected internal abstract void Write(int n);
    protected internal abstract string SaveState();
    protected internal abstract void RestoreState(string state);

    protected Nut Nut { get; private set; }
    /// <summary>
    /// The only place Nut is set, so Nut stays null until this is called.
    /// </summary>
    internal void Attach(Nut nut) => Nut = nut;
    protected internal virtual void WriteData() { }
    protected internal virtual void Cycle() { }
}
