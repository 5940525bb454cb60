using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Spanner2
{
    public static partial class AiTools
    {
        /// <summary>
        /// Each property of the object <paramref name="json"/> that <paramref name="type"/> has none of, without
        /// regard to case. <paramref name="where"/> is the name of what the object is in, for a message.
        /// </summary>
        private static List<string> DemandUnknownNames(JsonElement json, Type type, string where = "")
        {
            List<string> all = new List<string>();
            if (json.ValueKind != JsonValueKind.Object)
                return all;

            // Property names are compared ignoring case, as the parsers here match names, so a
            // difference of case alone is not reported as unknown.
            HashSet<string> named = new HashSet<string>(type.GetProperties().Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            foreach (JsonProperty p in json.EnumerateObject())
            {
                // Where is prefixed as given, so a caller passing "Segment." gets names such as
                // "Segment.Foo".
                if (!named.Contains(p.Name))
                    all.Add(where + p.Name);
            }
            return all;
        }


        /// <summary>What a period reads as: its weeks, and whether it is the previous or the latest.</summary>
        private static string DemandTime(DocumentObj doc, int index)
            => $"{(index < 2 ? doc.Time1 : doc.Time2)} weeks {(index % 2 == 0 ? doc.Previous : doc.Latest)}";

        /// <summary>The code of a period, by its position, which is what a model, a result and these tools all name them by.</summary>
        private static string DemandTimeCode(int index)
            => index >= 0 && index < 4 ? new[] { "1P", "1L", "2P", "2L" }[index] : string.Empty;

        /// <summary>A measure's name and code for a message, or 'none' where there is no measure.</summary>
        private static string DemandMeasureName(DocumentObj doc, string code)
        {
            if (string.IsNullOrEmpty(code))
                return "none";

            MeasureObj measure = doc.Measures.FirstOrDefault(m => m.Code == code);
            return measure != null ? $"{measure.ShortDescription} ({code})" : $"'{code}' (not a measure of the document)";
        }

        /// <summary>
        /// Takes a measure, by code or by name, into <paramref name="code"/>; null where the instruction asks for none
        /// at all (nothing in the instruction to decide), an empty <paramref name="code"/> where it asks for none
        /// <i>to be chosen</i>, and a message where it names one this document does not have. A name is what the
        /// model's owner reads; the code is what the model keeps, and what a rejection has to say how to do better.
        /// </summary>
        private static string DemandMeasure(DocumentObj doc, string asked, string parameter, ref string code)
        {
            // A null means the instruction is silent, so code keeps its current value. A blank
            // string, handled next, clears it.
            if (asked == null)
                return null;

            string text = asked.Trim();
            if (text.Length == 0)
            {
                code = string.Empty;
                return null;
            }

            // A code exactly first, then a code or a name in any case.
            MeasureObj measure = doc.Measures.FirstOrDefault(m => m.Code == text)
                                 ?? doc.Measures.FirstOrDefault(m => string.Equals(m.Code, text, StringComparison.OrdinalIgnoreCase))
                                 ?? doc.Measures.FirstOrDefault(m => string.Equals(m.ShortDescription, text, StringComparison.OrdinalIgnoreCase));
            // A rejection lists every measure with its code, so the next attempt can name one
            // exactly.
            if (measure == null)
                return $"{parameter} '{asked}' is not a measure of the document. Its measures: "
                     + $"{string.Join(", ", doc.Measures.Select(m => m.ShortDescription + " (" + m.Code + ")"))}.";

            code = measure.Code;
            return null;
        }

        /// <summary>Takes a period, by its code, into <paramref name="index"/>; null where the instruction asks for none at all.</summary>
        private static string DemandTimeIndex(string asked, ref int index)
        {
            if (asked == null)
                return null;

            // The match ignores surrounding spaces and case. Its order must stay the same as
            // DemandTimeCode's, so that a position maps back to the same code.
            int position = Array.IndexOf(new[] { "1p", "1l", "2p", "2l" }, asked.Trim().ToLowerInvariant());
            if (position < 0)
                return $"Time '{asked}' is not one of '1P', '1L', '2P' or '2L': the document's first or second period, Previous or Latest.";

            // The index is left untouched when the instruction gives no period or an unknown one.
            index = position;
            return null;
        }

        /// <summary>Every demand model in the user's settings, by name, for a message, marking the one that is the default for new documents.</summary>
        private static string DemandModelsInSettings()
        {
            // A missing collection reads as no models, not as a failure.
            List<string> names = Spanner2.Properties.Settings.Default.CoverageDemandModels?.OfType<string>().Select(CoverageDemandModel.NameOf).ToList() ?? new List<string>();
            if (names.Count == 0)
                return "No demand model is saved in settings.";

            int isDefault = Spanner2.Properties.Settings.Default.DefaultCoverageDemandModel;
            // The default is a position, so the name at that index in the saved list is the one
            // marked. An index outside the list marks none.
            return $"Saved in settings: {string.Join(", ", names.Select((name, at) => "'" + name + "'" + (at == isDefault ? " (the default for new documents)" : string.Empty)))}.";
        }

        /// <summary>
        /// Takes the <paramref name="asked"/> segment in to <paramref name="segment"/>: by its name where there is
        /// one; or, where none is asked for, the one segment the model has. A name is matched exactly first and
        /// without regard to case after.
        /// </summary>
        private static string DemandSegment(CoverageDemandModel model, string asked, out CoverageSegment segment)
        {
            string name = asked?.Trim();
            string among = $"Its segments: {string.Join(", ", model.Segments.Select(s => "'" + s.Name + "'"))}.";

            segment = null;
            // With no segment named, a choice is made only when the model has exactly one segment.
            // With none or several, the caller is asked to name one.
            if (string.IsNullOrEmpty(name))
            {
                if (model.Segments.Count != 1)
                    return $"Name the segment in Segment. {among}";

                segment = model.Segments[0];
                return null;
            }

            // An exact name wins over a case-only match when two segments differ only in case.
            segment = model.Segments.FirstOrDefault(s => s.Name == name)
                      ?? model.Segments.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            return segment != null ? null : $"The model has no segment '{name}'. {among}";
        }


        /// <summary>
        /// Takes one entry of the instruction's <c>Attribute[]</c> into <paramref name="name"/> and
        /// <paramref name="weight"/>. A bare name is given the model's own weight; <c>{"Name": name, "Weight": number}</c>
        /// gives it one, from 0 to 5 where 0 ignores it and 1 uses its data as it shows them. An entry that types
        /// strengths is refused.
        /// </summary>
        private static string DemandAttribute(JsonElement entry, out string name, out double? weight)
        {
            DemandAttributeEntry parsed;
            string failure = DemandAttribute(entry, out parsed);
            name = parsed.Name;
            weight = parsed.Weight;
            if (failure != null)
                return failure;

            // Only a name and a weight are taken here, so an entry that types strengths is refused whole.
            return parsed.TypesStrengths ? DemandStrengthsNotHere : null;
        }

        /// <summary>
        /// An <c>Attribute</c> in the instruction is a string, or an object of <c>Name</c> — the classification
        /// heading — and of what the program is being asked to <i>change</i>.
        /// </summary>
        private static string DemandAttribute(JsonElement entry, out DemandAttributeEntry parsed)
        {
            parsed = new DemandAttributeEntry();

            if (entry.ValueKind == JsonValueKind.String)
            {
                // A bare string entry is a name only; its weight stays null, meaning the model's
                // own weight.
                parsed.Name = entry.GetString()?.Trim();
            }
            else if (entry.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty property in entry.EnumerateObject())
                {
                    // A property given as null is treated as not given at all. Any other wrong
                    // type is refused with a message naming what it takes.
                    if (property.Name.Equals("Name", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.String)
                        parsed.Name = property.Value.GetString()?.Trim();
                    else if (property.Name.Equals("Weight", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Number)
                        parsed.Weight = property.Value.GetDouble();
                    else if (property.Name.Equals("Weight", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Null)
                    {
                        // what was not asked of is absent, by that name as by any other
                    }
                    else if (property.Name.Equals("Weight", StringComparison.OrdinalIgnoreCase))
                        return "an attribute's Weight must be a number";
                    else if (property.Name.Equals("DefaultStrength", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Number)
                        parsed.DefaultStrength = property.Value.GetDouble();
                    else if (property.Name.Equals("DefaultStrength", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Null)
                    {
                        // what was not asked of is absent, by that name as by any other
                    }
                    else if (property.Name.Equals("DefaultStrength", StringComparison.OrdinalIgnoreCase))
                        return "an attribute's DefaultStrength must be a number from 0 to 1";
                    else if (property.Name.Equals("RemoveValues", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Null)
                    {
                        // what was not asked of is absent, by that name as by any other
                    }
                    else if (property.Name.Equals("RemoveValues", StringComparison.OrdinalIgnoreCase)
                             && property.Value.ValueKind == JsonValueKind.Array && property.Value.EnumerateArray().All(v => v.ValueKind == JsonValueKind.String))
                        parsed.RemoveValues.AddRange(property.Value.EnumerateArray().Select(v => v.GetString() ?? string.Empty));
                    else if (property.Name.Equals("RemoveValues", StringComparison.OrdinalIgnoreCase))
                        return "an attribute's RemoveValues is a list of the values to take out of its matrix";
                    else if (property.Name.Equals("Strengths", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Null)
                    {
                        // what was not asked of is absent, by that name as by any other
                    }
                    else if (property.Name.Equals("Strengths", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each change must be an object holding From, To and Strength. Both is
                        // optional and defaults to one direction. Any other property refuses the
                        // whole entry.
                        if (property.Value.ValueKind != JsonValueKind.Array)
                            return "an attribute's Strengths is a list of {\"From\": value, \"To\": value, \"Strength\": number from 0 to 1}, with \"Both\": true to set the two directions";

                        foreach (JsonElement change in property.Value.EnumerateArray())
                        {
                            if (change.ValueKind != JsonValueKind.Object)
                                return "an attribute's Strengths is a list of {\"From\": value, \"To\": value, \"Strength\": number from 0 to 1}, with \"Both\": true to set the two directions";

                            string from = null, to = null;
                            double? strength = null;
                            bool both = false;
                            foreach (JsonProperty strengthProperty in change.EnumerateObject())
                            {
                                if (strengthProperty.Name.Equals("From", StringComparison.OrdinalIgnoreCase) && strengthProperty.Value.ValueKind == JsonValueKind.String)
                                    from = strengthProperty.Value.GetString();
                                else if (strengthProperty.Name.Equals("To", StringComparison.OrdinalIgnoreCase) && strengthProperty.Value.ValueKind == JsonValueKind.String)
                                    to = strengthProperty.Value.GetString();
                                else if (strengthProperty.Name.Equals("Strength", StringComparison.OrdinalIgnoreCase) && strengthProperty.Value.ValueKind == JsonValueKind.Number)
                                    strength = strengthProperty.Value.GetDouble();
                                else if (strengthProperty.Name.Equals("Both", StringComparison.OrdinalIgnoreCase)
                                         && (strengthProperty.Value.ValueKind == JsonValueKind.True || strengthProperty.Value.ValueKind == JsonValueKind.False))
                                    both = strengthProperty.Value.GetBoolean();
                                else
                                    return "an attribute's Strengths is a list of {\"From\": value, \"To\": value, \"Strength\": number from 0 to 1}, with \"Both\": true to set the two directions";
                            }
                            if (from == null || to == null || !strength.HasValue)
                                return "an attribute's Strengths is a list of {\"From\": value, \"To\": value, \"Strength\": number from 0 to 1}, with \"Both\": true to set the two directions";
                            // The finite check refuses NaN and infinity, which would otherwise
                            // slip past the range comparisons.
                            if (!double.IsFinite(strength.Value) || strength.Value < 0 || strength.Value > 1)
                                return $"the Strength from '{from}' to '{to}' must be from 0 to 1 (1 = as readily as to a product with the same value)";

                            parsed.Strengths.Add((from, to, strength.Value, both));
                        }
                    }
                    else
                        return $"an attribute has no property '{property.Name}': it takes Name, Weight, DefaultStrength, Strengths and RemoveValues";
                }
            }
            else
                return "an attribute is a classification heading, or {\"Name\": heading, \"Weight\": number}";

            // A name that was blank or all spaces is empty after trimming and is refused here.
            if (string.IsNullOrEmpty(parsed.Name))
                return "an attribute needs a Name, a classification heading";
            // Weight is kept from 0 to 5. Strengths are raised to this power, so 0 ignores the
            // attribute and 1 leaves them as they are.
            if (parsed.Weight.HasValue && (!double.IsFinite(parsed.Weight.Value) || parsed.Weight.Value < 0 || parsed.Weight.Value > 5))
                return $"the Weight of '{parsed.Name}' must be from 0 to 5";
            if (parsed.DefaultStrength.HasValue && (!double.IsFinite(parsed.DefaultStrength.Value) || parsed.DefaultStrength.Value < 0 || parsed.DefaultStrength.Value > 1))
                return $"the DefaultStrength of '{parsed.Name}' must be from 0 to 1";
            return null;
        }

        /// <summary>
        /// Types one attribute's <see cref="AiTools.DemandAttributeEntry"/> into the one segment of the
        /// <paramref name="model"/> it is asked of, and into no other, so each segment of a model with two weighs
        /// what matters where it is; <paramref name="did"/> is given a line, following the segment's name, for each
        /// kind of change made.
        /// </summary>
        private static string DemandTypeStrengths(DocumentObj doc, CoverageDemandModel model, CoverageSegment segment, CoverageAttribute attribute,
                                                  DemandAttributeEntry entry, List<string> did)
        {
            CoverageAttribute attr = attribute;
            CoverageSegment seg = segment;
            int read = doc.ClassificationHeadings.IndexOf(attr.Name);
            int ofThis = model.Segments.IndexOf(seg);

            List<string> known = new List<string>();
            // If the attribute's name is not one of the document's headings, no values are read
            // from the products, and only the values from copies are known.
            if (read >= 0)
            {
                foreach (ProductObj product in doc.Products)
                {
                    // A product counts for this segment only where this is the first segment that
                    // covers it, the same first-rule-wins order the segments are listed in. So the
                    // values gathered are those of this segment's own products, not of every
                    // product in the document.
                    if (model.Segments.FindIndex(s => s.Covers(product)) != ofThis)
                        continue;

                    // Where a product has no classification at that heading, it reads as the empty
                    // string. An empty value is then one of the values the matrix can name.
                    string value = product.Classifications != null && read < product.Classifications.Count ? product.Classifications[read] ?? string.Empty : string.Empty;
                    if (!known.Contains(value))
                        known.Add(value);
                }
            }
            // Values that come from copies of the heading are added after the data's values, each
            // only once. This lets a value that no product of the segment shows still be named in
            // RemoveValues or Strengths.
            foreach (string value in CopiesOfAHeading(attr, seg, known))
            {
                if (!known.Contains(value))
                    known.Add(value);
            }

            // The default is what a pair the segment's matrix does not hold takes; it is reported only where it changes.
            if (entry.DefaultStrength.HasValue && entry.DefaultStrength.Value != attr.DefaultStrength)
            {
                attr.DefaultStrength = entry.DefaultStrength.Value;
                did.Add($"segment '{seg.Name}' {attr.Name}: a pair its matrix does not hold now takes {entry.DefaultStrength.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}");
            }

            List<string> taken = new List<string>();
            foreach (string asked in entry.RemoveValues)
            {
                // The first value that cannot be resolved ends the whole call. Changes already
                // made to the attribute stay made, such as a new default strength or values
                // removed earlier in the list, but no line reports them to did.
                string kept = DemandOneValueOfAMatrix(asked, out string value, attr, seg, known);
                if (kept != null)
                    return kept;

                // Taking a value out drops every pair in which it is either end. For example,
                // removing "Red" removes both ("Red","Blue") and ("Blue","Red").
                List<(string From, string To)> matching = attr.Strengths.Keys.Where(key => key.Item1 == value || key.Item2 == value).ToList();
                if (matching.Count > 0)
                {
                    foreach ((string From, string To) key in matching)
                        attr.Strengths.Remove(key);
                    // A value that is resolved but is in no pair of the matrix adds nothing here,
                    // so the report names only the values that were actually removed.
                    taken.Add(HeadingText(value));
                }
            }
            if (taken.Count > 0)
                did.Add($"segment '{seg.Name}' {attr.Name}: {string.Join(", ", taken)} taken out of the matrix");

            List<string> typed = new List<string>();
            foreach ((string from, string to, double strength, bool both) in entry.Strengths)
            {
                string kept = DemandOneValueOfAMatrix(from, out string one, attr, seg, known);
                if (kept != null)
                    return kept;
                kept = DemandOneValueOfAMatrix(to, out string other, attr, seg, known);
                if (kept != null)
                    return kept;
                // A pair of a value with itself is refused outright, because that strength is
                // fixed at 1 and is not held in the matrix.
                if (one == other)
                    return $"the strength from '{HeadingText(one)}' to itself is always 1: give two different values of {attr.Name}.";

                // Whether anything changed is read before the write. Typing a strength the matrix
                // already holds leaves the report silent.
                bool changed = !attr.Strengths.TryGetValue((one, other), out double before) || before != strength;
                attr.Strengths[(one, other)] = strength;
                if (both)
                {
                    // The |= means a pair counts as changed when either direction differed. If
                    // (A,B) was already 0.5 and (B,A) was 0.3, typing 0.5 with Both still reports
                    // it.
                    changed |= !attr.Strengths.TryGetValue((other, one), out double before2) || before2 != strength;
                    attr.Strengths[(other, one)] = strength;
                }
                if (changed)
                    typed.Add($"{HeadingText(one)} {(both ? "and" : "to")} {HeadingText(other)} {strength.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}");
            }
            if (typed.Count > 0)
                did.Add($"segment '{seg.Name}' {attr.Name}: {SubsCount(typed.Count, "strength")} typed ({string.Join(", ", typed.Take(12))}{(typed.Count > 12 ? ", ..." : string.Empty)})");
            return null;
        }

        /// <summary>The note that goes with typed strengths, and, where the document has substitute data, that a Build replaces them.</summary>
        private static string DemandTypedNote(DocumentObj doc)
            => "Typed strengths are a judgement, not worked out from substitute data: say so to the user."
               + (doc.Substitutes != null && doc.Substitutes.Count > 0 ? " A Build works every strength out again from the data and replaces them." : string.Empty);
        /// <summary>
        /// A demand model as lines: what it is asked of, what is done with each segment and each attribute, and its
        /// settings. Each line of a segment is sized from the layout the build would use, which the next build takes
        /// anyway, so the answer is what the tools would do rather than what it was last asked for.
        /// </summary>
        private static List<string> DemandModelText(DocumentObj doc, CoverageDemandModel model)
        {
            List<string> lines = new List<string>();
            CoverageLayout layout = CoveragePrediction.Layout(model, doc);
            int[] sized = new int[model.Segments.Count];
            // Each entry of layout.Segment is a product's segment index. Negative entries belong
            // to products that no segment takes, and they are not counted.
            foreach (int s in layout.Segment)
            {
                if (s >= 0) sized[s]++;
            }

            lines.Add($"Demand model '{model.Name}'. Rate of sale measure: {DemandMeasureName(doc, model.RateOfSaleMeasureCode)}; distribution measure: {DemandMeasureName(doc, model.DistributionMeasureCode)}; " +
                      $"predicted sales shown as: {DemandMeasureName(doc, model.DemandMeasureCode)}; period: {DemandTime(doc, model.TimeIndex)} ({DemandTimeCode(model.TimeIndex)}); " +
                      $"lost shares from substitute data set: {(string.IsNullOrEmpty(model.SubstituteSetName) ? "none" : $"'{model.SubstituteSetName}'")}.");
            lines.Add("Segments, in order (a product goes to the first whose rule it meets). Default lost share = the share of a product's sales that nothing else picks up, for a product with none of its own in the substitute data. " +
                      "Cover curve: none = cover is the share of the product's similar rate of sale in range; a setting above 0 lifts cover above that share, more the smaller it is. " +
                      "Weight = the power an attribute's strengths are raised to: 1 as the data shows them, lower softens them, 0 ignores the attribute.");
            lines.Add("Segment\tRule\tProducts\tDefault lost share\tCover curve\tAttributes (weight)");
            for (int s = 0; s < model.Segments.Count; s++)
            {
                CoverageSegment seg = model.Segments[s];
                string rule = seg.Definition?.RuleDescription ?? string.Empty;
                // An empty rule takes every product left over. A rule that was not understood
                // takes none, which the products count shows as 0.
                lines.Add($"{seg.Name}\t{(rule.Length == 0 ? "(none: every product left)" : rule + (seg.IsValid ? string.Empty : " (not understood, so it takes no product)"))}\t" +
                          $"{sized[s]}\t{SubsPercent(seg.DefaultLostShare)}\t{(seg.Curve > 0 ? seg.Curve.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "none")}\t" +
                          (seg.Attributes.Count == 0 ? "none: similarity is by size only" : string.Join("; ", seg.Attributes.Select(a => $"{a.Name} ({a.Weight.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)})"))));
            }
            // Cross-segment strengths are listed strongest first.
            if (model.CrossSegment.Count > 0)
                lines.Add($"Between segments (how far a product of the second stands in for one of the first, against 1 for a like product of its own segment): {string.Join("; ", model.CrossSegment.OrderByDescending(c => c.Value).Select(c => $"{c.Key.Item1} to {c.Key.Item2} {c.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}"))}.");

            lines.Add($"Lost share scale {model.LostShareScale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}, give-up scale {model.GiveUpScale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} (1 = as the model has them). {model.ScalesNote ?? "These are the user's judgements, changed with Action 'Edit': a lost share scale below 1 means less is lost from a full range (a flatter far end); a give-up scale below 1 means fewer shoppers stop looking when their substitute is missing (a faster start, so a small range keeps more)."}");
            lines.AddRange(DemandMeasureNotes(doc, model));
            lines.AddRange(CoverageModelHealth.Describe(CoverageModelHealth.Check(doc, model)));
            if (model.CalculatedClassifications.Count > 0)
                lines.Add($"Calculated classifications the model uses, which it takes with it to settings: {string.Join(", ", model.CalculatedClassifications.Select(c => c.Item1))}.");
            return lines;
        }

        /// <summary>Stores a demand model in the application's settings, which is how one comes to open in the next document.</summary>
        private static string DemandModelToSettings(DocumentObj doc, CoverageDemandModel model, bool asDefault)
        {
            // The calculated classifications are carried onto the model before its settings string
            // is taken below. Both the saved string and the closing message then reflect them.
            model.CarryCalculatedClassifications(doc);
            // A missing collection is created and assigned to the settings first, so the model has
            // a list to be added to.
            System.Collections.Specialized.StringCollection all = Spanner2.Properties.Settings.Default.CoverageDemandModels ?? (Spanner2.Properties.Settings.Default.CoverageDemandModels = new System.Collections.Specialized.StringCollection());

            // Found by name exactly first and without regard to case after, the order a segment is looked up in too.
            List<string> names = all.OfType<string>().Select(CoverageDemandModel.NameOf).ToList();
            // A model is matched by exact name first, then by name ignoring case. This way a
            // case-only difference replaces the existing entry instead of adding a near-duplicate.
            int at = names.IndexOf(model.Name);
            if (at < 0)
                at = names.FindIndex(name => string.Equals(name, model.Name, StringComparison.OrdinalIgnoreCase));
            bool replaces = at >= 0;

            // Replacing overwrites a saved model, so it asks for the delete permission. Adding a
            // new model asks only for the write permission. A refusal returns before settings are
            // touched.
            string denied = replaces ? AiPermissionRefusal(AiPermission.DeleteSettings, $"replacing the demand model {model.Name} in settings")
                                     : AiPermissionRefusal(AiPermission.WriteSettings, $"saving the demand model {model.Name} to settings");
            if (denied != null)
                return denied;

            if (replaces)
                all[at] = model.SettingsString;
            else
            {
                all.Add(model.SettingsString);
                // A new model's position is the end of the list, which is what the default setting
                // below has to point at.
                at = all.Count - 1;
            }

            // The default is stored as a position in the saved list, not as a name. Without
            // asDefault, the existing default index is left as it was.
            if (asDefault)
                Spanner2.Properties.Settings.Default.DefaultCoverageDemandModel = at;

            // The save is what persists the change. Without it, the edit lasts only for this run.
            Spanner2.Properties.Settings.Default.Save();
            return $"Saved to settings as '{model.Name}'{(replaces ? ", replacing the model of that name" : string.Empty)}" +
                   $"{(asDefault ? ", and made the default for new documents" : string.Empty)}." +
                   (model.CalculatedClassifications.Count > 0 ? $" It carries the calculated classifications it uses ({string.Join(", ", model.CalculatedClassifications.Select(c => c.Item1))}), which a document that lacks them is given with the model." : string.Empty);
        }
        /// <summary>A value of a heading as it is written back to the AI: the empty value as (blank).</summary>
        private static string HeadingText(string value) => string.IsNullOrEmpty(value) ? "(blank)" : value;

        /// <summary>
        /// The values that the attribute's matrix of the segment holds (each end of each pair), copies of the heading's
        /// values that no product of the segment need still show, less those already in known.
        /// </summary>
        private static List<string> CopiesOfAHeading(CoverageAttribute attr, CoverageSegment seg, List<string> known)
        {
            return attr.Strengths.Keys.SelectMany(key => new[] { key.From ?? string.Empty, key.To ?? string.Empty })
                       .Distinct().Where(value => !known.Contains(value)).ToList();
        }

        /// <summary>
        /// Finds the value the AI asked for among the known values of the attribute (exactly, else ignoring case; "(blank)"
        /// or nothing for the empty value). Null with the value found, or the refusal when it is none of them.
        /// </summary>
        private static string DemandOneValueOfAMatrix(string asked, out string value, CoverageAttribute attr, CoverageSegment seg, List<string> known)
        {
            string wanted = asked == null || asked.Trim().Equals("(blank)", StringComparison.OrdinalIgnoreCase) ? string.Empty : asked.Trim();
            value = known.FirstOrDefault(k => k == wanted) ?? known.FirstOrDefault(k => string.Equals(k, wanted, StringComparison.OrdinalIgnoreCase));
            if (value != null)
                return null;
            return $"segment '{seg.Name}' {attr.Name} has no value '{asked}': its values are {(known.Count == 0 ? "none" : string.Join(", ", known.Take(ClashListLimit).Select(HeadingText)))}";
        }
    }
}
