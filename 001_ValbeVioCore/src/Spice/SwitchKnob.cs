namespace ValbeVio.Spice;

/// <summary>
/// One switch knob on a calculator's face: its image, its X position with the switch left
/// (<see cref="Left"/>) and right (<see cref="Right"/>), its Y position, and its size.
/// </summary>
public sealed record SwitchKnob(string Image, float Left, float Right, float Y, float Width, float Height)
{
    /// <summary>
    /// The X position for the given switch position.
    /// </summary>
    public float X(bool isRight) => isRight ? this.Right : this.Left;
}
