namespace Spanner2
{
    /// <summary>
    /// The law a space group's rules follow. SpaceLawGroupObj keeps it as LawTypeIndex, the index
    /// of the law type combo in the space model editor, so the order here is that list's order.
    /// </summary>
    public enum SpaceLawType
    {
        ValueIndexed = 0,
        Exponential = 1,
        Log = 2,
        Power = 3,
        Polynomial = 4
    }
}
