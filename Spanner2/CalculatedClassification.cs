using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Spanner2;

/// <summary>
/// A classification that a user writes as a formula, EG:
/// "Own Brand" if is own brand; else "Other"
///
/// Each group has a value, then if, then a rule, and the first rule that a
/// product meets chooses the value. The rule is read by
/// GroupRuleFunctions.MakeRuleFromDescription.
/// </summary>
public class CalculatedClassification
{
    /// <summary>The classification name. It is the column heading.</summary>
    public string Name { get; }

    /// <summary>The formula as it was written, trimmed.</summary>
    public string Formula { get; }

    /// <summary>
    /// The error in the formula. null if the formula is good.
    /// </summary>
    public string Error { get; private set; }

    public bool IsValid => Error == null;

    /// <summary>
    /// Value and rule in each group. The rules are tried in order.
    /// </summary>
    public List<(string Value, GroupRule Rule)> Cases { get; } = new();

    /// <summary>The last part of the formula, value for a product that no rule
    /// has caught. It is empty when the formula has no last part.</summary>
    public string Default { get; private set; } = string.Empty;

    /// <summary>
    /// The classification name and the formula.
    ///
    /// A wrong formula keeps its message in Error, no exception.
    ///
    /// The brackets and quote marks are checked first, and the formula is
    /// only split at a ';' that is in neither.
    /// </summary>
    public CalculatedClassification(string name, string formula)
    {
        Name = name ?? string.Empty;
        Formula = (formula ?? string.Empty).Trim();

        Error = Read();

        // A formula that fails part way may already have added cases, so they are dropped here and
        // a bad classification never matches any product.
        if (Error != null)
        {
            Cases.Clear();
            Default = string.Empty;
        }
    }

    /// <summary>
    /// Reads the formula into Cases and Default. null if it is good, a
    /// message if it is not.
    /// </summary>
    private string Read()
    {
        if (Formula.Length == 0)
        {
            return "No formula";
        }

        // The mask is true at each position outside brackets and quotes, and null when they do not
        // pair up, so a ';' inside a quoted value or a bracketed rule never splits the formula.
        var mask = GroupRuleFunctions.TopLevelMask(Formula);
        if (mask == null)
        {
            return "Brackets or quotes do not match";
        }

        /* Split at the breaks ";" that are at the outside of the formula. */
        var parts = new List<string>();
        int start = 0;
        // The loop runs one past the end so the last part is added without a closing ';'. EG: "A"
        // if x; else "B" gives two parts.
        for (int i = 0; i <= Formula.Length; i ++)
        {
            if (i >= Formula.Length || (mask[i] == true && Formula[i] == ';'))
            {
                var part = Formula.Substring(start, i - start).Trim();
                // Empty parts are skipped, so ";;" or a trailing ';' does not count as a part.
                if (part.Length > 0)
                {
                    parts.Add(part);
                }
                start = i + 1;
            }
        }

        // A formula of only ';' and spaces trims to nothing and is caught here, not by the length
        // check above.
        if (parts.Count == 0)
        {
            return "No formula";
        }

        bool sawElse = false;

        foreach (var part in parts)
        {
            // Any part after an else is an error, so else can only be the last part.
            if (sawElse == true)
            {
                return "else must be the last part";
            }

            if (IsElse(part) == true)
            {
                // The 4 is the length of "else"; IsElse has already checked that the word stands
                // alone.
                var valueText = part.Substring(4).Trim();
                if (valueText.Length > 0
                    && valueText[0] == '"')
                {
                    // A quoted default must end at its closing quote, so nothing may follow it.
                    if (ReadQuoted(valueText, out string value, out int end) == false
                        || valueText.Substring(end).Trim().Length > 0)
                    {
                        return "After else, write the value in quotes: else \"Other\"";
                    }

                    Default = value;
                }
                else
                {
                    // An unquoted default may hold no quote mark at all, so a stray quote is never
                    // read into the value.
                    if (valueText.Contains('"') == true)
                    {
                        return "After else, write the value in quotes: else \"Other\"";
                    }
                    Default = valueText;
                }
                sawElse = true;
            }
            else
            {
                if (part[0] != '"'
                    || ReadQuoted(part, out string value, out int end) == false)
                {
                    return "Each part is written \"value\" if rule: " + part;
                }

                var rest = part.Substring(end).TrimStart();
                // if must be followed by a space, '(' or '[', so a word that only starts with "if"
                // is not taken for the keyword.
                if (rest.StartsWith("if ", StringComparison.Ordinal) == false
                    && rest.StartsWith("if(", StringComparison.Ordinal) == false
                    && rest.StartsWith("if[", StringComparison.Ordinal) == false)
                {
                    return "Each part is written \"value\" if rule: " + part;
                }

                // Substring(2) drops the "if" and keeps the bracket, if any, as part of the rule.
                var ruleText = rest.Substring(2).Trim();
                GroupRule rule = GroupRuleFunctions.MakeRuleFromDescription(ruleText);
                if (rule == null)
                {
                    return "Rule not understood: " + ruleText;
                }

                Cases.Add((value, rule));
            }
        }

        /* The classification must not test its own column. */
        if (Headings().Contains(Name, StringComparer.Ordinal))
        {
            return "The formula tests " + Name + " itself";
        }

        return null;
    }

