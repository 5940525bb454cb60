using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Spanner2 {
    public class SubstitutionObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void CallPropertyChanged(string propertyName) {// externally calling NotifyPropertyChanged, in case anyone outside needs to
            NotifyPropertyChanged(propertyName);
        }

        // And all the actual model stuff:

        public double totalDemand;
        public double lostDemand;
        public double percentLostDemand;

        public double TotalDemand {
            get => totalDemand;
            set {
                // A negative value is ignored, but change notification is still raised below.
                if (value >= 0) {
                    totalDemand = value;
                }
                // The percentage is recomputed only when 0 < lostDemand < value. In any other case
                // the previously stored percentage stays in place, and the PercentLostDemand
                // getter returns it ahead of the ratio. Example: total 200 with lost 50 stores
                // 0.25.
                if (lostDemand > 0 && lostDemand < value && value > 0) {
                    percentLostDemand = lostDemand / value;
                }
                NotifyPropertyChanged();
            }
        }

        public string TotalDemandB64 {
            // Encodes the 8 bytes of the double in machine byte order, so the text only
            // round-trips through BitConverter on a machine with the same endianness.
            get => Convert.ToBase64String(BitConverter.GetBytes(totalDemand));
            set {
                try {
                    // Unlike TotalDemand, this setter skips the non-negative check and does not
                    // recompute percentLostDemand. Bad Base64 or a wrong byte count leaves the old
                    // value in place.
                    totalDemand = BitConverter.ToDouble(Convert.FromBase64String(value));
                }
                catch {
                    // don't care (but still notify)
                }
                NotifyPropertyChanged();
            }
        }

        public double LostDemand {
            get => lostDemand;
            set {
                if (value >= 0) {
                    lostDemand = value;
                }
                // As in the TotalDemand setter, the percentage is refreshed when 0 < value <
                // totalDemand. Any other accepted value, zero or one at or above the total, clears
                // it, so the PercentLostDemand getter falls back to the live ratio.
                if (totalDemand > 0 && totalDemand > value && value > 0) {
                    percentLostDemand = value / totalDemand;
                } else if (value >= 0) {
                    percentLostDemand = 0;
                }
                NotifyPropertyChanged();
            }
        }
        public string LostDemandB64 {
            get => Convert.ToBase64String(BitConverter.GetBytes(lostDemand));
            set {
                try {
                    lostDemand = BitConverter.ToDouble(Convert.FromBase64String(value));
                }
                catch {
                    // don't care (but still notify)
                }
                NotifyPropertyChanged();
            }
        }

        public double PercentLostDemand {
            get {
                // A stored positive percentage wins over the live ratio. The ratio is used only
                // while nothing positive has been stored, and 0 is returned when there is no
                // positive total.
                if (percentLostDemand > 0) {
                    return percentLostDemand;
                }
                if (totalDemand > 0) {
                    return lostDemand / totalDemand;
                }
                return 0;
            }
            set {
                if (value >= 0) {
                    percentLostDemand = value;
                }
                NotifyPropertyChanged();
            }
        }

        public string PercentLostDemandB64 {
            get => Convert.ToBase64String(BitConverter.GetBytes(percentLostDemand));
            set {
                try {
                    percentLostDemand = BitConverter.ToDouble(Convert.FromBase64String(value));
                }
                catch {
                    // don't care (but still notify)
                }
                NotifyPropertyChanged();
            }
        }

        public SubstitutionObj Clone() {
            // MemberwiseClone copies the _substitutes reference. Giving the copy its own
            // collection of cloned entries keeps edits to one list from showing up in the other.
            var newSubstitution = (SubstitutionObj)MemberwiseClone();
            newSubstitution.Substitutes = new ObservableCollection<SubstitutionValueObj>();
            foreach (var substitute in Substitutes) {
                newSubstitution.Substitutes.Add(substitute.Clone());
            }
            return newSubstitution;
        }

        public class SubstitutionValueObj : INotifyPropertyChanged {
            public event PropertyChangedEventHandler PropertyChanged;

            private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
                if (PropertyChanged != null) {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            public void CallPropertyChanged(string propertyName) {// externally calling NotifyPropertyChanged, in case anyone outside needs to
                NotifyPropertyChanged(propertyName);
            }

            // And all the actual model stuff:

            private ProductObj product;
            public ProductObj Product {
                get => product;
                set { product = value; NotifyPropertyChanged(); NotifyPropertyChanged("ID"); }
            }

            private string id;
            public string ID {
                get {
                    if (product != null) {
                        return product.ID;
                    }
                    if (!string.IsNullOrEmpty(id)) {
                        return id;
                    }
                    return string.Empty;
                }
                set {
                    // While a product is attached, the ID comes from the product and the assigned
                    // text is dropped. Notification is still raised.
                    if (product == null) {// The product itself can't change ID around...
                        id = value;
                    }
                    NotifyPropertyChanged();
                }
            }

            public string IDNoPipe {
                get {
                    if (product != null) {
                        // Pipes are written as "<pipe>" so the ID can sit inside pipe-separated
                        // text. The setter reverses this.
                        return product.ID.Replace("|", "<pipe>");
                    }
                    if (!string.IsNullOrEmpty(id)) {
                        return id.Replace("|", "<pipe>");
                    }
                    return string.Empty;
                }
                set {
                    // This stores id even when a product is attached. The getters keep returning
                    // the product's ID until the product is cleared.
                    id = value.Replace("<pipe>", "|");
                    NotifyPropertyChanged();
                }
            }

            public double transferredDemand;
            public double TransferredDemand {
                get => transferredDemand;
                // Negative values are ignored, but change notification is still raised.
                set { if (value >= 0) { transferredDemand = value; } NotifyPropertyChanged(); }
            }
            public string TransferredDemandB64 {
                get => Convert.ToBase64String(BitConverter.GetBytes(transferredDemand));
                set {
                    try {
                        transferredDemand = BitConverter.ToDouble(Convert.FromBase64String(value));
                    }
                    catch {
                        // don't care (but still notify)
                    }
                    NotifyPropertyChanged();
                }
            }

            public SubstitutionValueObj Clone() {
                // Shallow copy: the clone shares the same ProductObj instance as the original.
                return (SubstitutionValueObj)MemberwiseClone();
            }
        }

        ObservableCollection<SubstitutionValueObj> _substitutes = new ObservableCollection<SubstitutionValueObj>();
        public ObservableCollection<SubstitutionValueObj> Substitutes { get => _substitutes; set => _substitutes = value; }
    }

    /// <summary>
    /// A group's name, level and membership rule.
    /// </summary>
    public class GroupDefinition : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void CallPropertyChanged(string propertyName) {// externally calling NotifyPropertyChanged, in case anyone outside needs to
            NotifyPropertyChanged(propertyName);
        }

        // And all the actual model stuff...

        /// <summary>
        /// GroupName is never returned as null (empty is returned instead).
        /// </summary>
        private string groupName;
        public string GroupName {
            get {
                if (!string.IsNullOrEmpty(groupName)) {
                    return groupName;
                }
                return string.Empty;
            }
            set {
                groupName = value;
                NotifyPropertyChanged();
            }
        }

        private int level;
        public int Level {
            get => level;
            set { level = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// A group's rule tells us if a given product is in the group or not.
        ///
        /// If the rule text can't be parsed, no data is lost - unparsedDescription keeps the text - but there is no rule tree for it.
        /// </summary>
        private GroupRule rule;
        private string unparsedDescription;
        public GroupRule Rule {
            get => rule;
            set {
                rule = value;
                // Any kept unparsed text is cleared whenever a rule is set directly, so
                // RuleIsValid depends only on this rule.
                unparsedDescription = null;// Handling text which can't be parsed into a proper rule
                NotifyPropertyChanged();
                NotifyPropertyChanged("RuleDescription");
                NotifyPropertyChanged("RuleIsValid");
            }
        }

        /// <summary>
        /// False when the rule text could not be turned into a rule.
        /// Such a group simply matches nothing.
        /// </summary>
        public bool RuleIsValid {
            // Blank text counts as valid. Only non-blank text that produced no rule is invalid.
            get => rule != null || string.IsNullOrEmpty(unparsedDescription);
        }

        /// <summary>
        /// The text which defines the rule. Outer brackets around the whole rule are left off when reading it back.
        /// Text which can't be parsed is kept (trimmed) as it was typed.
        /// </summary>
        public string RuleDescription {
            get {
                if (rule != null) {
                    var description = rule.RuleDescription;
                    if (description.Length > 1 && description[0] == '(' && description[^1] == ')'
                            && GroupRuleFunctions.TopLevelMask(description[1..^1]) != null) {
                        return description[1..^1];
                    }
                    return description;
                }
                if (!string.IsNullOrEmpty(unparsedDescription)) {
                    return unparsedDescription;
                }
                return string.Empty;
            }
            set {
                rule = GroupRuleFunctions.MakeRuleFromDescription(value);
                // Text is kept only when parsing failed and the text is not blank. Blank text
                // leaves both rule and unparsedDescription null.
                unparsedDescription = rule == null && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
                NotifyPropertyChanged();
                NotifyPropertyChanged("Rule");
                NotifyPropertyChanged("RuleIsValid");
            }
        }

        /// <summary>
        /// Pipes in the group name and the rule description are escaped as "<pipe>".
        /// </summary>
        public string SettingsString {
            get {
                // Example: name "A|B", level 2 and rule Color = "x" give A<pipe>B|2|Color = "x".
                // Level is written with the current culture's integer formatting.
                return GroupName.Replace("|", "<pipe>") + "|" + Level + "|" + RuleDescription.Replace("|", "<pipe>");
            }
        }
    }

    /// <summary>
    /// Parsing and serialization of group rule descriptions.
    ///
    /// Grammar:
    ///
    ///   rule        := term (joiner term)*             (one kind of joiner per level)
    ///   joiner      := "and" | "or" | "nor"
    ///   term        := "not" term | factor
    ///   factor      := "(" rule ")" | test
    ///   test        := heading "=" value
    ///               |  heading "<>" value | heading "!=" value
    ///               |  heading ("<" | "<=" | ">" | ">=") number
    ///               |  heading "in" "(" value ("," value)* ")"
    ///               |  heading ("starts with" | "ends with" | "contains") quoted value
    ///   heading     := name | "[" name "]"
    ///   value       := text to the end of the test
    ///               |  quoted text, with "" for a quote inside
    ///
    /// "Level N" (one-based, unbracketed) tests the value of the Nth level. A leading "Not: " negates the rest.
    /// Text with an unclosed or stray quote falls back to the legacy parser.
    /// </summary>
    public static class GroupRuleFunctions {
        private static readonly string[] joinWords = { "and", "or", "nor" };
        internal static readonly string[] textTests = { "starts with", "ends with", "contains" };
        private const string LegacyNotPrefix = "Not: ";

        private class QuoteFormatException : Exception { }

        /// <summary>
        /// Parses a rule description into a rule tree. Balanced text goes to the grammar parser; text with an
        /// unclosed quote, or a value with stray quotes, goes to the legacy parser. Returns null when nothing can be made of it.
        /// </summary>
        /// <param name="ruleDescription"></param>
        /// <returns></returns>
        public static GroupRule MakeRuleFromDescription(string ruleDescription) {
            if (string.IsNullOrWhiteSpace(ruleDescription)) {
                // Blank text matches nothing.
                return null;
            }
            try {
                bool unclosedQuote;
                // A balanced mask means the grammar parser gets the text. Unbalanced brackets with
                // no unclosed quote fall through to return null.
                if (ScanMask(ruleDescription, out unclosedQuote) != null) {
                    return TreeParse(ruleDescription);
                }
                if (unclosedQuote) {
                    return LegacyMakeRuleFromDescription(ruleDescription);
                }
                // Unbalanced parentheses are rejected outright.
            } catch (QuoteFormatException) {
                try {
                    return LegacyMakeRuleFromDescription(ruleDescription);
                } catch {
                    // never break the program on unexpected legacy paths...
                }
            } catch {
                // any parsing error makes the rule a failure
            }
            return null;
        }

        /// <summary>
        /// Element i is whether s[i] is at nesting depth zero (quoted text and "[...]" bracketed headings count as inside).
        /// Returns null for text whose brackets or quotes don't balance.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool[] TopLevelMask(string s) { bool dummy; return ScanMask(s, out dummy); }

        private static bool[] ScanMask(string s, out bool unclosedQuote) {
            unclosedQuote = false;
            if (s == null) {
                return null;
            }
            var depths = new bool[s.Length];
            var nesting = 0;
            var inString = false;
            var inBracket = false;
            for (var i = 0; i < s.Length; i++) {
                var c = s[i];
                if (inString) {
                    if (c == '"') {
                        inString = false;
                    }
                } else if (inBracket) {
                    if (c == ']') {
                        inBracket = false;
                    }
                } else if (c == '"') {
                    inString = true;
                } else if (c == '[') {
                    inBracket = true;
                } else if (c == '(') {
                    nesting++;
                } else if (c == ')') {
                    nesting--;
                    if (nesting < 0) {
                        return null;
                    }
                }
                // Quote and bracket characters themselves are marked as not top level. Both the
                // opening and the closing character are inside, because the flag is taken after
                // the state is updated.
                depths[i] = nesting == 0 && !inString && !inBracket;
            }
            // Reported only so the caller can tell an unclosed quote apart from unbalanced
            // brackets.
            unclosedQuote = inString;
            if (nesting != 0 || inString || inBracket) {
                return null;
            }
            return depths;
        }

        /// <summary>
        /// Trims the text and removes brackets which enclose all of it.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string StripOuterParens(string s) {
            if (s == null) {
                return String.Empty;
            }
            s = s.Trim();
            // Each pass removes one pair only if the inside still balances. Example: "((a=1))"
            // becomes "a=1", while "(a=1) or (b=2)" is left as it is.
            while (s.Length > 1 && s[0] == '(' && s[^1] == ')' && TopLevelMask(s.Substring(1, s.Length - 2)) != null) {
                s = s.Substring(1, s.Length - 2).Trim();
            }
            return s;
        }

        /// <summary>
        /// Recursive descent parser for the rule grammar. A multi-value "in" list becomes an Any rule over its
        /// value tests, so a one-value list is the same as "=". Returns null for text it can't model.
        /// </summary>
        /// <param name="equation"></param>
        /// <returns></returns>
        public static GroupRule TreeParse(string equation) {
            if (string.IsNullOrWhiteSpace(equation)) {
                return null;
            }
            var text = StripOuterParens(equation);
            // The legacy "Not: " prefix may repeat. Every repeat is stripped, but the rest is
            // negated only once, whatever the count.
            if (text.StartsWith(LegacyNotPrefix, StringComparison.Ordinal)) {
                while (text.StartsWith(LegacyNotPrefix, StringComparison.Ordinal)) {
                    text = StripOuterParens(text.Substring(LegacyNotPrefix.Length));
                }
                var negated = TreeParse(text);
                if (negated is null) {
                    return null;
                } else if (negated.TestType != default(GroupTestType) || negated.Operator != GroupLogicOp.None) {
                    return Negate(negated);
                }
                return negated;
            }
            if (text.Length == 0) {
                return null;
            }
            var mask = TopLevelMask(text);
            if (mask is null) {
                return null;
            }
            var joiners = FindJoiners(text, mask);
            if (joiners.Count > 0) {
                var word = joiners[0].word;
                // Mixing joiners at one level, such as "a=1 and b=2 or c=3", is rejected. The mix
                // has to be bracketed.
                if (joiners.Any(j => j.word != word)) {
                    return null;
                }
                // or maps to Any, nor to None, and and to All.
                var rule = new GroupRule { TestType = GroupTestType.Rules, Operator = word == "or" ? GroupLogicOp.Any : word == "nor" ? GroupLogicOp.None : GroupLogicOp.All };
                var termStart = 0;
                foreach (var (position, jword) in joiners) {
                    var term = TreeParse(text.Substring(termStart, position - termStart));
                    if (term is null) {
                        return null;
                    }
                    rule.Rules.Add(term);
                    // The position is the space before the joiner, and the +2 skips the spaces on
                    // both sides. Example: in "a=1 and b=2" the space is at 3 and "and" has length
                    // 3, so the next term starts at 8.
                    termStart = position + jword.Length + 2;
                }
                var last = TreeParse(text.Substring(termStart));
                if (last is null) {
                    return null;
                }
                rule.Rules.Add(last);
                return rule;
            }
            // "not" needs a following space or bracket, so a heading such as "notes" is not taken
            // as negation.
            if (text.StartsWith("not ", StringComparison.Ordinal) || text.StartsWith("not(", StringComparison.Ordinal)) {
                var negatedTerm = TreeParse(text.Substring("not".Length));
                if (negatedTerm is not null) {
                    return Negate(negatedTerm);
                }
                return null;
            }
            foreach (var textTest in textTests) {
                var qword = $" {textTest} ";
                // Requires at least one character after the keyword. The value must be entirely
                // one quoted string, with "" for an embedded quote. Otherwise the scan goes on and
                // the text may later match "=" or "in".
                for (var i = 0; i + qword.Length < text.Length; i++) {
                    if (mask[i] && string.CompareOrdinal(text, i, qword, 0, qword.Length) == 0) {
                        var value = text.Substring(i + qword.Length).Trim();
                        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"'
                                && !value.Substring(1, value.Length - 2).Replace("\"\"", string.Empty).Contains('"')) {
                            var testHeading = HeadingName(text.Substring(0, i), out _);
                            if (testHeading.Length > 0) {
                                return new GroupRule { TestType = GroupTestType.Text, Classification = testHeading, Comparison = textTest,
                                ExpectedValue = value.Substring(1, value.Length - 2).Replace("\"\"", "\""), Operator = GroupLogicOp.All };
                            }
                        }
                    }
                }
            }
            for (var i = 0; i < text.Length; i++) {
                if (mask[i]) {
                    var c = text[i];
                    var next = i + 1 < text.Length ? text[i + 1] : '\0';
                    string operatorText = null;
                    // Two-character operators are checked before single ones, so "<>" and "<=" are
                    // not read as "<".
                    if ((c == '<' && next == '>') || (c == '!' && next == '=')) {
                        operatorText = text.Substring(i, 2);
                    } else if (c == '<' || c == '>') {
                        operatorText = next == '=' ? text.Substring(i, 2) : c.ToString();
                    } else if (c == '=' || c == '<' || c == '>') {
                        operatorText = c.ToString();
                    }
                    if (operatorText is not null) {
                        if (operatorText == "=" || operatorText == "<>" || operatorText == "!=") {
                            // ParseValue can throw QuoteFormatException. That is left to propagate
                            // so MakeRuleFromDescription can fall back to the legacy parser.
                            var testValue = ParseValue(text.Substring(i + operatorText.Length));
                            if (testValue is null) {
                                return null;
                            }
                            return MakeTest(text.Substring(0, i), new List<string> { testValue }, operatorText != "=");
                        }
                        // A comparison whose right side is not a finite invariant-culture number
                        // does not end the scan. Later operators and the "in" form are still
                        // tried.
                        if (TryParseRuleNumber(text.Substring(i + operatorText.Length), out var number)) {
                            var testHeading = HeadingName(text.Substring(0, i), out _);
                            if (testHeading.Length > 0) {
                                return new GroupRule { TestType = GroupTestType.Number, Classification = testHeading, Comparison = operatorText, Number = number };
                            }
                        }
                    }
                }
            }
            // "in" is tried only after every operator, so "a = x in (y)" parses as an equality
            // whose value is "x in (y)".
            for (var i = 0; i + 4 < text.Length; i++) {
                if (mask[i] && string.CompareOrdinal(text, i, " in ", 0, 4) == 0) {
                    var list = text.Substring(i + 4).Trim();
                    if (list.Length >= 2 && list[0] == '(' && list[^1] == ')') {
                        var inside = list.Substring(1, list.Length - 2);
                        var listMask = TopLevelMask(inside);
                        if (listMask is null) {
                            return null;
                        }
                        var values = new List<string>();
                        var pieceStart = 0;
                        // j runs one past the end so the last piece is flushed. An empty piece,
                        // such as in "(a,,b)", makes ParseValue return null and fails the whole
                        // rule.
                        for (var j = 0; j <= inside.Length; j++) {
                            if (j >= inside.Length || (listMask[j] && inside[j] == ',')) {
                                var value = ParseValue(inside.Substring(pieceStart, j - pieceStart));
                                if (value is null) {
                                    return null;
                                }
                                values.Add(value);
                                pieceStart = j + 1;
                            }
                        }
                        return MakeTest(text.Substring(0, i), values, false);
                    }
                }
            }
            return null;
        }

        private static List<(int position, string word)> FindJoiners(string s, bool[] mask) {
            var result = new List<(int, string)>();
            for (var i = 0; i < s.Length; i++) {
                if (mask[i] && s[i] == ' ') {
                    foreach (var joinWord in joinWords) {
                        var end = i + 1 + joinWord.Length;
                        // The joiner must have a top-level space on both sides. After a match i
                        // jumps to the closing space, so "a and or b" yields only "and".
                        if (end < s.Length && s[end] == ' ' && mask[end] && string.CompareOrdinal(s, i + 1, joinWord, 0, joinWord.Length) == 0) {
                            result.Add((i, joinWord));
                            i = end - 1;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        private static string ParseValue(string text) {
            var t = text.Trim();
            if (t.Length == 0) {
                return null;
            }
            if (t.Length >= 2 && t[0] == '"' && t[^1] == '"') {
                var inner = t.Substring(1, t.Length - 2);
                // After removing doubled quotes, any remaining quote is a stray one. That is
                // treated as legacy text rather than a parse failure.
                if (inner.Replace("\"\"", string.Empty).Contains('"')) {
                    throw new QuoteFormatException();
                }
                return inner.Replace("\"\"", "\"");
            }
            // An unquoted value containing a quote also goes to the legacy parser.
            if (t.Contains('"')) {
                throw new QuoteFormatException();
            }
            return t;
        }

        private static bool TryParseRuleNumber(string text, out double number) {
            number = double.NaN;
            var t = (text ?? string.Empty).Trim();
            // A quoted number is accepted, so < "5" and < 5 parse the same way.
            if (t.Length >= 2 && t[0] == '"' && t[^1] == '"') {
                t = t.Substring(1, t.Length - 2).Trim();
            }
            return t.Length > 0
                && double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number)
                && !double.IsNaN(number) && !double.IsInfinity(number);
        }

        /// <summary>
        /// Parses a finite number in the invariant or the current culture.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="number"></param>
        /// <returns></returns>
        public static bool TryNumber(string text, out double number) {
            number = double.NaN;
            if (string.IsNullOrWhiteSpace(text)) {
                return false;
            }
            var t = text.Trim();
            // The invariant culture is tried first. Example: "1,5" fails invariant parsing, since
            // Float allows no group separators, and may then succeed in a culture whose decimal
            // separator is a comma.
            return (double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number)
                || double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out number))
                && !double.IsNaN(number) && !double.IsInfinity(number);
        }

        private static Dictionary<string, System.Reflection.PropertyInfo> productProperties;

        /// <summary>
        /// A product property reflected by name. This is case and spacing insensitive so text
        /// like "Product name" evaluates a rule on ProductName.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static System.Reflection.PropertyInfo ProductProperty(string name) {
            if (string.IsNullOrWhiteSpace(name)) {
                return null;
            }
            // Built lazily on first use and published only once complete. Two threads may build it
            // at the same time, and either result is equivalent.
            if (productProperties == null) {
                var properties = new Dictionary<string, System.Reflection.PropertyInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in typeof(ProductObj).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)) {
                    if (!property.CanRead || property.GetIndexParameters().Length > 0) {
                        continue;
                    }
                    var type = property.PropertyType;
                    // Only string, double, long and int properties can be tested. Properties of
                    // other types are never found by name.
                    if (type == typeof(string) || type == typeof(double) || type == typeof(long) || type == typeof(int)) {
                        // Names are compared ignoring case. If two property names differ only by
                        // case, the first one reflected is kept.
                        properties.TryAdd(property.Name, property);
                    }
                }
                productProperties = properties;
            }
            if (productProperties.TryGetValue(name.Trim(), out var exact)) {
                return exact;
            }
            // Spaces are removed only after an exact match fails. Example: "Product name" becomes
            // "Productname", which matches ProductName ignoring case.
            if (name.Contains(' ') && productProperties.TryGetValue(name.Replace(" ", string.Empty), out var despaced)) {
                return despaced;
            }
            return null;
        }

        /// <summary>
        /// Whether a test can be evaluated numerically (property exists and isn't a string property)
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool IsNumberProperty(string name) {
            var property = ProductProperty(name);
            return property is not null && property.PropertyType != typeof(string);
        }

        private static string HeadingName(string headingText, out bool bracketed) {
            var t = (headingText ?? string.Empty).Trim();
            bracketed = t.Length >= 2 && t[0] == '[' && t[^1] == ']';
            // Inside brackets "]]" stands for one "]". This reverses FormatHeading.
            return bracketed ? t.Substring(1, t.Length - 2).Replace("]]", "]") : t;
        }

        /// <summary>
        /// Builds a "=" / "<>" test for one value, or an Any rule of such tests for several values.
        /// An unbracketed "Level N" heading (one-based) tests the value of that level; any other heading tests a product property.
        /// </summary>
        /// <param name="headingText"></param>
        /// <param name="values"></param>
        /// <param name="notEqual"></param>
        /// <returns></returns>
        private static GroupRule MakeTest(string headingText, List<string> values, bool notEqual) {
            var name = HeadingName(headingText, out var bracketed);
            if (name.Length == 0 || values.Count == 0) {
                return null;
            }
            var lvl = -1;
            // Only an unbracketed heading counts as a level. "Level 2" and "Level2" both give
            // Index 1, "Level 0" stays a property test, and "[Level 2]" tests a property named
            // "Level 2".
            var isLevel = !bracketed && name.StartsWith("Level", StringComparison.Ordinal) && int.TryParse(name.Substring(5).Trim(), out lvl) && lvl > 0;
            GroupRule test(string value) {
                if (isLevel) {
                    return new GroupRule { TestType = GroupTestType.Group, Operator = notEqual ? GroupLogicOp.None : GroupLogicOp.All, Index = lvl - 1, ExpectedValue = value };
                }
                return new GroupRule(name, value, -1) { Operator = notEqual ? GroupLogicOp.None : GroupLogicOp.All };
            }
            if (values.Count == 1) {
                return test(values[0]);
            }
            // Several values are joined with Any even for "<>". Example: Color <> in (a,b) cannot
            // be written this way, since "in" always passes notEqual false.
            var rules = new GroupRule { TestType = GroupTestType.Rules, Operator = GroupLogicOp.Any };
            foreach (var value in values) {
                rules.Rules.Add(test(value));
            }
            return rules;
        }

        /// <summary>
        /// A term's logical negation. Single tests flip between All and None, numeric tests flip their comparison,
        /// Any and None groups swap, and any other group is put under a None node.
        /// </summary>
        /// <param name="rule"></param>
        /// <returns></returns>
        private static GroupRule Negate(GroupRule rule) {
            switch (rule.TestType) {
            case GroupTestType.Classification:
            case GroupTestType.Group:
            case GroupTestType.Text:
                // Negate changes the rule passed in rather than a copy.
                rule.Operator = rule.Operator == GroupLogicOp.None ? GroupLogicOp.All : GroupLogicOp.None;
                return rule;
            case GroupTestType.Number:
                // Each comparison becomes its complement. Anything not listed, including ">=",
                // becomes "<".
                rule.Comparison = rule.Comparison switch {
                    "<" => ">=",
                    "<=" => ">",
                    ">" => "<=",
                    _ => "<",
                };
                return rule;
            default:
                if (rule.Operator == GroupLogicOp.Any) {
                    rule.Operator = GroupLogicOp.None;
                    return rule;
                } else if (rule.Operator == GroupLogicOp.None) {
                    rule.Operator = GroupLogicOp.Any;
                    return rule;
                }
                // All and other groups are negated by wrapping them in a one-child None group.
                return new GroupRule { TestType = GroupTestType.Rules, Operator = GroupLogicOp.None, Rules = { rule } };
            }
        }

        /// <summary>
        /// Bracketed only when the text could otherwise be misread as grammar, every other heading
        /// reads back bare ("Product Name" stays as written)
        /// </summary>
        /// <param name="heading"></param>
        /// <returns></returns>
        public static string FormatHeading(string heading) {
            heading ??= string.Empty;
            // A heading gets brackets if it is empty, has outer spaces, contains grammar
            // characters or keywords, or starts with "not" or "Level". Without them, reading it
            // back would give a different rule or a level test.
            if (heading.Length == 0 || heading != heading.Trim() || heading.IndexOfAny(new[] { '"', '(', ')', '[', ']', '=', '<', '>', ';' }) >= 0
                    || heading.Contains("<>") || heading.Contains("!=")
                    || joinWords.Any(w => heading.Contains($" {w} "))
                    || textTests.Any(w => heading.Contains($" {w} "))
                    || heading.Contains(" in ") || heading.StartsWith("not ", StringComparison.Ordinal) || heading.StartsWith("not(", StringComparison.Ordinal)
                    || heading.StartsWith(LegacyNotPrefix, StringComparison.Ordinal) || heading.StartsWith("Level", StringComparison.Ordinal)) {
                return $"[{heading.Replace("]", "]]")}]";
            }
            return heading;
        }

        /// <summary>
        /// Every test value is quoted, so empty text, spaces and syntax characters all keep their meaning
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string FormatValue(string value) {
            // Example: a"b is written as "a""b", which ParseValue turns back into a"b.
            return '"' + (value ?? string.Empty).Replace("\"", "\"\"") + '"';
        }

        /// <summary>
        /// The older character based parser, used for text the grammar parser rejects because of its quotes.
        /// </summary>
        /// <param name="ruleDescription"></param>
        /// <returns></returns>
        private static GroupRule LegacyMakeRuleFromDescription(string ruleDescription) {
            try {
                if (!string.IsNullOrEmpty(ruleDescription)) {
                    // Only the counts of "(" and ")" are compared here. Their order is checked
                    // below.
                    if (ruleDescription.Where(c => c == '(').Count() == ruleDescription.Where(c => c == ')').Count()) {
                        var outlineStr = ruleDescription.Trim();
                        // Outer brackets are removed without checking that they match each other.
                        // This differs from StripOuterParens.
                        while (outlineStr.Length > 1 && outlineStr.First() == '(' && outlineStr.Last() == ')') {
                            outlineStr = outlineStr.Substring(1, outlineStr.Length - 2);
                        }

                        if (outlineStr.Length > 0) {
                            int outlineTest = 0;
                            for (int i = 0; i < outlineStr.Length; ++i) {
                                if (outlineStr[i] == '(') {
                                    outlineTest++;
                                } else if (outlineStr[i] == ')') {
                                    outlineTest--;
                                }
                                if (outlineTest < 0) {
                                    break;
                                }
                            }
                            if (outlineTest == 0) {
                                var grouprule=LegacyTreeParse(outlineStr);
                                if (grouprule != null)
                                    return grouprule;
                            }
                        }
                    }
                }
            } catch { }// do not break programs over bad parsing
            return null;
        }

        /// <summary>
        /// The original split based rule-tree parser, kept for descriptions the
        /// new grammar can't model - see MakeRuleFromDescription.
        /// </summary>
        /// <param name="equation"></param>
        /// <returns></returns>
        private static GroupRule LegacyTreeParse(string equation) {// We enter this function with a description like: (Color <> White and Product != Titanium)
            try {
                if (string.IsNullOrEmpty(equation)) {
                    return null;// sometimes MakeRuleFromDescription() will dump empty strings into here (which is clearly not a problem).
                }

                if (equation.Where(c => c == '(').Count() == equation.Where(c => c == ')').Count()) {
                    var equationNoBreadCrumbs = equation.Trim();
                    while (equationNoBreadCrumbs.Length > 1 && equationNoBreadCrumbs.First() == '(' && equationNoBreadCrumbs.Last() == ')') {
                        equationNoBreadCrumbs = equationNoBreadCrumbs.Substring(1, equationNoBreadCrumbs.Length - 2);
                    }
                    // determine which parentheses (breadcrumbs) are branching
                    bool[] noBrackets = new bool[equationNoBreadCrumbs.Length];
                    var outlineTest = 0;
                    for (var i = 0; i < equationNoBreadCrumbs.Length; ++i) {
                        if (equationNoBreadCrumbs[i] == '(') {
                            outlineTest++;
                        } else if (equationNoBreadCrumbs[i] == ')') {
                            outlineTest--;
                        }
                        if (outlineTest < 0) {
                            break;
                        }
                        if (outlineTest == 0) {
                            noBrackets[i] = true;
                        }
                    }

                    if (outlineTest == 0) {// Does the text have balanced parenthesis?
                        // find branch indices
                        var p = 0;
                        var branches = new List<int>();
                        var joiners = new List<string>();
                        // The search stops five characters from the end, which is the shortest
                        // space-word-space joiner plus one character.
                        while (p > -1 && p < equationNoBreadCrumbs.Length - 5) {
                            var start = p;

                            p = equationNoBreadCrumbs.IndexOf(" or ", start);

                            if (p == -1) {
                                p = equationNoBreadCrumbs.IndexOf(" and ", start);
                            }

                            if (p == -1) {
                                p = equationNoBreadCrumbs.IndexOf(" nor ", start);
                            }

                            if (p > -1) {
                                // "or" is recognised by its first letter, and "and" or "nor" by
                                // taking three characters.
                                if (equationNoBreadCrumbs.Substring(p + 1, 1) == "o") {
                                    joiners.Add("or");
                                } else {
                                    joiners.Add(equationNoBreadCrumbs.Substring(p + 1, 3));
                                }
                                // p moves one past the match so the next IndexOf finds the
                                // following joiner.
                                branches.Add(p++);
                            }
                        }

                        // Does the rule have branching which isn't enclosed by parenthesis?
                        if (branches.Any(i => noBrackets[i])) {
                            // remove braches that are of equal level to parent
                            for (var i = branches.Count - 1; i >= 0; --i) {
                                if (!noBrackets[branches[i]]) {
                                    joiners.RemoveAt(i);
                                    branches.RemoveAt(i);
                                }
                            }

                            // Mixed joiners at the top level fail, as in the grammar parser.
                            if (!joiners.All(s => s == joiners[0])) {
                                return null;
                            }

                            // split into multiple equations
                            var equations = new List<string> { equationNoBreadCrumbs.Substring(0, branches[0]).Trim() };

                            for (var b = 0; b < branches.Count; ++b) {
                                // Each piece runs from after the joiner and its two spaces to the
                                // next joiner, or to the end for the last. Example: in "a=1 or
                                // b=2" the joiner is at 3, so l = 10 - 3 - 2 - 2 = 3, which gives
                                // "b=2".
                                var l = b == branches.Count - 1 ? equationNoBreadCrumbs.Length - branches[b] - joiners[b].Length - 2 : branches[b + 1] - branches[b] - joiners[b].Length - 2;

                                equations.Add(equationNoBreadCrumbs.Substring(branches[b] + joiners[b].Length + 2, l));
                            }

                            // make a grouprule
                            var groupRule = new GroupRule {
                                Operator = joiners[0] == "or" ? GroupLogicOp.Any : joiners[0] == "nor" ? GroupLogicOp.None : GroupLogicOp.All,
                                TestType = GroupTestType.Rules
                            };
                            foreach (var equ in equations) {
                                var subTest = LegacyTreeParse(equ);
                                // A piece that fails to parse is dropped, not treated as a failure
                                // of the group. A group can end up with fewer tests, or none.
                                if (subTest is not null) {
                                    groupRule.Rules.Add(subTest);
                                }
                            }
                            return groupRule;
                        } else if (equationNoBreadCrumbs.Contains("=") || equationNoBreadCrumbs.Contains("<>")) {// we have a simple equation
                            string[] spl;

                            // "!=" is checked before "=", because splitting on "=" would leave "!"
                            // on the heading.
                            if (equationNoBreadCrumbs.Contains("!=")) {
                                spl = equationNoBreadCrumbs.Split("!=");
                            } else if (equationNoBreadCrumbs.Contains("<>")) {
                                spl = equationNoBreadCrumbs.Split("<>");
                            } else {
                                spl = equationNoBreadCrumbs.Split("=");
                            }

                            if (spl.Length < 2 || spl[0].Trim().Length == 0 || spl[1].Trim().Length == 0) {
                                return null;
                            }

                            // A single pair of surrounding quotes is removed. Doubled quotes
                            // inside are kept as they are.
                            if (spl[1].Trim().StartsWith('"') && spl[1].Trim().EndsWith('"')) {
                                spl[1] = spl[1].Trim().Substring(1, spl[1].Trim().Length - 2);
                            }
                            spl[0] = spl[0].Trim();

                            // A "Level N" test uses None for "<>" or "!=", and All otherwise, as
                            // property tests do below.
                            if (spl[0].StartsWith("Level") && int.TryParse(spl[0].Substring(5).Trim(), out var level) && level > 0) {
                                return new GroupRule {
                                    Operator = equationNoBreadCrumbs.Contains("!=") || equationNoBreadCrumbs.Contains("<>") ? GroupLogicOp.None : GroupLogicOp.All,
                                    TestType = GroupTestType.Group,
                                    Index = level - 1,
                                    ExpectedValue = spl[1]
                                };
                            } else {
                                var groupRule = new GroupRule(spl[0], spl[1], -1);

                                if (equationNoBreadCrumbs.Contains("!=") || equationNoBreadCrumbs.Contains("<>")) {
                                    groupRule.Operator = GroupLogicOp.None;
                                }

                                return groupRule;
                            }
                        }
                        // Else return null, as at this point we've got something weird
                    }
                }
            } catch { }
            return null;
        }
    }
}
