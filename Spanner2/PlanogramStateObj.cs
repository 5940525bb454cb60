namespace Spanner2
{
    /// <summary>The kind of planogram object that a typeIndex gives.</summary>
    public static class PlanogramStateObj
    {
        public enum TypeIndexOptions
        {
            Position = 3
        }
    }
}
