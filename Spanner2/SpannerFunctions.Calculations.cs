/*
 * Splits infix formula strings into nested [left, operator, right] lists and checks the resulting
 * trees. It orders calculated measures by dependency, either tolerantly for a document or strictly
 * for a measure list, which it then checks and compiles. It also holds text and barcode helpers:
 * an email check, entity and character clean-up, pulling a barcode out of a description, and
 * turning a spaced or fixed-width IRI code into a UPC/EAN with its check digit. Finally it builds
 * the default measure sets, some of which carry formula text that must be parsed before the strict
 * dependency builder accepts them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Microsoft.Graph.Models;
using System.Collections.ObjectModel;

namespace Spanner2
{
    public static partial class SpannerFunctions
    {
        

        /// <summary>
        /// Walks a parse tree recursively and returns true when it is unusable. Only a string leaf,
        /// or a List&lt;object&gt; whose every child passes, gives false; null and every other type
        /// give true.
        /// </summary>
        static bool TreeError(object calcTree)
        {
            if (calcTree == null) return true;
            // A boxed true marks an error. Any other bool, including false, falls through to the
            // final return true.
            if (calcTree is bool && (bool)calcTree) return true;
            if (calcTree is string) return false;
            if (calcTree is List<object>)
            {
                // One null or failing child anywhere makes the whole tree fail, whatever its
                // depth.
                if (((List<object>)calcTree).Any(fn => fn == null)) return true;
                if (((List<object>)calcTree).Any(fn => TreeError(fn))) return true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A string counts as irreducible when it has no brackets and none of the operator
        /// characters, so it can be used as a leaf as it stands. An empty string gives true, and
        /// "-3" gives false because '-' is an operator.
        /// </summary>
        public static bool Irreducible(string calcString)
        {
            if (calcString.Contains("(")) return false;
            if (calcString.Contains(")")) return false;

            // This set matches the operator set in CalculationSplit. Keep the two the same, or
            // CalculationSplit may produce segments that Irreducible treats inconsistently.
            char[] operators = new char[]
            {'+', '-', '/', '*', '^',
                       '?', '=', '≠', ':', '>', '<', '≥', '≤'
            };
            if (calcString.Any(fn => operators.Contains(fn))) return false;
            return true;
        }

        /// <summary>
        /// Splits one level of an infix formula. It returns a single string for a leaf, a
        /// three-item list [left, operator, right], or null when the text cannot be split. The text
        /// is first broken into alternating segments and connectors, and a split operator is then
        /// chosen by precedence. Halves from a two-segment split are split again recursively, but
        /// halves from a longer split are returned as strings for the caller to split further.
        /// </summary>
        public static object CalculationSplit(string calcString)
        {
            if (string.IsNullOrEmpty(calcString)) return null;
            char[] operators = new char[]
            {'+', '-', '/', '*', '^',
                       '?', '=', '≠', ':', '>', '<', '≥', '≤'
            };
            char[] comparators = new char[]
            {
                        '=', '≠', '>', '<', '≥', '≤'
            };
            List<string> segments = new List<string>();
            List<char> connectors = new List<char>();
            int i = 0;
            // Each pass of the loop reads one token: a bracketed group, a single operator
            // character, a number, or a variable name.
            while (i < calcString.Length)
            {
                // A bracketed group becomes one segment without its outer brackets. Inner brackets
                // are kept for the recursive call to handle.
                if (calcString[i] == '(')
                {
                    // extract the bracketed string
                    int depth = 1;
                    i++;
                    int start1 = i;
                    // On exit, i sits one past the matching ')'. For "(a+(b))c", depth goes
                    // 1→2→1→0 and the segment is "a+(b)".
                    while (i < calcString.Length && depth > 0)
                    {
                        if (calcString[i] == '(') depth++;
                        else if (calcString[i] == ')') depth--;
                        i++;
                    }
                    // If the text ends before the brackets close, the whole split fails with null.
                    if (depth > 0) return null;
                    // The -1 drops the closing bracket, because i has already moved past it.
                    segments.Add(calcString.Substring(start1, i - start1 - 1));
                    // Empty brackets "()" also fail.
                    if (segments.Last() == string.Empty) return null;
                }
                else if (operators.Contains(calcString[i]))
                {
                    // extract an operator
                    connectors.Add(calcString[i]);
                    // Two operators in a row add two connectors with no segment between them. The
                    // count check below then rejects the string.
                    i++;
                }
                else if (char.IsDigit(calcString[i]))
                {
                    // extract a value
                    int start2 = i;
                    while (i < calcString.Length && (char.IsDigit(calcString[i]) || calcString[i] == '.')) i++;
                    // The run holds only digits and dots, so "1.2.3" fails the invariant-culture
                    // parse and the whole split returns null. A valid number is kept as its
                    // original text.
                    string x = calcString.Substring(start2, i - start2);
                    double y;
                    if (double.TryParse(x, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out y))
                        segments.Add(x);
                    else return null;
                }
                else
                {
                    // extract a variable
                    int start3 = i;
                    while (i < calcString.Length && !operators.Contains(calcString[i])) i++;
                    // A variable runs up to the next operator, so spaces and any other
                    // non-operator characters stay inside the segment.
                    segments.Add(calcString.Substring(start3, i - start3));
                }
            }
            // the number of segments should always be equal to the number of connectors + 1.
            if (segments.Count == (connectors.Count) + 1)
            {
                // if there is only one segment, that's it
                if (segments.Count == 1)
                {
                    // Example: "(a+b)" yields the single segment "a+b", which is split again into
                    // ["a","+","b"].
                    if (Irreducible(segments[0])) return segments[0];
                    // If one segment equals the whole input, splitting made no progress. Returning
                    // null here stops infinite recursion, as with "a(b".
                    if (segments[0] == calcString) return null;
                    return CalculationSplit(segments[0]);
                }
                else if (segments.Count == 2)
                {
                    // Example: "(a+b)*c" gives [["a","+","b"], "*", "c"]. Each side is either a
                    // leaf string or the result of a recursive split.
                    return new List<object>
                    {
                        (Irreducible(segments[0])) ? segments[0] : CalculationSplit(segments[0]),
                        connectors[0].ToString(),
                        (Irreducible(segments[1])) ? segments[1] : CalculationSplit(segments[1])
                    };
                }
                else
                {
                    // we are looking for the combination operator; if there is a ternary :/?, then that's it
                    // otherwise if there is comparator =/>/</ ≠/≥/≤, then that's it
                    // otherwise if there is a +/-, then that's it
                    // otherwise if there is x/, then that's it
                    // otherwise if there is a ^, then that's it
                    int calcOpIndex = -1;
                    // IndexOf returns the first ':' and the first '?', whatever the variable names
                    // suggest. For "x>0?a:b" the split is at ':', giving "x>0?a", ":", "b".
                    int lastColon = connectors.IndexOf(':');
                    int lastQuestion = connectors.IndexOf('?');
                    if (lastColon > -1) calcOpIndex = lastColon;
                    else if (lastQuestion > -1) calcOpIndex = lastQuestion;
                    else if (comparators.Any(fn => connectors.IndexOf(fn) > -1)) calcOpIndex = comparators.Select(fn => connectors.IndexOf(fn)).Where(fn => fn > -1).Max();
                    else
                    {
                        // '+' and '-' share a precedence level, so the rightmost of either is
                        // used. This gives left-to-right grouping for the additive operators.
                        int lastPlusMinus = connectors.LastIndexOf('+');
                        int lastMinus = connectors.LastIndexOf('-');
                        // Among + and - the last occurrence is used. "a-b+c-d"
                        // splits at the final '-', giving "a-b+c" and "d".
                        if (lastPlusMinus > -1 || lastMinus > -1) calcOpIndex = Math.Max(lastPlusMinus, lastMinus);
                        else
                        {
                            // '*' and '/' are also grouped left to right by taking the rightmost
                            // of either. They are checked only when there are no additive
                            // connectors.
                            int lastProduct = connectors.LastIndexOf('*');
                            int lastDivide = connectors.LastIndexOf('/');
                            if (lastProduct > -1 || lastDivide > -1) calcOpIndex = Math.Max(lastProduct, lastDivide);
                            else
                            {
                                // '^' splits at its first occurrence, so "a^b^c" becomes "a", "^",
                                // "b^c", which groups to the right.
                                int lastCaret = connectors.IndexOf('^');
                                if (lastCaret > -1) calcOpIndex = lastCaret;
                                else
                                {
                                    // Comparators are already chosen above whenever one exists,
                                    // before any additive, multiplicative or '^' connector. Among
                                    // them the latest first occurrence is the split point.
                                    if (comparators.Any(fn => connectors.IndexOf(fn) > -1)) calcOpIndex = comparators.Select(fn => connectors.IndexOf(fn)).Where(fn => fn > -1).Max();
                                }
                            }
                        }
                    }
                    // A split index of -1 means no known connector was found, and the split
                    // returns null.
                    if (calcOpIndex > -1)
                    {

                        // now we have the split index, so all things before the split index go into one string, and after, into another
                        List<string> firstString = new List<string>();
                        List<string> secondString = new List<string>();
                        // Segments up to and including the split index make up the left text, and
                        // the rest make up the right text. The connectors between them are put
                        // back in order.
                        for (int j = 0; j < segments.Count; j++)
                        {
                            if (j <= calcOpIndex)
                            {
                                if (Irreducible(segments[j]))
                                {
                                    firstString.Add(segments[j]);
                                }
                                else
                                {
                                    // A segment that came from brackets is wrapped in brackets
                                    // again. Without this, "(a+b)*c*d" would be rebuilt as "a+b*c"
                                    // and its grouping would change.
                                    firstString.Add("(" + segments[j] + ")");
                                }
                            }
                            else
                            {
                                if (Irreducible(segments[j]))
                                {
                                    secondString.Add(segments[j]);
                                }
                                else
                                {
                                    secondString.Add("(" + segments[j] + ")");
                                }
                            }
                            // Connector j sits between segment j and segment j+1. It goes to the
                            // left text when j is below the split index and to the right text when
                            // j is above it. The connector at the split index itself becomes the
                            // middle item.
                            if (j < calcOpIndex)
                            {
                                firstString.Add(connectors[j].ToString());
                            }
                            else if (j > calcOpIndex && j < connectors.Count)
                            {
                                secondString.Add(connectors[j].ToString());
                            }
                        }
                        // Example: "a*b+c*d" has connectors *,+,*, splits at index 1, and returns
                        // ["a*b", "+", "c*d"] as unsplit strings.
                        return new List<object>
                            {
                                string.Concat(firstString),
                                connectors[calcOpIndex].ToString(),
                                string.Concat(secondString)
                            };
                    }
                    else return null;
                }
            }
            else return null;
        }
        /// <summary>
        /// Rebuilds the links between a document's calculated measures and gives each one a
        /// dependancyLevel. A level is 0 when the measure needs nothing, or one more than the
        /// highest level among the measures it reads. Codes are matched without regard to case, and
        /// references to unknown codes are ignored. A measure caught in a cycle keeps level -1.
        /// </summary>
        public static void MakeCalculatedMeasuresDependancies(DocumentObj document)
        {
            // reset the depandants
            foreach (CalculatedMeasureObj measure in document.CalculatedMeasures)
            {
                // All dependant lists are cleared before any are refilled. The loop below adds
                // entries to other measures' lists, so clearing inside that loop would erase links
                // already recorded.
                measure.depandants.Clear();
            }

            // make the dependancies and dependants for each calculated measure
            foreach (CalculatedMeasureObj measure in document.CalculatedMeasures)
            {
                measure.dependancies.Clear();
                // The formula is parsed only when no calculation is stored yet, so an existing
                // calculation is reused rather than parsed again.
                if (measure.calculation == null && !string.IsNullOrEmpty(measure.Formula))
                {
                    measure.calculation = SpannerFunctions.ParseCalculation(measure.Formula);
                }
                if (measure.calculation != null)
                {
                    foreach (var calcStep in measure.calculation)
                    {
                        // Only steps whose first item is GET or one of the operators carry a
                        // measure code in their second item. Every other step type is ignored.
                        switch (calcStep.Item1)
                        {
                            case "GET":
                            case "*":
                            case "+":
                            case "-":
                            case "/":
                            case ":":
                            case "<":
                            case "=":
                            case ">":
                            case "?":
                            case "^":
                            case "≠":
                            case "≤":
                            case "≥":
                                // we are adding a measure to the measure.dependancies from Item2
                                if (!string.IsNullOrEmpty(calcStep.Item2))
                                {
                                    // A matching measure gets a two-way link: its code goes into
                                    // this measure's dependancies, and this measure's code goes
                                    // into its dependants.
                                    CalculatedMeasureObj measureFind = document.CalculatedMeasures
                                        .FirstOrDefault(fn => string.Equals(fn.Code, calcStep.Item2, StringComparison.InvariantCultureIgnoreCase));
                                    if (measureFind != null)
                                    {
                                        if (!measure.dependancies.Contains(calcStep.Item2)) measure.dependancies.Add(calcStep.Item2);
                                        if (!measureFind.depandants.Contains(measure.Code)) measureFind.depandants.Add(measure.Code);
                                    }
                                }
                                break;
                        }
                    }
                }
                // A level of -1 means the measure still waits for all its dependencies to get a
                // level.
                if (measure.dependancies.Count == 0) measure.dependancyLevel = 0;
                else measure.dependancyLevel = -1;
            }
            int counter = -1;

            // Passes repeat while the last pass assigned at least one level. A pass that assigns
            // none means the remaining measures form or depend on a cycle, so the loop ends and
            // they stay at -1.
            while (counter != 0 && document.CalculatedMeasures.Any(fn => fn.dependancyLevel == -1))
            {
                // The Where filter is evaluated lazily while it is being enumerated. A level set
                // earlier in a pass can therefore let a later measure in the list qualify in the
                // same pass.
                counter = 0;
                // we either have some measures that have dependancies but not got a level, and/or not all the measures have got a level
                // so we can work out the dependants of the ones that have no dependancies, 
                // which is the measures with a levl
                foreach (CalculatedMeasureObj measure in document.CalculatedMeasures.Where(f1 => f1.dependancyLevel == -1
                        && f1.dependancies.All(f2 => document.CalculatedMeasures.Any(f3 => string.Equals(f3.Code, f2, StringComparison.InvariantCultureIgnoreCase) && f3.dependancyLevel > -1))))
                {
                    // Every code in dependancies was added only after a match was found, so First
                    // always finds it. Example: A has level 0 and B has level 1, so C, which
                    // depends on both, gets level 2.
                    int level = measure.dependancies.Max(f1 => document.CalculatedMeasures.First(f2 => string.Equals(f2.Code, f1, StringComparison.InvariantCultureIgnoreCase)).dependancyLevel);
                    measure.dependancyLevel = level + 1;
                    counter++;
                }
            }
        }

        public static bool IsValidEmail(string email)
        {
            string trimmedEmail = email.Trim();

            if (trimmedEmail.EndsWith(".")) {
                return false;
            }


            try
            {
                // MailAddress throws on text it cannot parse. The catch turns that into false.
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == trimmedEmail;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decodes common HTML entities and repairs a few characters mangled by encoding, using
        /// ordered replacements that ignore case. It then removes every line break, so the result
        /// is a single line. Null or empty input gives string.Empty.
        /// </summary>
        public static string CleanWebString(string unclean)
        {
            // The Ã/â/Â pairs are UTF-8 bytes of accented letters, an apostrophe and the pound
            // sign that were read as single-byte text. They are mapped back before the entity
            // replacements. The _x000D_ token is removed along with literal carriage returns and
            // newlines.
            if (!string.IsNullOrEmpty(unclean))
            {
                // "&amp;" is decoded first, so "&amp;lt;" becomes "&lt;" and then "<". Text
                // escaped twice is therefore decoded twice.
                return unclean
                    .Replace("&amp;", "&", StringComparison.OrdinalIgnoreCase)

                    .Replace("Ã¼", "ü", StringComparison.OrdinalIgnoreCase)
                    .Replace("Ã©", "é", StringComparison.OrdinalIgnoreCase)
                    .Replace("Ã¨", "è", StringComparison.OrdinalIgnoreCase)
                    .Replace("â€™", "'", StringComparison.OrdinalIgnoreCase)
                    .Replace("Â£", "£", StringComparison.OrdinalIgnoreCase)

                    .Replace("&lt;", "<", StringComparison.OrdinalIgnoreCase)
                    .Replace("&gt;", ">", StringComparison.OrdinalIgnoreCase)
                    .Replace("&quot;", '"'.ToString(), StringComparison.OrdinalIgnoreCase)
                    .Replace("&apos;", "'", StringComparison.OrdinalIgnoreCase)
                    .Replace("&cent;", "¢", StringComparison.OrdinalIgnoreCase)
                    .Replace("&pound;", "£", StringComparison.OrdinalIgnoreCase)
                    .Replace("&yen;", "¥", StringComparison.OrdinalIgnoreCase)
                    .Replace("&euro;", "€", StringComparison.OrdinalIgnoreCase)
                    .Replace("&copy;", "©", StringComparison.OrdinalIgnoreCase)
                    .Replace("&reg;", "®", StringComparison.OrdinalIgnoreCase)
                    .Replace("_x000D_", "", StringComparison.OrdinalIgnoreCase)
                    .Replace('\n'.ToString(), "") // remove newline characters
                    .Replace('\r'.ToString(), "") // remove carriage return characters
                    ;
            }
            return string.Empty;
        }

        /// <summary>
        /// Splits the text into runs of consecutive digits and returns the first run of exactly 13
        /// digits. If there is none, it returns the first run of exactly 8 digits. If neither
        /// exists, it returns the original text. Example: "Cola 500ml 5012345678900" has the runs
        /// "500" and "5012345678900", so it returns the second.
        /// </summary>
        public static string BarcodeInDescription(string name)
        {
            // if there is an embedded number that looks like a barcode, return it

            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            // ccc is the run being filled and cg holds every run. A run of 14 digits matches
            // neither size.
            List<char> ccc = new List<char>();
            List<List<char>> cg = new List<List<char>> { ccc };

            for (int i = 0; i < name.Length; i++)
            {
                if (char.IsDigit(name[i]))
                {
                    ccc.Add(name[i]);
                }
                else
                {
                    // A new run starts only at the first non-digit after a digit. Runs of letters
                    // or spaces therefore never create empty groups between digit runs.
                    if (i > 0 && char.IsDigit(name[i-1]))
                    {
                        ccc = new List<char>();
                        cg.Add(ccc);
                    }
                }
            }
            List<char> ccg = cg.FirstOrDefault(cg => cg.Count == 13);
            if (ccg != null) return new string(ccg.ToArray()); 
            List<char> ccg8 = cg.FirstOrDefault(cg => cg.Count == 8);
            if (ccg8 != null) return new string(ccg8.ToArray()); 
            // When no barcode-sized run is found, the whole input comes back unchanged rather than
            // empty.
            return name;

        }

        /// <summary>
        /// Builds a digit code with a check digit from an IRI code. The code arrives as fixed 20
        /// characters, fixed 16 characters, or space-separated pieces. It reads a 2-digit category,
        /// a 5-digit package structure and a 5-digit identifier. A package structure of "00001"
        /// gives category+identifier, and category "27" has its own short forms. All other codes
        /// give category+package+identifier, a 12-digit body plus a check digit.
        /// </summary>
        public static string IRI2UPC(string iriMedium)
        {
            string category;
            string packagestructure;
            string uniqueIdentifier;

            if (!string.IsNullOrEmpty(iriMedium) && iriMedium.Length == 20)
            {
                // In the 20-character form, spaces count as zeros. Characters 4-5, 9-13 and 15-19
                // are read, and the characters between them are skipped.
                var iriString = iriMedium.Replace(" ", "0");
                category = iriString.Substring(4, 2);
                packagestructure = iriString.Substring(9, 5);
                uniqueIdentifier = iriString.Substring(15, 5);
                
                // Example: category "50" and identifier "67890" give "5067890" plus its check
                // digit, an 8-digit result.
                if(packagestructure == "00001")
                {
                    return category + uniqueIdentifier + CheckDigit(category + uniqueIdentifier).ToString();
                }
                else
                {
                    // For category "27", structures "00421" and "00427" replace the category with
                    // "21" or "27". Any other structure keeps only its last digit, after a leading
                    // "0".
                    if (category == "27")
                    {
                        if (packagestructure == "00421")
                        {
                            return "21" + uniqueIdentifier + CheckDigit("21" + uniqueIdentifier).ToString();
                        }
                        else if (packagestructure == "00427")
                        {
                            return "27" + uniqueIdentifier + CheckDigit("27" + uniqueIdentifier).ToString();
                        }
                        return "0"+ packagestructure.Substring(4,1) + uniqueIdentifier + CheckDigit("0"+ packagestructure.Substring(4,1) + uniqueIdentifier).ToString();
                    }
                    else
                    {
                        // Example: category "50", package "12345" and identifier "67890" give the
                        // body "501234567890", which has check digit 0, so the result is
                        // "5012345678900".
                        return category + packagestructure + uniqueIdentifier + CheckDigit(category + packagestructure +uniqueIdentifier).ToString();
                    }
                }
            }
            else if(!string.IsNullOrEmpty(iriMedium) && iriMedium.Length == 16)
            {
                // The 16-character form holds the same fields shifted four places to the left:
                // 0-1, 5-9 and 11-15. It applies the same rules, but spaces are not replaced here.
                category = iriMedium.Substring(0, 2);
                packagestructure = iriMedium.Substring(5, 5);
                uniqueIdentifier = iriMedium.Substring(11, 5);

                if(packagestructure == "00001")
                {
                    return category + uniqueIdentifier + CheckDigit(category + uniqueIdentifier).ToString();
                }
                else
                {
                    if (category == "27")
                    {
                        if (packagestructure == "00421")
                        {
                            return "21" + uniqueIdentifier + CheckDigit("21" + uniqueIdentifier).ToString();
                        }
                        else if (packagestructure == "00427")
                        {
                            return "27" + uniqueIdentifier + CheckDigit("27" + uniqueIdentifier).ToString();
                        }
                        return "0"+ packagestructure.Substring(4,1) + uniqueIdentifier + CheckDigit("0"+ packagestructure.Substring(4,1) + uniqueIdentifier).ToString();
                    }
                    else
                    {
                        return category + packagestructure + uniqueIdentifier + CheckDigit(category + packagestructure +uniqueIdentifier).ToString();
                    }
                }
            }
            else
            {
                // handle spaces
                var bits = iriMedium.Split(" ", StringSplitOptions.None).Where(s => s.Length > 0).ToList();

                // The last piece is the identifier, the second-to-last is the package structure,
                // and the fourth-from-last is the category. The third-from-last piece is not used.
                // Example: "1 50 9 1234 6789" gives "50", "01234" and "06789".
                if(bits.Count >= 4)
                {
                    var uid = bits.Last();
                    // "00000".Substring(len) supplies the 5-len missing zeros. Longer pieces are
                    // left as they are.
                    if (uid.Length < 5) uid = "00000".Substring(uid.Length) + uid;
                    var packstr = bits[bits.Count - 2];
                    if (packstr.Length < 5) packstr = "00000".Substring(packstr.Length) + packstr;
                    // The category is padded to two digits, and if it is longer only its last two
                    // characters are kept.
                    var catgid = bits[bits.Count - 4];
                    if (catgid.Length < 2) catgid = "00".Substring(catgid.Length) + catgid;
                    else if(catgid.Length > 2) catgid = catgid.Substring(catgid.Length - 2);
                    

                    if(packstr =="00001")
                    {
                        return catgid + uid + CheckDigit(catgid + uid).ToString();        
                    }
                    else
                    {
                        if (catgid == "27")
                        {
                            if (packstr == "00421")
                            {
                                return "21" + uid + CheckDigit("21" + uid).ToString();
                            }
                            else if (packstr == "00427")
                            {
                                return "27" + uid + CheckDigit("27" + uid).ToString();
                            }
                            return "0"+ packstr.Substring(4,1) + uid + CheckDigit("0"+ packstr.Substring(4,1) + uid).ToString();
                        }
                        else
                        {
                            return catgid + packstr + uid + CheckDigit(catgid + packstr + uid).ToString();
                        }
                    }
                }
                else
                {
                    // With fewer than four pieces, the input is returned unchanged.
                    return iriMedium;
                }   
            }
        }

        /// <summary>
        /// Computes a GS1-style check digit. Digits are weighted 3,1,3,1… starting from the
        /// rightmost digit, and the result is the amount that brings the total up to the next
        /// multiple of 10. It returns -1 for null, empty or any non-digit text.
        /// </summary>
        public static int CheckDigit(string upc)
        {
            if (!string.IsNullOrEmpty(upc))
            {
                if (upc.All(ch => ch >= '0' && ch <= '9'))
                {
                    int ttl = 0;
                    int mult = 3;
                    for (int j = upc.Length - 1; j >= 0; j--)
                    {
                        ttl += (((int)upc[j]) - 48) * mult;
                        if (mult == 3) mult = 1; else mult = 3;
                    }
                    // This equals 10 - ttl % 10. Example: ttl 57 gives 60-57 = 3. A total that is
                    // already a multiple of 10, such as 90, gives 10, which becomes 0.
                    int check = 10 * (1 + ttl / 10) - ttl;
                    if (check == 10) check = 0;
                    return check;
                }
            }
            return -1;
        }


        /// <summary>
        /// Strictly builds dependency links and levels for a list of measures, then compiles every
        /// measure's routine. Code matching is case-sensitive, and the "time" reference is skipped.
        /// Any other code that names no measure in the list makes it return false at once, with the
        /// links only partly rebuilt. It returns false when the final MeasuresOK check fails, and
        /// true after everything is compiled.
        /// </summary>
        public static bool MakeCalculationDependancies(List<MeasureObj> measures)
        {
            // reset the depandants
            foreach (MeasureObj measure in measures)
            {
                // As in MakeCalculatedMeasuresDependancies, all dependant lists are cleared before
                // the loop that adds entries to other measures' lists.
                measure.depandants.Clear();
            }

            // make the dependancies and dependants for each measure
            foreach (MeasureObj measure in measures)
            {
                // Each measure gets a fresh dependancies list here, instead of having its existing
                // list cleared.
                measure.dependancies = new List<string>();
                if (measure.calculation != null)
                {
                    foreach (var calcStep in measure.calculation)
                    {
                        switch (calcStep.Item1)
                        {
                            case "GET":
                            case "*":
                            case "+":
                            case "-":
                            case "/":
                            case ":":
                            case "<":
                            case "=":
                            case ">":
                            case "?":
                            case "^":
                            case "≠":
                            case "≤":
                            case "≥":
                                // we are adding a measure to the measure.dependancies from Item2
                                if (!string.IsNullOrEmpty(calcStep.Item2) && calcStep.Item2 != "time")
                                {
                                    // Unlike the document version, an unknown code is not skipped.
                                    // It fails the whole build.
                                    MeasureObj measureFind = measures.FirstOrDefault(fn => fn.Code == calcStep.Item2);
                                    // measure2 is the dependant. foreach measure 1, measure 2 is a depandant
                                    // or measure 1 is a dependancy for measure2
                                    if (measureFind != null)
                                    {
                                        if (!measure.dependancies.Contains(calcStep.Item2)) measure.dependancies.Add(calcStep.Item2);
                                        if (!measureFind.depandants.Contains(measure.Code)) measureFind.depandants.Add(measure.Code);
                                    }
                                    else return false;
                                }
                                break;
                        }
                    }
                }
                // Level 0 means the measure has no dependencies. Level -1 means it waits for the
                // passes below.
                if (measure.dependancies.Count == 0) measure.dependancyLevel = 0;
                else measure.dependancyLevel = -1;
            }
            int counter = -1;

            // Levels are set by the same repeated passes as for calculated measures. A cycle
            // leaves its members at -1, which MeasuresOK then rejects.
            while (counter != 0 && measures.Any(fn => fn.dependancyLevel == -1))
            {
                counter = 0;
                // we either have some measures that have dependancies but not got a level, and/or not all the measures have got a level
                // so we can work out the dependants of the ones that have no dependancies, 
                // which is the measures with a levl
                foreach (MeasureObj measure in measures.Where(f1 => f1.dependancyLevel == -1 && f1.dependancies.All(f2 => measures.Any(f3 => f3.Code == f2 && f3.dependancyLevel > -1))))
                {
                    // Example: if PRICE and MOV have level 0, a measure that reads both gets level
                    // 1.
                    int level = measure.dependancies.Max(f1 => measures.First(f2 => f2.Code == f1).dependancyLevel);
                    measure.dependancyLevel = level + 1;
                    counter++;
                }
            }
            // Routines are compiled only after the list is valid as a whole. Each measure receives
            // the full list so it can look up the measures it reads.
            if (MeasuresOK(measures))
            {
                foreach (MeasureObj measure in measures)
                {
                    measure.CompileRoutine(measures);
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Checks three things: every measure has a level other than -1, so no cycle remains; no
        /// code appears twice, which is checked by counting matches for each measure; and every
        /// measure with non-empty CalculationString has Parsed set.
        /// </summary>
        public static bool MeasuresOK(List<MeasureObj> measures)
        {
            if (measures.All(fn => fn.dependancyLevel > -1)
                && measures.All(f1 => measures.Where(f2 => f2.Code == f1.Code).Count() == 1)
                )
                // every measure has a defined level
                // and all the codes are unique
                return !measures.Any(fn => !string.IsNullOrEmpty(fn.CalculationString) && !fn.Parsed);
            // and every calculation has been parsed

            return false;
        }

        /// <summary>
        /// Builds the 14 default measures, indices 0 to 13, in the order of the arrays in
        /// Spanner1Measure.
        /// </summary>
        public static List<MeasureObj> Spanner1Measures()
        {
            return Enumerable.Range(0, 14).Select(fn => Spanner1Measure(fn)).ToList();
        }
        /// <summary>
        /// Builds the 10 default PSA measures, indices 0 to 9.
        /// </summary>
        public static List<MeasureObj> PSAMeasures()
        {
            return Enumerable.Range(0, 10).Select(fn => PSAMeasure(fn)).ToList();
        }
        /// <summary>
        /// The measures of a Spanner 1 (.spnnr) document, by their place: units, value, price, costs, tax, value without tax,
        /// margin, profit, movement, share, distribution, stores and cases.
        /// </summary>
        public static MeasureObj Spanner1Measure(int indx)
        {
            // The codes, descriptions and formats arrays run in parallel, so entry i of each
            // belongs to the same measure. All three must keep 14 entries in the same order.
            string[] codes = { "UNITS", "SALES", "PRICE", "UNITCOST", "CASECOST", "TAXRATE", "SALESEXTAX", "MARGIN", "PROFIT", "MOV", "SHARE", "DIST", "STORES", "CASES" };
            string[] descriptions = { SpannerLanguage.Units, SpannerLanguage.Sales, SpannerLanguage.Price, SpannerLanguage.Unit + " " + SpannerLanguage.Cost, SpannerLanguage.Case + " " + SpannerLanguage.Cost,
                SpannerLanguage.Tax, SpannerLanguage.Sales + " ex " + SpannerLanguage.Tax, SpannerLanguage.Margin, SpannerLanguage.Profit, SpannerLanguage.Movement, SpannerLanguage.Share,
                SpannerLanguage.Distribution, SpannerLanguage.Stores, SpannerLanguage.Cases };
            // These are .NET standard numeric format strings: N is a plain number, C is currency
            // and P is percent, and the digit sets the number of decimals.
            string[] formats = { "N0", "C0", "C2", "C2", "C2", "P1", "C0", "P1", "C0", "N1", "P1", "P0", "N0", "N0" };
            MeasureObj newMeasure = new MeasureObj()
            {
                index = indx,
                Hide = false,
                initialiseValue = false,
                CalculationString = string.Empty,
                Parsed = false,
                dependancies = new List<string>(),
                dependancyLevel = 0,
                calculation = new List<(string, string, object)>(),
                criteria = new List<(string, string, double)>()
            };
            // An index outside 0-13 returns the bare defaults with no Code, descriptions or number
            // formats.
            if (indx < 0 || indx >= codes.Length) return newMeasure;
            newMeasure.Code = codes[indx];
            newMeasure.ShortDescription = descriptions[indx];
            newMeasure.LongDescription = descriptions[indx];
            newMeasure.NumberFormats = new ObservableCollection<NumberFormatObj> { new NumberFormatObj { Description = SpannerLanguage.Default, Format = formats[indx], Scale = 1.0 } };
            return newMeasure;
        }
        public static MeasureObj PSAMeasure(int indx)
        {
            MeasureObj newMeasure = new MeasureObj()
            {
                index = indx,
                Hide = false,
                initialiseValue = false,
                CalculationString = string.Empty,
                Parsed = false,
                dependancies = new List<string>(),
                dependancyLevel = 0,
                calculation = new List<(string, string, object)>(),
                criteria = new List<(string, string, double)>()
            };
            // Indices 0-5 are input measures with no formula. Indices 6-9 carry formula text that
            // reads other codes in this set. They start with Parsed false, so MeasuresOK rejects
            // the set until those formulas are parsed.
            switch (indx)
            {
                case 0:
                    newMeasure.Code = "PRICE";
                    newMeasure.ShortDescription = SpannerLanguage.Price;
                    newMeasure.LongDescription = SpannerLanguage.Price;
                    newMeasure.NumberFormats = new ObservableCollection<NumberFormatObj>
                        { new NumberFormatObj { Description = SpannerLanguage.Default, Format = "C2" , Scale = 1.0 } };
                    break;

                case 1:
                    newMeasure.Code = "CASECOST";
                    newMeasure.ShortDescription = SpannerLanguage.Case + " " + SpannerLanguage.Cost;
                    newMeasure.LongDescription = SpannerLanguage.Case +" " + SpannerLanguage.Cost;
                    newMeasure.NumberFormats = new ObservableCollection<NumberFormatObj>
                        { new NumberFormatObj { Description = SpannerLanguage.Default, Format = "C2", Scale = 1.0  } };
                    break;

                case 2:

                    newMeasure.Code = "UNITCOST";
                    newMeasure.ShortDescription = SpannerLanguage.Unit + " " + SpannerLanguage.Cost;
                    newMeasure.LongDescription = SpannerLanguage.Unit + " " + SpannerLanguage.Cost;
                    newMeasure.NumberFormats = new ObservableCollection<NumberFormatObj>
                        { new NumberFormatObj { Description = SpannerLanguage.Default, Format = "C2", Scale = 1.0  } };
                    break;

                case 3:
                    newMeasure.Code = "TAXRATE";
                    newMeasure.ShortDescription = SpannerLanguage.Tax;
                    newMeasure.LongDescription = SpannerLanguage.Tax +" "+ SpannerLanguage.Percentage;
                    newMeasure.NumberFormats = new ObservableCollection<NumberFormatObj>
                        {   new NumberFormatObj { Description = SpannerLanguage.Default, Format = "P2", Scale = 1.0  }, };
                    break;

                case 4:
                    newMeasure.Code = "MOV";
                    newMeasure.ShortDescription = SpannerLanguage.Movement;
                    newMeasure.LongDescription = SpannerLanguage.Unit +" "+ SpannerLanguage.Movement;
                    newMeasure.NumberFormats = new ObservableCollection<NumberFormatObj>
                        { new NumberFormatObj { Description = SpannerLanguage.Default, Format = "N2", Scale = 1.0  } };
                    break;
                case 5:
                    newMeasure.Code = "SHARE";
                    newMeasure.ShortDescription = SpannerLanguage.Share;
                    newMeasure.LongDescription = SpannerLanguage.Share;
                    newMeasure.NumberFormats = new ObservableCollection<NumberFormatObj>
                        { new NumberFormatObj { Description = SpannerLanguage.Default, Format = "P2" , Scale = 1.0 } };
                    break;

                case 6:
                    newMeasure.Code = "SALES";
                    newMeasure.ShortDescription = SpannerLanguage.Sales;
                    newMeasure.LongDescription = SpannerLanguage.Sales;
                    newMeasure.NumberFormats = new ObservableCollection<NumberFormatObj>
                        { new NumberFormatObj { Description = SpannerLanguage.Default, Format = "C0", Scale = 1.0 } };
                    // SALES reads MOV and PRICE, which come earlier in the set as indices 4 and 0.
                    newMeasure.CalculationString = "MOV * PRICE";
                    break;

                case 7:
                    newMeasure.Code = "SALESEXTAX";
                    newMeasure.ShortDescription = SpannerLanguage.Sales+" ex "+ SpannerLanguage.Tax;
                    newMeasure.LongDescription = SpannerLanguage.Sales +" "+ SpannerLanguage.Excluding +" "+ SpannerLanguage.Tax;
                    newMeasure.NumberFormats = new ObservableCollection<NumberFormatObj>
                        { new NumberFormatObj { Description = SpannerLanguage.Default, Format = "C0", Scale = 1.0} };
                    // The brackets keep "1 + TAXRATE" together as the divisor. TAXRATE is a
                    // fraction shown with format P2.
                    newMeasure.CalculationString = "SALES / (1 + TAXRATE)";
                    break;

                case 8:
                    newMeasure.Code = "MARGIN";
                    newMeasure.ShortDescription = SpannerLanguage.Profit + " " + SpannerLanguage.Percentage;
                    newMeasure.LongDescription = SpannerLanguage.Profit +" "+ SpannerLanguage.Percentage;
                    newMeasure.NumberFormats = new ObservableCollection<NumberFormatObj>
                        { new NumberFormatObj { Description = SpannerLanguage.Default, Format = "P2", Scale = 1.0}, };
                    // MARGIN reads PROFIT, which comes after it in the set, so its place in the
                    // list does not follow its evaluation order. The dependency levels set that
                    // order instead.
                    newMeasure.CalculationString = "PROFIT / SALES";
                    break;

                case 9:
                    newMeasure.Code = "PROFIT";
                    newMeasure.ShortDescription = SpannerLanguage.Profit;
                    newMeasure.LongDescription = SpannerLanguage.Profit;
                    newMeasure.NumberFormats = new ObservableCollection<NumberFormatObj>
                        { new NumberFormatObj { Description = SpannerLanguage.Default, Format = "C0", Scale = 1.0  } };
                    // Going by the formula texts, the chain runs SALES, then SALESEXTAX, then
                    // PROFIT, then MARGIN.
                    newMeasure.CalculationString = "SALESEXTAX - MOV * UNITCOST";
                    break;
            }
            // An index outside 0-9 matches no case and returns the defaults with no Code.
            return newMeasure;
        }

    }
}
