/*
 * Carries out an AI tool's actions on a document's demand model: editing its numbers and names,
 * building one by hand when there is no substitute data, applying one saved in settings, and
 * removing it. Each action checks its request and returns a "Not changed", "Not built" or "Not
 * applied" message at the first problem, before the document is touched. Only once everything
 * passes does it give the model to doc.ChangeCoverageModel with the call's ID, which is what
 * UndoLast then undoes. Replies are plain sentences joined by newlines, and later lines add notes
 * about measures, health and settings. Two small helpers find a planogram by ID or name and say
 * why a model can't predict.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Spanner2;

public static partial class AiTools
{
    /// <summary>
    /// Edits the document's model field by field and returns one report line listing every change
    /// made, or the reason nothing was changed.
    /// </summary>
    private static string DemandModelEdit(DocumentObj doc, AiDataTransferModels.DemandModelRequest request, string callID)
    {
        if (doc.CoverageModel == null)
        {
            return "Not changed: the document has no demand model to edit. Build one with Action 'Build'.";
        }

        // The model is rebuilt from the current model's settings string, and every change below
        // goes to this object. Because of that, any early return leaves the document's model as it
        // was, and nothing reaches the document until ChangeCoverageModel further down.
        var model = CoverageDemandModel.FromSettingsString(doc.CoverageModel.SettingsString);
        var changes = new List<string>();

        // A blank Name leaves the name alone. The name is compared after trimming, so " Core " on
        // a model already named "Core" records no change.
        if (!string.IsNullOrWhiteSpace(request.Name) && request.Name.Trim() != model.Name)
        {
            model.Name = request.Name.Trim();
            changes.Add($"named '{model.Name}'");
        }

        // The codes and period are copied into locals because the helpers below update them by
        // ref. The model itself only takes them once all four checks have passed.
        var demandMeasure = model.DemandMeasureCode;
        var distributionMeasure = model.DistributionMeasureCode;
        var rateOfSaleMeasure = model.RateOfSaleMeasureCode;
        var time = model.TimeIndex;
        // The ?? chain stops at the first helper that returns a reason; a null result means that
        // value was accepted. The later checks then never run.
        var why = DemandMeasure(doc, request.DemandMeasure, nameof(request.DemandMeasure), ref demandMeasure) ??
            DemandMeasure(doc, request.DistributionMeasure, nameof(request.DistributionMeasure), ref distributionMeasure) ??
            DemandMeasure(doc, request.RateOfSaleMeasure, nameof(request.RateOfSaleMeasure), ref rateOfSaleMeasure) ??
            DemandTimeIndex(request.Time, ref time);
        if (why != null)
        {
            return $"Not changed: {why}";
        }

        // Each value is compared with the model's, so a request that repeats the current value
        // adds no line to changes.
        if (demandMeasure != model.DemandMeasureCode)
        {
            model.DemandMeasureCode = demandMeasure;
            changes.Add($"predicted sales shown as {DemandMeasureName(doc, demandMeasure)}");
        }

        if (distributionMeasure != model.DistributionMeasureCode)
        {
            model.DistributionMeasureCode = distributionMeasure;
            changes.Add($"distribution measure {DemandMeasureName(doc, distributionMeasure)}");
        }

        if (rateOfSaleMeasure != model.RateOfSaleMeasureCode)
        {
            model.RateOfSaleMeasureCode = rateOfSaleMeasure;
            changes.Add($"rate of sale measure {DemandMeasureName(doc, rateOfSaleMeasure)}");
        }

        if (time != model.TimeIndex)
        {
            model.TimeIndex = time;
            changes.Add($"period {DemandTime(doc, time)}");
        }

        // Which substitute data set the model's lost shares come from: one the document has, found
        // exactly or without case.
        if (request.DataSetName != null)
        {
            var setName = request.DataSetName.Trim();
            if (setName.Length > 0)
            {
                // An exact match is preferred. A match that ignores case is used only when there
                // is no exact one, so "stores" finds "Stores" unless a set called "stores" exists.
                // If the document has no Substitutes at all, found stays null and the message
                // lists no sets.
                var found = doc.Substitutes?.FirstOrDefault(s => s == setName)
                    ?? doc.Substitutes?.FirstOrDefault(s => string.Equals(s, setName, StringComparison.OrdinalIgnoreCase));
                if (found == null)
                {
                    return $"Not changed: the document has no substitute data set '{setName}'." + (doc.Substitutes == null ? string.Empty : $" {SubsSets(doc)}");
                }

                // The set name is stored with the document's own capitals, not the request's.
                setName = found;
            }

            if (setName != model.SubstituteSetName)
            {
                model.SubstituteSetName = setName;
                changes.Add(setName.Length == 0 ? "lost shares taken from each segment's default only" : $"lost shares read from substitute data set '{setName}'");
            }
        }

        if (request.LostShareScale is { } lostScale)
        {
            // The message gives the accepted range as 0 to 5; the test itself is ScaleUsable's.
            if (!CoverageDemandModel.ScaleUsable(lostScale))
            {
                return $"Not changed: LostShareScale must be from 0 to {5d.ToString(System.Globalization.CultureInfo.InvariantCulture)} (1 = lost shares as the data and the segments have them; 0.7 = 70% of them).";
            }

            if (lostScale != model.LostShareScale)
            {
                model.LostShareScale = lostScale;
                changes.Add($"lost share scale {lostScale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}");
            }
        }

        if (request.GiveUpScale is { } giveUpScale)
        {
            if (!CoverageDemandModel.ScaleUsable(giveUpScale))
            {
                return $"Not changed: GiveUpScale must be from 0 to {5d.ToString(System.Globalization.CultureInfo.InvariantCulture)} (1 = each segment's cover curve as it is; 0.5 = half as many shoppers stop looking when their substitute is missing).";
            }

            if (giveUpScale != model.GiveUpScale)
            {
                model.GiveUpScale = giveUpScale;
                changes.Add($"give-up scale {giveUpScale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}");
            }
        }

        // This flag is set only when typed strengths actually added a change line. It decides
        // whether DemandTypedNote is added to the report.
        var weightsTyped = false;
        // A null Segments list is treated as empty, so a call that only changes measures or scales
        // works.
        foreach (var segmentRequest in request.Segments ?? [])
        {
            var segmentName = segmentRequest?.Name?.Trim();
            if (string.IsNullOrEmpty(segmentName))
            {
                return "Not changed: every entry of Segments needs the Name of a segment of the model.";
            }

            // Only segments the model already has can be edited. A name that matches none returns
            // the helper's problem text, because segments are added only by a Build.
            var problem = DemandSegment(model, segmentName, out var segment);
            if (problem != null)
            {
                return $"Not changed: {problem} Segments are added and removed by building again (Action 'Build').";
            }

            // The name from before this request is kept for messages and for renaming the
            // cross-segment keys, since NewName is only applied at the end.
            var was = segment.Name;

            // A null Rule leaves the rule alone, and a Rule that trims to "" clears it so the
            // segment takes every product left. The new rule is written before IsValid is asked,
            // because validity is read from the definition; a rule that is not understood returns
            // without committing anything.
            if (segmentRequest.Rule != null && segmentRequest.Rule.Trim() != (segment.Definition.RuleDescription ?? string.Empty))
            {
                segment.Definition.RuleDescription = segmentRequest.Rule.Trim();
                if (!segment.IsValid)
                {
                    return $"Not changed: the rule of segment '{was}' was not understood: {segmentRequest.Rule}. {DemandRuleHint}";
                }

                changes.Add($"segment '{was}' rule: " + (segmentRequest.Rule.Trim().Length == 0 ? "none, so it takes every product left" : segment.Definition.RuleDescription));
            }

            if (segmentRequest.Curve is { } curve)
            {
                // NaN, infinity and negative curves are refused. 0 is reported as "none", meaning
                // cover is the share itself.
                if (!double.IsFinite(curve) || curve < 0)
                {
                    return $"Not changed: the Curve of segment '{was}' must be 0 (cover is the share itself) or above.";
                }

                if (curve != segment.Curve)
                {
                    segment.Curve = curve;
                    changes.Add($"segment '{was}' cover curve " + (curve > 0 ? curve.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "none"));
                }
            }

            // What is lost of a product's sales when it is out of range.
            if (segmentRequest.DefaultLostShare is { } defaultLost)
            {
                // The share is a fraction of sales. For example, 0.25 means a quarter is lost, and
                // 1.5 is refused.
                if (!double.IsFinite(defaultLost) || defaultLost < 0 || defaultLost > 1)
                {
                    return $"Not changed: the DefaultLostShare of segment '{was}' must be from 0 to 1 (0.25 = a quarter of a product's sales is lost when it is out of range).";
                }

                if (defaultLost != segment.DefaultLostShare)
                {
                    segment.DefaultLostShare = defaultLost;
                    changes.Add($"segment '{was}' default lost share {SubsPercent(defaultLost)}");
                }
            }

            foreach (var raw in segmentRequest.Attributes ?? [])
            {
                // DemandAttribute returns a message for an entry it can't read, and otherwise
                // fills asked with the name, an optional weight and any strengths.
                var entry = DemandAttribute(raw, out var asked);
                if (entry != null)
                {
                    return $"Not changed: segment '{was}': {entry}.";
                }

                // Attributes are found ignoring case. A missing one is refused, because attributes
                // are added only by building again.
                var attribute = segment.Attributes.FirstOrDefault(a => string.Equals(a.Name, asked.Name, StringComparison.OrdinalIgnoreCase));
                if (attribute == null)
                {
                    return $"Not changed: segment '{was}' has no attribute '{asked.Name}' (its attributes: {(segment.Attributes.Count == 0 ? "none" : string.Join(", ", segment.Attributes.Select(a => a.Name)))}). " +
                        "An attribute is added by building again (Action 'Build'), giving the segment's Attributes.";
                }

                // An entry with neither a Weight nor strengths would change nothing, so it is
                // refused with an example entry.
                if (!asked.Weight.HasValue && !asked.TypesStrengths)
                {
                    return $"Not changed: give a Weight for '{attribute.Name}' in segment '{was}', e.g. {{\"Name\": \"{attribute.Name}\", \"Weight\": 0.8}} (0 ignores the attribute), or its Strengths, DefaultStrength or RemoveValues.";
                }

                if (asked.Weight is { } weight && weight != attribute.Weight)
                {
                    attribute.Weight = weight;
                    changes.Add($"segment '{was}' {attribute.Name} weight {weight.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}");
                }

                if (asked.TypesStrengths)
                {
                    // DemandTypeStrengths appends its own lines to changes. Comparing the count
                    // before and after tells whether it changed anything.
                    var before = changes.Count;
                    var note = DemandTypeStrengths(doc, model, segment, attribute, asked, changes);
                    if (note != null)
                    {
                        return $"Not changed: segment '{was}': {note}";
                    }

                    weightsTyped |= changes.Count > before;
                }
            }

            // The rename is skipped when NewName is blank or equals the current name. The clash
            // test compares names with case, and ReferenceEquals keeps the segment from clashing
            // with itself.
            if (!string.IsNullOrWhiteSpace(segmentRequest.NewName) && segmentRequest.NewName.Trim() != was)
            {
                var newName = segmentRequest.NewName.Trim();
                if (model.Segments.Any(s => !ReferenceEquals(s, segment) && s.Name == newName))
                {
                    return $"Not changed: the model already has a segment '{newName}'.";
                }

                segment.Definition.GroupName = newName;
                // CrossSegment is keyed by pairs of segment names, so every key naming the old
                // segment is moved to the new name. The keys are copied with ToList first because
                // the dictionary is changed inside the loop. For example, renaming A to C turns
                // ("A","B") into ("C","B") and ("A","A") into ("C","C"), and the shares are kept.
                foreach (var key in model.CrossSegment.Keys.Where(k => k.Item1 == was || k.Item2 == was).ToList())
                {
                    var share = model.CrossSegment[key];
                    model.CrossSegment.Remove(key);
                    model.CrossSegment[(key.Item1 == was ? newName : key.Item1, key.Item2 == was ? newName : key.Item2)] = share;
                }

                changes.Add($"segment '{was}' named '{newName}'");
            }
        }

        // Whether anything changed is judged by the settings string, not by the changes list. If
        // they match, nothing is committed. The message then depends on whether the request named
        // changes or segments, or gave nothing to change.
        if (model.SettingsString == doc.CoverageModel.SettingsString)
        {
            return changes.Count != 0 || (request.Segments != null && request.Segments.Count != 0)
                ? "Nothing changed: the model already has these values."
                : "Nothing changed: the call gives nothing to change. GetGuide 'Demand Model' has the parameters of each Action.";
        }

        // The edited model is committed under callID so that UndoLast can undo it. The notes after
        // this describe the committed model.
        doc.ChangeCoverageModel(model, callID);
        var report = new List<string>
        {
            $"Demand model '{model.Name}' changed: {string.Join("; ", changes)}. UndoLast undoes it.",
        };
        if (weightsTyped)
        {
            report.Add(DemandTypedNote(doc));
        }

        if (model.ScalesNote != null)
        {
            report.Add(model.ScalesNote);
        }

        report.AddRange(DemandMeasureNotes(doc, model));
        report.AddRange(CoverageModelHealth.Describe(CoverageModelHealth.Check(doc, model)));
        // Saving happens only after the commit, so settings get the model the document now uses.
        if (request.SaveToSettings)
        {
            report.Add(DemandModelToSettings(doc, model, request.AsDefault));
        }

        return string.Join("\n", report);
    }

    /// <summary>
    /// Makes a model from segments, rules and attributes the request gives, with no substitute data
    /// to work numbers out from. Preview shows the result without committing it.
    /// </summary>
    private static string DemandModelBuildWithoutData(DocumentObj doc, AiDataTransferModels.DemandModelRequest request, string callID)
    {
        // Content is accepted only as "Strengths", in any case, or left blank. Anything else is
        // refused.
        var strengths = string.Equals(request.Content?.Trim(), "Strengths", StringComparison.OrdinalIgnoreCase);
        if (!strengths && !string.IsNullOrWhiteSpace(request.Content))
        {
            return $"Not built: with Action 'Build', Content is 'Strengths' (to add the strengths to the report) or left out, not '{request.Content}'.";
        }

        // A data set can't be named because the document has none.
        if (!string.IsNullOrWhiteSpace(request.DataSetName))
        {
            return $"Not built: the document has no substitute data, so it has no data set '{request.DataSetName.Trim()}'. ImportSubstituteData imports it (GetGuide 'Substitute Data'); " +
                "without it, leave DataSetName out to make a model by hand.";
        }

        // The user's judgement, set only with Action 'Edit'.
        if (request.LostShareScale is not null || request.GiveUpScale is not null)
        {
            return "Not built: LostShareScale and GiveUpScale are the user's judgements, set with Action 'Edit'.";
        }

        var existing = doc.CoverageModel;
        // Without segments there is nothing to build. The message differs depending on whether the
        // document already has a model to edit.
        if (request.Segments == null || request.Segments.Count == 0)
        {
            return "Not built: the document has no substitute data, so a build can work nothing out. " + (existing == null
                ? $"To make a model by hand give its Segments, each with its Rule and Attributes; its numbers are then as you give them or type them with Action 'Edit' (GetGuide 'Demand Model')."
                : "Give Segments to change the model's segments or attributes (the numbers of those that stay are kept), or change its numbers with Action 'Edit'.");
        }

        // The measures and period start from the existing model, or from doc.NewCoverageModel when
        // there is none. Request values then override them through the helpers below.
        var defaults = existing ?? doc.NewCoverageModel();
        var given = new CoverageBuildRequest
        {
            Name = !string.IsNullOrWhiteSpace(request.Name) ? request.Name.Trim() : existing?.Name ?? "Demand model",
            DemandMeasureCode = defaults.DemandMeasureCode,
            DistributionMeasureCode = defaults.DistributionMeasureCode,
            RateOfSaleMeasureCode = defaults.RateOfSaleMeasureCode,
            TimeIndex = defaults.TimeIndex,
            // The scales are kept from the existing model or left at 1.
            LostShareScale = existing?.LostShareScale ?? 1,
            GiveUpScale = existing?.GiveUpScale ?? 1,
        };

        // The helpers write straight into the fields of given through ref, so a value the request
        // leaves out keeps its default.
        var why = DemandMeasure(doc, request.DemandMeasure, nameof(request.DemandMeasure), ref given.DemandMeasureCode) ??
            DemandMeasure(doc, request.DistributionMeasure, nameof(request.DistributionMeasure), ref given.DistributionMeasureCode) ??
            DemandMeasure(doc, request.RateOfSaleMeasure, nameof(request.RateOfSaleMeasure), ref given.RateOfSaleMeasureCode) ??
            DemandTimeIndex(request.Time, ref given.TimeIndex);
        if (why != null)
        {
            return $"Not built: {why}";
        }

        // Typed strengths can only be set on segments and attributes that exist, so they are
        // collected here and applied after the build.
        var typed = new List<(string Segment, DemandAttributeEntry Entry)>();
        foreach (var segmentRequest in request.Segments)
        {
            var segmentName = segmentRequest?.Name?.Trim();
            if (string.IsNullOrEmpty(segmentName))
            {
                return "Not built: every segment needs a Name.";
            }

            if (segmentRequest.NewName != null)
            {
                return $"Not built: segment '{segmentName}' gives NewName, which is for Action 'Edit'.";
            }

            // Curve and DefaultLostShare are only checked here and are written onto the built
            // model further down. That way a bad value stops the call before anything is built.
            if (segmentRequest.Curve is { } curve && (!double.IsFinite(curve) || curve < 0))
            {
                return $"Not built: the Curve of segment '{segmentName}' must be 0 (cover is the share itself) or above.";
            }

            if (segmentRequest.DefaultLostShare is { } defaultLost && (!double.IsFinite(defaultLost) || defaultLost < 0 || defaultLost > 1))
            {
                return $"Not built: the DefaultLostShare of segment '{segmentName}' must be from 0 to 1 (0.25 = a quarter of a product's sales is lost when it is out of range).";
            }

            // A segment without a Rule gets an empty rule.
            given.Segments.Add((segmentName, segmentRequest.Rule?.Trim() ?? string.Empty));
            if (segmentRequest.Attributes is { Count: > 0 })
            {
                var names = new List<string>();
                var weights = new Dictionary<string, double>();
                foreach (var raw in segmentRequest.Attributes)
                {
                    var entry = DemandAttribute(raw, out var asked);
                    if (entry != null)
                    {
                        return $"Not built: segment '{segmentName}': {entry}.";
                    }

                    // A classification of the document; its capitals are those of the product data.
                    var heading = doc.ClassificationHeadings.FirstOrDefault(h => h == asked.Name)
                        ?? doc.ClassificationHeadings.FirstOrDefault(h => string.Equals(h, asked.Name, StringComparison.OrdinalIgnoreCase));
                    if (heading == null)
                    {
                        return $"Not built: segment '{segmentName}': '{asked.Name}' is not a classification of the document. " +
                            $"Its classifications: {string.Join(", ", doc.ClassificationHeadings)}.";
                    }

                    asked.Name = heading;
                    // Entries that resolve to the same heading are listed once, and the last
                    // weight given for them wins. For example, "brand" at 0.5 then "Brand" at 0.8
                    // gives one Brand attribute with weight 0.8.
                    if (!names.Contains(heading))
                    {
                        names.Add(heading);
                    }

                    if (asked.Weight is { } weight)
                    {
                        weights[heading] = weight;
                    }

                    // Typed strengths are set once the model is built.
                    if (asked.TypesStrengths)
                    {
                        typed.Add((segmentName, asked));
                    }
                }

                given.Attributes[segmentName] = names;
                // A segment's weights are passed only when at least one was given, so attributes
                // without one keep the builder's value.
                if (weights.Count > 0)
                {
                    given.Weights[segmentName] = weights;
                }
            }
        }

        var result = CoverageModelBuilder.BuildWithoutData(doc, given, existing);
        if (result.Error != null)
        {
            // When the builder's error concerns a segment's rule, the rule hint is added.
            return $"Not built: {result.Error}" + (result.Error.Contains("rule of segment") ? $" {DemandRuleHint}" : string.Empty);
        }

        var model = result.Model;
        // Each requested segment is looked up on the built model by its trimmed name. Only the
        // Curve and DefaultLostShare values it gives are set.
        foreach (var given1 in request.Segments)
        {
            var segment = model.Segments.First(seg => seg.Name == given1.Name.Trim());
            if (given1.Curve is { } curve)
            {
                segment.Curve = curve;
            }

            if (given1.DefaultLostShare is { } defaultLost)
            {
                segment.DefaultLostShare = defaultLost;
            }
        }

        // The strengths the request types, set on the model just built.
        var typedNotes = new List<string>();
        // Typed strengths go onto the new model here, and their lines are collected in typedNotes
        // for the report.
        foreach (var (segmentName, entry) in typed)
        {
            var segment = model.Segments.First(seg => seg.Name == segmentName);
            var note = DemandTypeStrengths(doc, model, segment, segment.Attributes.First(a => a.Name == entry.Name), entry, typedNotes);
            if (note != null)
            {
                return $"Not built: segment '{segmentName}': {note}";
            }
        }

        var report = new List<string>();
        if (request.Preview)
        {
            report.Add("Preview: nothing has been changed.");
        }

        report.Add($"Demand model '{model.Name}' made without substitute data, so nothing was worked out: every number is as given, kept from the document's earlier model, or at its starting value. " +
            "Starting values: a weight of 1, a default lost share of 0 (nothing is lost when a product is out of range, so set it), no cover curve, and a strength of 1 for every pair of an attribute's values (so the attribute tells nothing apart until its strengths are typed). Change them with Action 'Edit'.");
        if (typedNotes.Count > 0)
        {
            report.Add($"Typed: {string.Join("; ", typedNotes)}. {DemandTypedNote(doc)}");
        }

        // Every segment left with a lost share of 0 or less is named, because a share of 0 means
        // nothing is lost when a product is out of range.
        if (model.Segments.Any(seg => seg.DefaultLostShare <= 0))
        {
            report.Add($"Default lost share is 0 for: {string.Join(", ", model.Segments.Where(seg => seg.DefaultLostShare <= 0).Select(seg => "'" + seg.Name + "'"))}. Ask the " +
                $"user what share of a product's sales they judge is lost when it is not ranged, and set it with Edit.");
        }

        report.AddRange(DemandModelText(doc, model));

        if (strengths)
        {
            // 0 or a negative MaxRows gives 50, and larger values are capped at 2000. For example,
            // 5000 becomes 2000 and -3 becomes 50.
            var maxRows = Math.Max(1, Math.Min(2000, request.MaxRows <= 0 ? 50 : request.MaxRows));
            report.Add("Strengths. Strength = how far a product with the To value stands in for one with the From value: 1 = as well as a product with the same value, 0 = not at all. The " +
                "similarity of two products multiplies the strengths of the segment's attributes, each raised to the power of its weight. Strengths come from the substitute data when a model is built; " +
                "the user can also type them, and add or remove values, in the Demand Model editor (this tool cannot).");
            // A blank Segment or Attribute means all of them, and names are matched ignoring case.
            // Segments with no attributes are skipped.
            foreach (var segment in model.Segments.Where(seg => seg.Attributes.Count > 0 && (string.IsNullOrWhiteSpace(request.Segment) ||
                string.Equals(seg.Name, request.Segment.Trim(), StringComparison.OrdinalIgnoreCase))))
            {
                report.Add($"Segment '{segment.Name}':");
                report.AddRange(DemandStrengthLines(segment, segment.Attributes.Where(a => string.IsNullOrWhiteSpace(request.Attribute)
                    || string.Equals(a.Name, request.Attribute.Trim(), StringComparison.OrdinalIgnoreCase)).ToList(), maxRows));
            }
        }

        // A preview returns before the commit, so the document keeps its model and SaveToSettings
        // has no effect.
        if (request.Preview)
        {
            report.Add($"Call again without Preview to give the document this model.{(request.SaveToSettings ? " It was not saved to settings, as this is a preview." : string.Empty)}");
            return string.Join("\n", report);
        }

        // The built model replaces any existing one under callID, and the report names the model
        // it replaced.
        doc.ChangeCoverageModel(model, callID);
        report.Add($"The document now uses this model{(existing == null ? string.Empty : $", in place of '{existing.Name}'")}; UndoLast undoes it. Action 'Predict' reads what it predicts for a range.");
        if (request.SaveToSettings)
        {
            report.Add(DemandModelToSettings(doc, model, request.AsDefault));
        }

        return string.Join("\n", report);
    }

    /// <summary>
    /// Gives the document a copy of a demand model saved in settings, chosen by Name or by the
    /// saved default.
    /// </summary>
    private static string DemandModelUseFromSettings(DocumentObj doc, AiDataTransferModels.DemandModelRequest request, string callID)
    {
        // Reading settings needs the ReadSettings permission. A refusal text is returned before
        // settings are read.
        var refused = AiPermissionRefusal(AiPermission.ReadSettings, "reading the demand models saved in settings", "");
        if (refused != null)
        {
            return refused;
        }

        // A missing settings collection is treated as an empty list.
        var saved = Properties.Settings.Default.CoverageDemandModels?.OfType<string>().ToList() ?? new List<string>();
        if (saved.Count == 0)
        {
            return "Not applied: no demand model is saved in settings.";
        }

        var names = saved.Select(CoverageDemandModel.NameOf).ToList();
        int index;
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            // With no Name, a single saved model is used. Otherwise the saved default index is
            // used, and an index outside the list asks for a name. For example, with three saved
            // models and a default of -1, nothing is applied.
            index = saved.Count == 1 ? 0 : Properties.Settings.Default.DefaultCoverageDemandModel;
            if (index < 0 || index >= saved.Count)
            {
                return $"Not applied: name the model in Name. {DemandModelsInSettings()}";
            }
        }
        else
        {
            var name = request.Name.Trim();
            // An exact name is preferred. The first name matching while ignoring case is the
            // fallback.
            index = names.IndexOf(name);
            if (index < 0)
            {
                index = names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            }

            if (index < 0)
            {
                return $"Not applied: settings hold no demand model '{name}'. {DemandModelsInSettings()}";
            }
        }

        // A saved string that can't be parsed gives null and nothing is applied.
        var model = CoverageDemandModel.FromSettingsString(saved[index]);
        if (model == null)
        {
            return $"Not applied: the demand model '{names[index]}' in settings could not be read.";
        }

        // The replaced model's name and both classification lists are worked out before the
        // change, so they describe the document as it was before this model arrived.
        var replaced = doc.CoverageModel != null ? $", in place of '{doc.CoverageModel.Name}'" : string.Empty;
        var added = doc.MissingCoverageModelClassifications(model);
        // These are classifications the model calculates by formula that the document has as
        // headings but not as calculated classifications in use. They are reported as typed values
        // left as they are.
        var computed = model.CalculatedClassifications.Select(c => c.Item1).Where(name =>
            doc.ClassificationHeadings.Contains(name) && doc.CalculatedClassificationInUse(name) == null).ToList();
        doc.ChangeCoverageModel(model, callID);
        var report = new List<string> { $"The document now uses the demand model '{model.Name}' from settings{replaced}; UndoLast undoes it." };
        if (added.Count > 0)
        {
            report.Add($"Added the calculated classifications the model uses and the document did not have: {string.Join(", ", added)}. " +
                "Check their values with GetSelectedDocumentProducts or GetDistinctClassificationValues: a formula tests this document's coding, which may differ from the document the model was built in.");
        }

        if (computed.Count > 0)
        {
            report.Add($"The model was built with {string.Join(", ", computed)} worked out by a formula; this document has {(computed.Count == 1 ? "it" : "them")} as typed values, which were left as they are.");
        }

        report.AddRange(DemandModelText(doc, model));
        return string.Join("\n", report);
    }

    /// <summary>
    /// Removes the model by giving ChangeCoverageModel null under callID, so UndoLast can bring it
    /// back.
    /// </summary>
    private static string DemandModelRemove(DocumentObj doc, string callID)
    {
        if (doc.CoverageModel == null)
        {
            return "Nothing removed: the document has no demand model.";
        }

        var name = doc.CoverageModel.Name;
        doc.ChangeCoverageModel(null, callID);
        return $"Demand model '{name}' removed from the document; UndoLast undoes it. A copy saved in settings is not affected." +
            (doc.DemandModel != null ? " The document's demand model of the earlier kind now gives its predicted sales." : string.Empty);
    }

    // The planogram of the identifier or name given, or otherwise the one passed in. Null, or a
    // message where the name matches no planogram.
    private static string DemandPlanogram(DocumentObj doc, string asked, PlanogramObj otherwise, out PlanogramObj plan)
    {
        // plan is set to otherwise first, so a blank name returns it with no message.
        plan = otherwise;
        if (string.IsNullOrWhiteSpace(asked))
        {
            return null;
        }

        var name = asked.Trim();
        // The ID is tried before the name, both ignoring case. When nothing matches, plan ends up
        // null and the message lists every planogram as its ID and name.
        plan = doc.Planograms.FirstOrDefault(p => string.Equals(p.ID, name, StringComparison.OrdinalIgnoreCase))
            ?? doc.Planograms.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        return plan != null ? null : $"The document has no planogram '{name}'. Its planograms: {string.Join(", ", doc.Planograms.Select(p => $"{p.ID} '{p.Name}'"))}.";
    }

    // Why a model the document has can't predict.
    private static string DemandCantPredict(DocumentObj doc, CoverageDemandModel model)
    {
        // When the model uses no substitute demand, there are three cases: no rate of sale code at
        // all, a code the document has but with no outlet or channel sales to read, or a code the
        // document doesn't have.
        if (!model.UsesSubstituteDemand)
        {
            return string.IsNullOrEmpty(model.RateOfSaleMeasureCode)
                ? "The model can't predict: it names no rate of sale measure and no substitute data set. Set RateOfSaleMeasure with Action 'Edit'."
                : doc.Measures.Any(m => m.Code == model.RateOfSaleMeasureCode)
                    ? "The model can't predict: the document has no outlet or channel with sales data to read a rate of sale from."
                    : $"The model can't predict: its rate of sale measure is {DemandMeasureName(doc, model.RateOfSaleMeasureCode)}. Set RateOfSaleMeasure with Action 'Edit'.";
        }

        // This is reached when the model does use substitute demand but still can't predict. The
        // message names the set the model refers to.
        return $"The model can't predict: it names no rate of sale measure, and the document has no substitute data set '{model.SubstituteSetName}' whose total demand could stand in for one. " +
            "Set RateOfSaleMeasure or DataSetName with Action 'Edit'.";
    }
}
