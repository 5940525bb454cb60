namespace Spanner2 {
    /// <summary>How a GroupRule joins its tests: all must hold, any may hold, or none may hold (a single test: equals, or not).</summary>
    public enum GroupLogicOp {
        All,
        Any,
        None
    }
}
