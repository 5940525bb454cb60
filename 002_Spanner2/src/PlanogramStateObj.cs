namespace Spanner2
{
    /// <summary>The kinds of planogram object, as their typeIndex gives them.</summary>
    public static class PlanogramStateObj
    {
        public enum TypeIndexOptions
        {
            Bay = 1,
            Fitting = 2,
            Position = 3
        }
    }
}
