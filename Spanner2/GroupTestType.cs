namespace Spanner2 {
    /// <summary>What a GroupRule tests: a classification's value, a higher group, a number, a text, or a set of rules.</summary>
    public enum GroupTestType {
        Classification,
        Group,
        Number,
        Text,
        Rules
    }
}
