using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using Spanner2;

namespace Spanner2
{
    /// <summary>
    /// General utility functions for the Spanner application.
    /// </summary>
    public static partial class SpannerFunctions
    {
        /// <summary>
        /// Soft matching of 2 strings, identifying common character sequences.
        /// </summary>
        /// <param name="desc1">First string.</param>
        /// <param name="desc2">Second string.</param>
        public static double SimilarDescriptionsScore(string desc1, string desc2)
        {
            // Empty or null on either side scores zero; the score below divides by both lengths,
            // so this also keeps those divisors above zero.
            if (string.IsNullOrEmpty(desc1) || string.IsNullOrEmpty(desc2))
            {
                return 0;
            }

            //single character version, of first strings
            int indx = 0;
            double len1 = desc1.Length;
            double len2 = desc2.Length;
            // Each character is paired with its relative position (index / length, from 0 up to
            // just under 1), so matches near the same place in both strings score higher than
            // matches at opposite ends.
            var chars1 = desc1.ToLower().Select(ch =>
            {
                int temp = indx;
                indx += 1;
                // For "abcd", 'c' gets position 2 / 4 = 0.5.
                return (ch: ch, indx: temp / len1);
            }).ToList();
            indx = 0;
            var chars2 = desc2.ToLower().Select(ch =>
            {
                int temp = indx;
                indx += 1;
                return (ch: ch, indx: temp / len2);
            }).ToList();

            // The join pairs every equal character with every other, so a letter repeated in both
            // strings adds once per pair; "aa" against "aaa" gives 6 pairs.
            var score = chars1.Join(chars2, c1 => c1.ch, c2 => c2.ch, (c1, c2) =>
            {
                // Each pair adds at most 1.25 (same relative position) and at least 0.25, since
                // positions differ by under 1 and the square is under 1.
                return 1.25 - Math.Pow(c1.indx - c2.indx, 2);
            }).Sum() / (len1 * len2);

            //2 character version
            if (desc1.Length > 2 && desc2.Length > 2)
            {
                // The pair count is one less than the length, so the divisor used for positions
                // and for the final normalisation drops by one.
                len1--;
                len2--;
                indx = 0;
                // Pairs are read from the original text and lowered afterwards, giving the same
                // lower cased pairs as the single character pass.
                var twoC1 = Enumerable.Range(0, desc1.Length - 1).Select(x =>
                {
                    var stringPart = desc1.Substring(x, 2).ToLower();
                    int temp = indx;
                    indx += 1;
                    return (tw: stringPart, indx: temp / len1);
                }).ToList();
                indx = 0;
                var twoC2 = Enumerable.Range(0, desc2.Length - 1).Select(x =>
                {
                    var stringPart = desc2.Substring(x, 2).ToLower();
                    int temp = indx;
                    indx += 1;
                    return (tw: stringPart, indx: temp / len2);
                }).ToList();

                // Two character matches weigh five times the single character ones and carry a
                // larger base of 1.5.
                score += 5 * twoC1.Join(twoC2, t1 => t1.tw, t2 => t2.tw, (t1, t2) =>
                {
                    return 1.5 - Math.Pow(t1.indx - t2.indx, 2);
                }).Sum() / (len1 * len2);

                //3 character version
                if (desc1.Length > 4 && desc2.Length > 4)
                {
                    // Three character runs number two less than the length, and len1 / len2 are
                    // already one lower from the previous step.
                    len1--;
                    len2--;
                    indx = 0;
                    var threeC1 = Enumerable.Range(0, desc1.Length - 2).Select(x =>
                    {
                        var stringPart = desc1.Substring(x, 3).ToLower();
                        int temp = indx;
                        indx += 1;
                        return (tr: stringPart, indx: temp / len1);
                    }).ToList();
                    indx = 0;
                    var threeC2 = Enumerable.Range(0, desc2.Length - 2).Select(x =>
                    {
                        var stringPart = desc2.Substring(x, 3).ToLower();
                        int temp = indx;
                        indx += 1;
                        return (tr: stringPart, indx: temp / len2);
                    }).ToList();

                    // Three character matches also weigh five times, with a base of 2.
                    score += 5 * threeC1.Join(threeC2, t1 => t1.tr, t2 => t2.tr, (t1, t2) =>
                    {
                        return 2 - Math.Pow(t1.indx - t2.indx, 2);
                    }).Sum() / (len1 * len2);

                    //4 character version
                    if (desc1.Length > 5 && desc2.Length > 5)
                    {
                        // Four character runs number three less than the length; the counters are
                        // reduced cumulatively to match.
                        len1--;
                        len2--;
                        indx = 0;
                        var fourC1 = Enumerable.Range(0, desc1.Length - 3).Select(x =>
                        {
                            var stringPart = desc1.Substring(x, 4).ToLower();
                            int temp = indx;
                            indx += 1;
                            return (q: stringPart, indx: temp / len1);
                        }).ToList();
                        indx = 0;
                        var fourC2 = Enumerable.Range(0, desc2.Length - 3).Select(x =>
                        {
                            var stringPart = desc2.Substring(x, 4).ToLower();
                            int temp = indx;
                            indx += 1;
                            return (q: stringPart, indx: temp / len2);
                        }).ToList();

                        // Four character matches weigh twenty times with a base of 3, so long
                        // shared runs dominate the score.
                        score += 20 * fourC1.Join(fourC2, q1 => q1.q, q2 => q2.q, (q1, q2) =>
                        {
                            return 3 - Math.Pow(q1.indx - q2.indx, 2);
                        }).Sum() / (len1 * len2);
                    }
                }
            }

            // The score has no fixed upper bound; it is only useful for comparing candidates
            // against the same description.
            return score;
        }

