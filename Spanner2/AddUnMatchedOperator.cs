namespace Spanner2
{
    /// <summary>
    /// How an imported product that matched no Spanner product is added by a sales import.
    /// </summary>
    public enum AddUnMatchedOperator
    {
        MatchAnyAndAll
    }
}
