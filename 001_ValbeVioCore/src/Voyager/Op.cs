namespace ValbeVio.Voyager
{
    /// <summary>
    /// One decoded instruction: its kind and an optional argument.
    /// 
    /// Arg is used for digit indices, number of decimal places, register numbers, and so on.
    /// </summary>
    public readonly record struct Op( OpKind Kind, int Arg = 0 );
}