        /// <summary>
        /// Soft matching of 2 strings, expressed as a percentage similarity between 0 (completely unrelated) and 200 (the same 
        /// string appearing twice in each).
        /// </summary>
        /// <param name="desc1">First string.</param>
        /// <param name="desc2">Second string.</param>
        public static double SimilarDescriptionsPercent(string desc1, string desc2)
        {
            // Both descriptions go through the same token normalisation, so "1.5 l" and "1500ml"
            // produce the same trigrams.
            var set1 = DescriptionTrigrams(desc1);
            var set2 = DescriptionTrigrams(desc2);
            // The total counts every trigram occurrence in both descriptions, duplicates included.
            int total = set1.Values.Sum() + set2.Values.Sum();
            if (total == 0)
            {
                // Both descriptions empty or having no letters or digits gives zero rather than
                // dividing by zero.
                return 0;
            }
            // Looping over the smaller set only reduces lookups; the overlap is the same either
            // way.
            var smaller = set1.Count <= set2.Count ? set1 : set2;
            var larger = set1.Count <= set2.Count ? set2 : set1;
            int overlap = 0;
            foreach (var kvp in smaller)
            {
                if (larger.TryGetValue(kvp.Key, out int matches))
                {
                    // A trigram counts only as often as it appears in the description with fewer
                    // of it, so "aa aa" against "aa" overlaps on one copy.
                    overlap += Math.Min(kvp.Value, matches);
                }
            }
            // Identical descriptions give overlap = half the total, so 200 * n / 2n = 100; with 4
            // shared trigrams out of 6 + 10 total the result is 200 * 4 / 16 = 50.
            return 200.0 * overlap / total;
        }

        /// <summary>
        /// Checks whether the numeric sizes mentioned in 2 descriptions match (a size mentioned in only some of the descriptions is not
        /// a match).
        /// </summary>
        /// <param name="desc1">First description.</param>
        /// <param name="desc2">Second description.</param>
        public static bool DescriptionSizesMatch(string desc1, string desc2)
        {
            var nums1 = DescriptionNumbers(desc1);
            var nums2 = DescriptionNumbers(desc2);
            // A size mentioned in only one description makes the counts differ, which counts as no
            // match.
            if (nums1.Count != nums2.Count)
            {
                return false;
            }
            // Both lists are sorted, so sizes match regardless of their order in the text.
            for (int i = 0; i < nums1.Count; i++)
            {
                // Unit equivalences (eg 0.5l = 500ml) are normalised earlier, so tokens are directly comparable.
                if (Math.Abs(nums1[i] - nums2[i]) > 0.000001)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the numeric tokens appearing within a description, sorted (eg for size matching).
        /// </summary>
        private static List<double> DescriptionNumbers(string text)
        {
            var numbers = new List<double>();
            foreach (var token in DescriptionTokens(text))
            {
                // AllowDecimalPoint without sign or thousands flags means only plain digit tokens
                // with an optional point parse; word tokens are skipped.
                if (double.TryParse(token, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double number))
                {
                    numbers.Add(number);
                }
            }
            // Sorting lets sizes be compared pairwise by position.
            numbers.Sort();
            return numbers;
        }

        /// <summary>
        /// Returns the character trigram counts for a description, used for percentage based description matching.
        /// </summary>
        private static Dictionary<string, int> DescriptionTrigrams(string text)
        {
            var counts = new Dictionary<string, int>();
            foreach (var token in DescriptionTokens(text))
            {
                // Two leading spaces and one trailing space make word starts weigh more: "ab"
                // yields "  a", " ab" and "ab ".
                string padded = "  " + token + " ";
                for (int i = 0; i + 3 <= padded.Length; i++)
                {
                    string trigram = padded.Substring(i, 3);
                    // Counts accumulate across tokens, so a trigram repeated in several words is
                    // counted each time.
                    counts[trigram] = counts.TryGetValue(trigram, out int count) ? count + 1 : 1;
                }
            }
            return counts;
        }

        /// <summary>
        /// Splits a description into lower cased words and numbers (accents stripped, split at separators and between letters and
        /// digits), including any unit words normalised (eg "1.5 l" becomes "1500 ml").
        /// </summary>
        private static List<string> DescriptionTokens(string text)
        {
            var tokens = new List<string>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return tokens;
            }
            // FormD splits accented letters into base letter plus combining mark, so the marks can
            // be dropped below and "é" matches "e".
            string decomposed = text.Normalize(NormalizationForm.FormD);
            var word = new StringBuilder();
            void Flush()
            {
                if (word.Length > 0)
                {
                    tokens.Add(word.ToString());
                    word.Clear();
                }
            }
            // The type tracks the previous kept character, so a change between letters and digits
            // ends a token: "500ml" becomes "500" and "ml".
            char type = ' '; // 'L' letters, 'D' digits, ' ' separators
            for (int i = 0; i < decomposed.Length; i++)
            {
                char ch = decomposed[i];
                // Skipped characters leave the current type unchanged, so "Brand's" stays one
                // token "brands".
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark || ch == '\'' || ch == '’')
                {
                    continue; // combining accents and apostrophes (possessives like "Brand's") are ignored
                }
                // A point or comma only counts as a decimal mark straight after a digit and before
                // a digit; "1,5" becomes "1.5", while a trailing "5." ends the number.
                if ((ch == '.' || ch == ',') && type == 'D' && i + 1 < decomposed.Length && char.IsDigit(decomposed[i + 1]))
                {
                    word.Append('.'); // decimal points within numbers are kept
                    continue;
                }
                char newType = char.IsLetter(ch) ? 'L' : char.IsDigit(ch) ? 'D' : ' ';
                // Every separator ends the current token, even between two letters, so spaces and
                // punctuation always split words.
                if (newType == ' ' || newType != type)
                {
                    Flush();
                }
                if (newType != ' ')
                {
                    word.Append(char.ToLowerInvariant(ch));
                }
                type = newType;
            }
            // The last token has no trailing separator, so it is flushed here.
            Flush();
            // Units are normalised after tokenising so that number and unit tokens are already
            // separate.
            NormaliseDescriptionSizes(tokens);
            return tokens;
        }

