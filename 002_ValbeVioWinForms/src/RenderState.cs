/*
 * An init-only snapshot that CalculatorForm builds for each frame: the shown and incoming models
 * with the cross-fade opacity, the active model, the display style, and the pressed and labelled
 * key codes.
 */
namespace ValbeVio.WinForms;

/// <summary>The per-frame inputs of <see cref="CalculatorRenderer.Compose"/>.</summary>
internal sealed class RenderState
{
    public required Device Shown { get; init; }
    public Device? Incoming { get; init; }
    public float IncomingOpacity { get; init; }
    public required Device Current { get; init; }
    public required DisplayStyle Style { get; init; }
    public required IReadOnlyCollection<int> PressedKeys { get; init; }
    public required IReadOnlyCollection<int> LabelKeys { get; init; }
}