    /// <summary>
    /// True when a part is an else part. else must be a word of its own,
    /// followed by white space, a quote mark or nothing.
    /// </summary>
    private static bool IsElse(string part)
    {
        // "elsewhere" is not an else part, while "else", "else x" and "else\"x\"" are.
        return part.StartsWith("else", StringComparison.Ordinal)
            && (part.Length == 4 || char.IsWhiteSpace(part[4]) == true || part[4] == '"');
    }

    /// <summary>
    /// Reads a value in quote marks at the start of text. Two quote marks in
    /// the middle are one quote mark in the value. end is the position after
    /// the closing quote mark.
    /// </summary>
    private static bool ReadQuoted(string text, out string value, out int end)
    {
        value = string.Empty;
        end = 0;

        // Two characters is the least a quoted value can take: the two quote marks around an empty
        // value.
        if (text.Length < 2 || text[0] != '"')
        {
            return false;
        }

        var buffer = new StringBuilder();
        for (int i = 1; i < text.Length; i ++)
        {
            if (text[i] != '"')
            {
                buffer.Append(text[i]);
                continue;
            }

            // A doubled quote mark is one quote in the value. EG: "a""b" reads as a"b with end 6.
            if (i + 1 < text.Length && text[i + 1] == '"')
            {
                buffer.Append('"');
                i ++;
                continue;
            }

            value = buffer.ToString();
            end = i + 1;
            return true;
        }

        // No closing quote mark was found, so the value is not read.
        return false;
    }

    // --------------------------------------------------------------
    // Reading the formula for one product.
    // --------------------------------------------------------------

    /// <summary>
    /// The value for one product. The value of the first rule that the
    /// product passes, or Default.
    /// </summary>
    public string ValueFor(ProductObj product)
    {
        foreach (var (value, rule) in Cases)
        {
            // Order matters: a product meeting two rules gets the value of the first.
            if (rule.Evaluate(product) == true)
            {
                return value;
            }
        }

        // With no else part this is empty, so an unmatched product gets an empty value.
        return Default;
    }