        /// <summary>Size units and the canonical unit with the factor that converts to it: litres and centilitres to ml, kilograms
        /// and milligrams to g.</summary>
        private static readonly Dictionary<string, Tuple<string, double>> DescriptionSizeUnits = new Dictionary<string, Tuple<string, double>>
        {
            { "ml", new Tuple<string, double>("ml", 1) }, { "cl", new Tuple<string, double>("ml", 10) }, { "dl", new Tuple<string, double>("ml", 100) },
            { "l", new Tuple<string, double>("ml", 1000) }, { "lt", new Tuple<string, double>("ml", 1000) }, { "ltr", new Tuple<string, double>("ml", 1000) }, { "litre", new Tuple<string, double>("ml", 1000) }, { "liter", new Tuple<string, double>("ml", 1000) },
            { "g", new Tuple<string, double>("g", 1) }, { "gr", new Tuple<string, double>("g", 1) }, { "gm", new Tuple<string, double>("g", 1) }, { "kg", new Tuple<string, double>("g", 1000) }, { "mg", new Tuple<string, double>("g", 0.001) },
        };

        /// <summary>Words that mean "so many in the pack".</summary>
        private static readonly HashSet<string> DescriptionPackWords = new HashSet<string> { "pk", "pack", "packs", "pcs", "pc", "ct", "count", "x" };

        /// <summary>
        /// Converts size/unit pairs (eg "8 pk") into canonical forms: metric units (eg l to ml) and pack words (eg pk to x).
        /// </summary>
        private static void NormaliseDescriptionSizes(List<string> tokens)
        {
            // Each number is compared with the next token only; a number at the end has no unit
            // and is left as it is.
            for (int i = 0; i + 1 < tokens.Count; i++)
            {
                if (!double.TryParse(tokens[i], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double value))
                {
                    continue;
                }
                if (DescriptionSizeUnits.TryGetValue(tokens[i + 1], out var unit))
                {
                    // The value is scaled to the common unit and written with at most three
                    // decimals, so 1.5 with a factor of 1000 becomes "1500".
                    tokens[i] = (value * unit.Item2).ToString("0.###", CultureInfo.InvariantCulture);
                    // The unit token is replaced in place, keeping the token count unchanged.
                    tokens[i + 1] = unit.Item1;
                }
                else if (DescriptionPackWords.Contains(tokens[i + 1]))
                {
                    // Only the pack word changes; the count itself is kept as is.
                    tokens[i + 1] = "x";
                }
            }
        }

