namespace Spanner2
{
    /// <summary>
    /// Which planograms count as one range when substitution measures are worked out: the
    /// selected planogram alone, every planogram sharing its value of one planogram
    /// classification (the name is the classification's heading), or the whole document.
    /// The values run 0, 1, 2… in this order: the scope combos list them so and map their
    /// selected index straight to the value.
    /// </summary>
    public enum RangeScope
    {
        Planogram,
        Group,
        Department,
        Category,
        SubCategory,
        Cluster,
        Region,
        Status,
        Document
    }
}