    /// <summary>
    /// Every property that a rule in the formula reads, without repeats, as
    /// they are written.
    /// </summary>
    public List<string> Headings()
    {
        // Distinct uses the default string comparison, so headings differing only in case are both
        // kept.
        return Cases
            .SelectMany(c => c.Rule.Headings())
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// The formula that was written, in the form the code makes it in, with
    /// the rules turned back into readable descriptions by RuleDescription.
    /// The formula as written when it is not good.
    /// </summary>
    public string StandardFormula
    {
        get
        {
            if (IsValid == false)
            {
                return Formula;
            }

            var parts = Cases
                .Select(c => GroupRuleFunctions.FormatValue(c.Value)
                    + " if " + GroupRuleFunctions.StripOuterParens(c.Rule.RuleDescription))
                .ToList();
            // The else part is always added, so a formula without one comes back with an else of
            // the empty value.
            parts.Add("else " + GroupRuleFunctions.FormatValue(Default));

            return string.Join("; ", parts);
        }
    }

    /// <summary>
    /// Classification name and formula, the way it is stored in the program
    /// for a planogram. The name goes first.
    /// </summary>
    public string SettingsString
    {
        get
        {
            // A '|' in the name or formula is written as <pipe>, so the first '|' always separates
            // the two.
            return Name.Replace("|", "<pipe>") + "|" + Formula.Replace("|", "<pipe>");
        }
    }

    /// <summary>
    /// Classification name and formula read back from a settings string.
    /// null if the string does not hold one.
    /// </summary>
    public static CalculatedClassification FromSettingsString(string settingsString)
    {
        if (string.IsNullOrEmpty(settingsString))
        {
            return null;
        }

        int i = settingsString.IndexOf('|');
        // A string with no '|' or with an empty name before it holds no classification.
        if (i <= 0)
        {
            return null;
        }

        string name = settingsString.Substring(0, i).Replace("<pipe>", "|");
        string formula = settingsString.Substring(i + 1).Replace("<pipe>", "|").Trim();

        if (name.Length == 0 || formula.Length == 0)
        {
            return null;
        }

        return new CalculatedClassification(name, formula);
    }

    /// <summary>
    /// The formula renamed, from oldHeading to newHeading wherever a rule
    /// reads it. The formula comes back from the rules through
    /// StandardFormula. When the formula is not good it is left as it is.
    /// </summary>
    public CalculatedClassification WithHeadingRenamed(string oldHeading, string newHeading)
    {
        // A null newHeading or an unchanged name leaves the classification as it is.
        if (string.IsNullOrEmpty(oldHeading) || oldHeading == newHeading || newHeading == null)
        {
            return this;
        }

        // The classification's own name is renamed too when it is the old heading.
        var name = Name == oldHeading ? newHeading : Name;
        var formula = Formula;

        if (IsValid == true && Headings().Contains(oldHeading, StringComparer.Ordinal) == true)
        {
            // A fresh copy is parsed so that RenameHeading changes its rules and not the rules of
            // this instance.
            var calculation = new CalculatedClassification(Name, Formula);
            foreach (var (_, rule) in calculation.Cases)
            {
                rule.RenameHeading(oldHeading, newHeading);
            }
            formula = calculation.StandardFormula;
        }

        // A new instance is only made when something changed, so callers can compare by reference.
        if (name != Name || formula != Formula)
        {
            return new CalculatedClassification(name, formula);
        }

        return this;
    }

    /// <summary>
    /// The settings strings with a heading renamed in any calculated
    /// classification that reads it.
    /// </summary>
    public static List<string> RenameHeading(IEnumerable<string> settingsStrings,
                                             string oldHeading,
                                             string newHeading)
    {
        return settingsStrings
            .Select(s =>
            {
                var calculation = FromSettingsString(s);
                // Strings that do not parse are kept unchanged, not dropped.
                return calculation == null ? s : calculation.WithHeadingRenamed(oldHeading, newHeading).SettingsString;
            })
            .ToList();
    }

    /// <summary>
    /// The settings strings without the calculated classification of that
    /// name.
    /// </summary>
    public static List<string> RemoveHeading(IEnumerable<string> settingsStrings, string heading)
    {
        return settingsStrings
            .Where(s =>
            {
                var calculation = FromSettingsString(s);
                // Strings that do not parse have a null name here, so they are always kept.
                return calculation?.Name != heading;
            })
            .ToList();
    }

    // --------------------------------------------------------------
    // Working out the order to calculate calculated classifications in.
    // --------------------------------------------------------------

    /// <summary>
    /// The calculated classifications in the order they can be calculated,
    /// with any left over reported. A formula that tests the output of
    /// another formula is calculated after it.
    /// </summary>
    public static List<CalculatedClassification> CalculationOrder(IEnumerable<CalculatedClassification> calculated,
                                                                  out List<CalculatedClassification> circular)
    {
        // Bad formulas are left out, and are in neither the ordered list nor circular.
        var remaining = calculated
            .Where(c => c != null && c.IsValid == true)
            .ToList();

        var ordered = new List<CalculatedClassification>();
        // Only headings that name another calculated classification count as dependencies; any
        // other heading is a plain property.
        var names = new HashSet<string>(remaining.Select(c => c.Name), StringComparer.Ordinal);
        var done = new HashSet<string>(StringComparer.Ordinal);

        while (remaining.Count > 0)
        {
            bool progressed = false;

            // A copy is walked because items are removed from remaining during the loop; one pass
            // can place several, including ones freed earlier in the same pass.
            foreach (var calculation in remaining.ToList())
            {
                bool dependsOnPending = calculation.Headings()
                    .Any(h => names.Contains(h) == true && done.Contains(h) == false);

                if (dependsOnPending == false)
                {
                    ordered.Add(calculation);
                    done.Add(calculation.Name);
                    remaining.Remove(calculation);
                    progressed = true;
                }
            }

            // A pass with no progress means each left over formula waits on another left over one,
            // so they are returned as circular.
            if (progressed == false)
            {
                break;
            }
        }

        circular = remaining;
        return ordered;
    }
}