        /// <summary>
        /// Maps a 1 based (1 to 6) image side index to the pair of sides it belongs to (1 to 3).
        /// Unexpected indexes return -1.
        /// </summary>
        /// <param name="sideIndex">Image side index (1 to 6).</param>
        public static int TriSideIndex(int sideIndex)
        {
            // Opposite sides of a box (1 and 6, 2 and 5, 3 and 4) share the same pair number.
            switch (sideIndex)
            {
                case 1 :
                case 6 :
                    return 1;
                case 2 :
                case 5 :
                    return 2;
                case 3 :
                case 4 :
                    return 3;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Gets the key used to label stock images.
        /// </summary>
        /// <param name="matchCode">Match method used ("ID", "UPC", or anything else meaning name based).</param>
        /// <param name="prodID">Product ID.</param>
        /// <param name="prodUPC">Product UPC.</param>
        /// <param name="prodName">Product name.</param>
        /// <param name="imageOverride">Explicit image name ID (this overrides all other details).</param>
        public static string ImageKey(string matchCode, string prodID, string prodUPC, string prodName, string imageOverride)
        {
            // An override wins even when the match code would pick another field.
            if (!string.IsNullOrEmpty(imageOverride))
            {
                return imageOverride;
            }

            // The comparison is exact and case sensitive; "id" falls through to the product name.
            if (matchCode == "ID")
            {
                return prodID;
            }
            else if (matchCode == "UPC")
            {
                return prodUPC;
            }
            return prodName;
        }

        /// <summary>
        /// Gets the extension to use for a stock image, for a given orientation and image.
        /// </summary>
        /// <param name="orientationCode">Image set orientation ("Dice", "Traditional", "T_Code", or anything else).</param>
        /// <param name="imageKey">Key for the image in question (unit number, or Tray/Case/Other number).</param>
        public static string ImageOrientationExtension(string orientationCode, string imageKey)
        {
            // Only used by the "T_Code" layout.
            int imgRef;
            switch (orientationCode)
            {
                case "Dice" : // ".2", ".7", etc
                    // The first unit image keeps the plain extension with no number.
                    if (imageKey == "Unit1")
                    {
                        return ".png";
                    }
                    // Only the final character is read as the side number, so keys must end in a
                    // single digit; any other last character makes Convert.ToInt32 throw.
                    int sideNumber = Convert.ToInt32(imageKey.Substring(imageKey.Length - 1, 1));
                    int offset;
                    // Each image group takes a block of six numbers: units 1 to 6, trays 7 to 12,
                    // cases 13 to 18, others 19 to 24; "Tray2" gives ".8".
                    if (imageKey.StartsWith("Tray"))
                    {
                        offset = 6;
                    }
                    else if (imageKey.StartsWith("Case"))
                    {
                        offset = 12;
                    }
                    else if (imageKey.StartsWith("Other"))
                    {
                        offset = 18;
                    }
                    else
                    {
                        offset = 0;
                    }
                    // Unit2 to Unit6 return ".2" to ".6", since units have no offset.
                    return "." + (offset + sideNumber).ToString();
                case "Traditional" : // ".3", "T.4", etc
                    if (string.IsNullOrEmpty(imageKey))
                    {
                        return ".png";
                    }
                    // Unit images take a plain point, and every other group shares the "T."
                    // prefix, so trays, cases and others cannot be told apart in this layout.
                    var traditionalExt = (imageKey.StartsWith("Unit") ? "." : "T.");
                    // Sides map to fixed numbers: 2 to 8, 3 to 3, 4 to 9, 5 to 2, 6 to 7; side 1
                    // and any other last character use "png".
                    switch (imageKey.Substring(imageKey.Length - 1, 1))
                    {
                        case "1" :
                            return traditionalExt + "png";
                        case "2" :
                            return traditionalExt + "8";
                        case "3" :
                            return traditionalExt + "3";
                        case "4" :
                            return traditionalExt + "9";
                        case "5" :
                            return traditionalExt + "2";
                        case "6" :
                            return traditionalExt + "7";
                        default :
                            return traditionalExt + "png";
                    }
                case "T_Code" : // "_T70.png", "_T83.png", etc
                    if (string.IsNullOrEmpty(imageKey))
                    {
                        return ".png";
                    }
                    // As with "Dice", a non-digit last character makes the conversion throw.
                    switch (Convert.ToInt32(imageKey.Substring(imageKey.Length - 1, 1)))
                    {
                        case 1 :
                            imgRef = 0;
                            break;
                        case 2 :
                            imgRef = 3;
                            break;
                        case 3 :
                            imgRef = 4;
                            break;
                        case 4 :
                            imgRef = 5;
                            break;
                        case 5 :
                            imgRef = 1;
                            break;
                        case 6 :
                            imgRef = 2;
                            break;
                        default :
                            imgRef = 0;
                            break;
                    }
                    // Units use the T7 series and every other group uses T8, so "Case5" gives
                    // "_T81.png".
                    return (imageKey.StartsWith("Unit") ? "_T7" + imgRef : "_T8" + imgRef) + ".png";
            }
            // This layout handles any orientation code not matched above.
            if (imageKey == "Unit1")
            {
                return ".png";
            }
            string product;
            if (imageKey.StartsWith("Tray"))
            {
                product = "-Tray";
            }
            else if (imageKey.StartsWith("Case"))
            {
                product = "-Case";
            }
            else if (imageKey.StartsWith("Other"))
            {
                product = "-Other";
            }
            else
            {
                // A unit key gets only a dash, so "Unit2" gives "-Right.png".
                product = "-";
            }
            // Side 1 and any last character outside 1 to 6 give the front view without a side
            // word.
            switch (imageKey.Substring(imageKey.Length - 1, 1))
            {
                case "1" :
                    return product + ".png";
                case "2" :
                    return product + "Right.png";
                case "3" :
                    return product + "Top.png";
                case "4" :
                    return product + "Bottom.png";
                case "5" :
                    return product + "Left.png";
                case "6" :
                    return product + "Back.png";
                default :
                    return product + ".png";
            }
        }

        /// <summary>
        /// Converts a matrix notation command string into tree format (tuples of command codes, calculation elements and constant values).
        /// </summary>
        /// <param name="calcTree">Matrix notation tree to convert.</param>
        public static List<(string, string, object)> ParseCalculation(object calcTree)
        {
            // A single bare operand becomes one GET or VALUE step.
            if (calcTree is string singleCalc)
            {
                var getOrAnswer = GetOrValue(singleCalc);
                if (getOrAnswer.Item1 == "ERROR")
                {
                    return null;
                }
                return new List<(string, string, object)> { getOrAnswer };
            }
            // Only a three part node (left, operator, right) is accepted; any other shape gives
            // null.
            if (calcTree is List<object> calcListTemp && calcListTemp.Count == 3)
            {
                var calcList = (List<object>) calcTree;
                List<string> splitOrder;
                // Lists every nested sub calculation as a path such as "L", "LR" or "R".
                splitOrder = DependantOn(calcList, string.Empty);
                // With no nested parts, the node is a plain "left op right" and needs only its two
                // steps.
                if (splitOrder.Count == 0 && calcList.Count == 3 && calcList[0] is string && calcList[1] is string && calcList[2] is string)
                {
                    return LowestLevelCommands((string) calcList[0], (string) calcList[1], (string) calcList[2]);
                }
                if (splitOrder.Count > 0)
                {
                    var fullTree = new List<(string, string, object)>();
                    // Paths are padded with 'X' to equal length before sorting; since 'X' sorts
                    // after 'L' and 'R' among the upper case letters, a deeper path is ordered
                    // ahead of its parent, so "LL" and "LR" come before "L".
                    int maxLen = splitOrder.Max(fn => fn.Length);
                    splitOrder = splitOrder.OrderBy(fn => fn.Length < maxLen ? fn + new string('X', maxLen - fn.Length) : fn).ToList();
                    var varCodes = new List<string>();
                    string lastProcessed = string.Empty;
                    // When the left side is a plain operand, it is loaded and stored as variable 0
                    // first, so the right side can be combined with it at the end.
                    if (!splitOrder.Contains("L"))
                    {
                        if (calcList[0] is string)
                        {
                            var getOrAnswer = GetOrValue((string) calcList[0]);
                            if (getOrAnswer.Item1 == "ERROR")
                            {
                                return null;
                            }
                            fullTree.Add(getOrAnswer);
                            // The store number is the slot index the value takes, which matches
                            // its position in varCodes.
                            fullTree.Add(("STORE", varCodes.Count.ToString(), null));
                            varCodes.Add("L");
                            lastProcessed = "L";
                        }
                        else
                        {
                            return null;
                        }
                    }
                    for (int i = 0; i < splitOrder.Count; i++)
                    {
                        // When the previous step built this node's left child, its result is still
                        // the current value and need not be stored and reloaded.
                        if (lastProcessed != splitOrder[i] + "L")
                        {
                            if (i > 0) //Store previous
                            {
                                // The result of the previous node is kept in a new slot named by
                                // its path, so its parent can fetch it later.
                                fullTree.Add(("STORE", varCodes.Count.ToString(), 0.0));
                                varCodes.Add(splitOrder[i - 1]);
                            }
                            if (varCodes.Contains(splitOrder[i] + "L"))
                            {
                                // A left child already computed is reloaded from its slot instead
                                // of being rebuilt.
                                fullTree.Add(("GETVAR", varCodes.IndexOf(splitOrder[i] + "L").ToString(), 0.0));
                            }
                            else
                            {
                                var leftBranch = TreeBranch(calcList, splitOrder[i] + "L");
                                if (leftBranch != null && leftBranch is string)
                                {
                                    var getOrAnswer = GetOrValue((string) leftBranch);
                                    if (getOrAnswer.Item1 == "ERROR")
                                    {
                                        return null;
                                    }
                                    fullTree.Add(getOrAnswer);
                                }
                                else if (leftBranch != null && leftBranch is List<object> && ((List<object>) leftBranch).Count > 2 && ((List<object>) leftBranch).All(fn => fn is string))
                                {
                                    var lowLevel3 = (List<object>) leftBranch;
                                    var lowCommands = LowestLevelCommands((string) lowLevel3[0], (string) lowLevel3[1], (string) lowLevel3[2]);
                                    if (lowCommands == null)
                                    {
                                        return null;
                                    }
                                    fullTree.AddRange(lowCommands);
                                }
                                else
                                {
                                    return null;
                                }
                            }
                        }
                        var opBranch = TreeBranch(calcList, splitOrder[i] + "O");
                        if (opBranch == null || !(opBranch is string))
                        {
                            return null;
                        }
                        // A right child already computed is applied as an operation on its stored
                        // slot, such as "+VAR".
                        if (varCodes.Contains(splitOrder[i] + "R"))
                        {
                            fullTree.Add((((string) opBranch) + "VAR", varCodes.IndexOf(splitOrder[i] + "R").ToString(), 0.0));
                        }
                        else
                        {
                            var rightBranch = TreeBranch(calcList, splitOrder[i] + "R");
                            if (rightBranch != null && rightBranch is string) {
                                // A right operand of only digits and points becomes a constant;
                                // anything else is passed on as a reference name.
                                if (((string) rightBranch).All(c => char.IsDigit(c) || c == '.'))
                                {
                                    if (double.TryParse((string) rightBranch, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed))
                                    {
                                        fullTree.Add((((string) opBranch), string.Empty, parsed));
                                    }
                                    else
                                    {
                                        return null;
                                    }
                                }
                                else
                                {
                                    fullTree.Add((((string) opBranch), (string) rightBranch, 0.0));
                                }
                            }
                            else
                            {
                                return null;
                            }
                        }
                        // Recording the node lets the next node skip reloading when it uses this
                        // result as its left side.
                        lastProcessed = splitOrder[i];
                    }
                    if (splitOrder.Contains("R") && calcList[1] is string)
                    {
                        // When both sides are nested, the right subtree must be processed last and
                        // the left result must already be stored.
                        if (splitOrder.Last() != "R" || !varCodes.Contains("L"))
                        {
                            return null; // Used L so have to use R next, if L and R both dependencies
                        }
                        var op = (string) calcList[1];
                        // Addition and multiplication give the same result either way, so the
                        // stored left value is applied straight onto the right result.
                        if (op == "+" || op == "*")
                        {
                            fullTree.Add((op + "VAR", varCodes.IndexOf("L").ToString(), 0.0));
                        }
                        else
                        {
                            // Other operators depend on order, so the right result is stored, the
                            // left is reloaded, and the right is applied to it; for "-" this gives
                            // left minus right.
                            fullTree.Add(("STORE", varCodes.Count.ToString(), 0.0));
                            varCodes.Add("R");
                            fullTree.Add(("GETVAR", varCodes.IndexOf("L").ToString(), 0.0));
                            fullTree.Add((op + "VAR", varCodes.IndexOf("R").ToString(), 0.0));
                        }
                    }
                    else if (calcList[1] is string && calcList[2] is string)
                    {
                        var op = (string) calcList[1];
                        var rhs = (string) calcList[2];
                        if (string.IsNullOrEmpty(op) || string.IsNullOrEmpty(rhs))
                        {
                            return null;
                        }
                        // The final operation needs the left result either as the current value or
                        // in a slot.
                        if (lastProcessed != "L" && !varCodes.Contains("L"))
                        {
                            return null; // If last used wasn't L and doesn't exist, return null
                        }
                        if (lastProcessed != "L")
                        {
                            fullTree.Add(("GETVAR", varCodes.IndexOf("L").ToString(), 0.0));
                        }
                        if (rhs.All(c => char.IsDigit(c) || c == '.'))
                        {
                            if (double.TryParse(rhs, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed))
                            {
                                fullTree.Add((op, string.Empty, parsed));
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else
                        {
                            fullTree.Add((op, rhs, 0.0));
                        }
                    }
                    else
                    {
                        return null;
                    }
                    return fullTree;
                }
                else
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces a branch in a tree format element with a different object.
        /// </summary>
        /// <param name="calcTree">Tree format element to replace branch in.</param>
        /// <param name="reference">L / R reference to replace object.</param>
        /// <param name="newBranch">New object to replace into element.</param>
        private static void ReplaceBranch(List<object> calcTree, string reference, object newBranch)
        {
            var currTree = calcTree;
            // Each letter steps down one level; the last letter names the slot to replace.
            for (int i = 0; i < reference.Length; i++)
            {
                // A path letter that does not lead into a nested list is skipped without stepping
                // down, so the replacement can land at a shallower level.
                if (reference[i] == 'L' && currTree.Count > 0)
                {
                    if (i == reference.Length - 1)
                    {
                        currTree[0] = newBranch;
                    }
                    else if (currTree[0] is List<object>)
                    {
                        currTree = currTree[0] as List<object>;
                    }
                }
                else if (reference[i] == 'R' && currTree.Count > 2)
                {
                    if (i == reference.Length - 1)
                    {
                        currTree[2] = newBranch;
                    }
                    else if (currTree[2] is List<object>)
                    {
                        currTree = currTree[2] as List<object>;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a branch in a tree format element.
        /// </summary>
        /// <param name="calcTree">Tree format element to extract branch from.</param>
        /// <param name="reference">L / R reference to return item.</param>
        private static object TreeBranch(List<object> calcTree, string reference)
        {
            var currTree = calcTree;
            // "O" reads the operator at index 1; any letter other than "L" or "O" reads index 2 as
            // the right side.
            for (int i = 0; i < reference.Length; i++)
            {
                if (reference[i] == 'L' && currTree.Count > 0)
                {
                    if (i == reference.Length - 1)
                    {
                        return currTree[0];
                    }
                    else if (currTree[0] is List<object>)
                    {
                        currTree = currTree[0] as List<object>;
                    }
                    else
                    {
                        // A path that runs into a plain operand before its end gives null.
                        return null;
                    }
                }
                else if (reference[i] == 'O' && currTree.Count > 1)
                {
                    if (i == reference.Length - 1)
                    {
                        return currTree[1];
                    }
                    else if (currTree[1] is List<object>)
                    {
                        currTree = currTree[1] as List<object>;
                    }
                    else
                    {
                        return null;
                    }
                }
                else if (currTree.Count > 2)
                {
                    if (i == reference.Length - 1)
                    {
                        return currTree[2];
                    }
                    else if (currTree[2] is List<object>)
                    {
                        currTree = currTree[2] as List<object>;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Converts matrix notation into tree format.
        /// </summary>
        /// <param name="treeNode">Matrix notation code, to convert to tree notation.</param>
        private static (string, string, object) GetOrValue(string treeNode)
        {
            // A quoted operand is a text constant, with the quotes removed.
            if (treeNode.Length > 1 && treeNode.First() == '\"' && treeNode.Last() == '\"')
            {
                return ("VALUE", string.Empty, treeNode.Substring(1, treeNode.Length - 2));
            }
            else if (treeNode.All(c => char.IsDigit(c) || c == '.'))
            {
                if (double.TryParse(treeNode, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed))
                {
                    return ("VALUE", string.Empty, parsed);
                }
                return ("ERROR", "ERROR", null);
            }
            // Anything else is treated as a reference name to fetch.
            return ("GET", treeNode, null);
        }

        /// <summary>
        /// Returns an extended format tree element, unpacking matrix notation 2 digit codes.
        /// 3 element tuple: 1) Lowest level command like "GET" or "+", 2) string reference for stored variable or other reference, 3)
        /// constant value.
        /// </summary>
        /// <param name="lhs">Left operand to convert to tree format.</param>
        /// <param name="function">Operation to Left / Right operands.</param>
        /// <param name="rhs">Right operand to convert to tree format.</param>
        private static List<(string, string, object)> LowestLevelCommands(string lhs, string function, string rhs)
        {
            var results = new List<(string, string, object)>();
            var lhsReturn = GetOrValue(lhs);
            if (lhsReturn.Item1 == "ERROR")
            {
                return null;
            }
            results.Add(lhsReturn);
            // A quoted right operand keeps the quoted text as the reference and the unquoted text
            // as the value.
            if (rhs.Length > 1 && rhs.First() == '\"' && rhs.Last() == '\"')
            {
                results.Add((function, rhs, rhs.Substring(1, rhs.Length - 2)));
            }
            else if (rhs.All(c => char.IsDigit(c) || c == '.'))
            {
                if (double.TryParse(rhs, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed))
                {
                    results.Add((function, string.Empty, parsed));
                }
                else
                {
                    return null;
                }
            }
            else
            {
                results.Add((function, rhs, null));
            }
            return results;
        }

        /// <summary>
        /// Returns all nodes in which the tree format element depends on, pointint towards highest dependent nodes.
        /// Each node is given as its path of navigations, "L" for left navigation, "R" for right navigation, and eg "LR" for the
        /// right navigation within the left navigation.
        /// </summary>
        /// <param name="calcTree">Tree format element to determine dependencies from.</param>
        /// <param name="prefix">Left / Right navigation to date. Like "L", "LR", "" or "R"</param>
        private static List<string> DependantOn(List<object> calcTree, string prefix)
        {
            var results = new List<string>();
            // A node of any size other than three gives null rather than an empty list, and
            // callers that expect a list fail on it.
            if (calcTree.Count == 3)
            {
                if (calcTree[0] is List<object>)
                {
                    // Each nested child is listed before its own children, so a parent precedes
                    // its descendants until the caller sorts them.
                    results.Add(prefix + "L");
                    results.AddRange(DependantOn((List<object>) calcTree[0], prefix + "L"));
                }
                if (calcTree[2] is List<object>)
                {
                    results.Add(prefix + "R");
                    results.AddRange(DependantOn((List<object>) calcTree[2], prefix + "R"));
                }
                return results;
            }
            return null;
        }

        /// <summary>
        /// Converts a matrix notation command string into tree format (tuples of command codes, calculation elements and constant values).
        /// </summary>
        /// <param name="calcString">Matrix notation command to convert.</param>
        public static List<(string, string, object)> ParseCalculation(string calcString)
        {
            return ParseCalculation(TreeCalculation(calcString));
        }

        /// <summary>
        /// Removes spaces outside quoted text constants, keeping spaces within quotes.
        /// </summary>
        private static string RemoveUnquotedSpaces(string text)
        {
            var result = new StringBuilder();
            bool inQuotes = false;
            foreach (char ch in text)
            {
                if (ch == '\"')
                {
                    inQuotes = !inQuotes;
                }
                if (ch != ' ' || inQuotes)
                {
                    result.Append(ch);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Transforms an matrix notation command string into a nested tree format object, with 3 nodes per level (Left navigation, 
        /// Right navigation, and Operator).
        /// </summary>
        /// <param name="calcString">Matrix notation command to be parsed into a tree format element.</param>
        public static object TreeCalculation(string calcString)
        {
            // Two character comparisons become single symbols so later splitting handles each
            // operator as one character; "==" becomes "=".
            var calcList = RemoveUnquotedSpaces(calcString).Replace("!=", "≠").Replace("==", "=").Replace(">=", "≥").Replace("<=", "≤").ToCharArray().ToList();
            if (calcList.Count == 0)
            {
                return null;
            }
            else
            if (calcList.Where(fn => fn == '(').Count() != calcList.Where(fn => fn == ')').Count())
            {
                return null; // Number of left brackets don't match right brackets, sot won't split
            }
            // An odd number of quotes means a text constant is left open.
            if (calcList.Where(fn => fn == '\"').Count() % 2 == 1)
            {
                return null; // Number of quotes not even number, can't be terminated splitable
            }
            int brackets = 0; // Bracket depth, can't end with more or less than 0 in depth
            for (int i = 0; i < calcList.Count ; i++)
            {
                if (calcList[i] == '(') //Opening bracket, increases depth
                {
                    brackets += 1;
                }
                else if (calcList[i] == ')') // Closing bracket, decreases depth
                {
                    brackets -= 1;
                }
                // A closing bracket before its matching opening one is rejected, even when the
                // totals match.
                if (brackets < 0) // Closing bracket with no pairing opening bracket in current non-terminated scope, won't parse as calc string
                {
                    return null;
                }
            }
            var splitCalc = CalculationSplit(new string(calcList.ToArray()));
            if (TreeError(splitCalc))
            {
                return null;
            }
            if (splitCalc is List<object>)
            {
                var splitReference = SplitableCode(splitCalc, string.Empty);
                // Splitting repeats until no operand is left that can still be broken up, going
                // through the leftmost splittable operand first.
                while (!string.IsNullOrEmpty(splitReference))
                {
                    var splitObject = TreeBranch((List<object>) splitCalc, splitReference);
                    if (splitObject is string)
                    {
                        var newBranch = CalculationSplit((string) splitObject);
                        ReplaceBranch((List<object>) splitCalc, splitReference, newBranch);
                    }
                    splitReference = SplitableCode(splitCalc, string.Empty);
                }
                return splitCalc;
            }
            else if (splitCalc is string)
            {
                // A single operand with nothing left to split is accepted only as a name of upper
                // case letters and underscores; numbers and quoted text give null here.
                if (((string) splitCalc).All(fn => (fn >= 'A' && fn <= 'Z') || fn == '_'))
                { // All chars are from A to Z or underscore
                    return splitCalc;
                }
                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Checks if a node in a tree format element can still be (binary) split into further calculations, returning a 
        /// dot notation folder link.
        /// </summary>
        /// <param name="calcTree">Tree format element to attempt to split into further tree format elements.</param>
        /// <param name="prefix">Prefix to the reference item being returned (like "L").</param>
        private static string SplitableCode(object calcTree, string prefix)
        {
            if (calcTree is List<object>)
            {
                var treeList = calcTree as List<object>;
                // Left operands are checked before right ones, and a direct operand before its
                // subtree, so the deepest leftmost splittable operand is returned first.
                if (treeList.Count > 0 && (treeList[0] is string) && !Irreducible((string) treeList[0]))
                {
                    return prefix + "L";
                }
                if (treeList.Count > 0 && (treeList[0] is List<object>) && SplitableCode(treeList[0] as List<object>, prefix + "L").Length > 0)
                {
                    return SplitableCode(treeList[0], prefix + "L");
                }
                if (treeList.Count > 2 && (treeList[2] is string) && !Irreducible((string) treeList[2]))
                {
                    return prefix + "R";
                }
                if (treeList.Count > 2 && (treeList[2] is List<object>) && SplitableCode(treeList[2] as List<object>, prefix + "R").Length > 0)
                {
                    return SplitableCode(treeList[2], prefix + "R");
                }
            }
            // An empty result means the whole tree is fully split.
            return string.Empty;
        }
    }
}
