namespace ValbeVio;

/// <summary>The language of the texts; <see cref="Automatic"/> follows the system language.</summary>
public enum Language
{
    /// <summary>
    /// First member, so a default or unset Language is Automatic.
    /// </summary>
    Automatic,
    German,
    English,
}
