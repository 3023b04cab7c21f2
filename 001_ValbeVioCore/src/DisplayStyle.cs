namespace ValbeVio;

/// <summary>How a calculator's display is drawn: as on the photographed original, or with large digits.</summary>
public enum DisplayStyle
{
    /// <summary>
    /// Original follows the LED digits on the photo; Large centres bigger digits in the LED window.
    /// </summary>
    Original,
    Large,
}
