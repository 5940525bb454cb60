/*
 * Answers the demand-model tool call. It checks the JSON arguments for names the request types
 * lack, deserializes them, and dispatches on Action to helpers that read, build, edit, apply,
 * save, remove or predict with the selected document's coverage model. DemandModelGet reports the
 * model either as a summary or as strength tables from DemandStrengthLines. DemandModelBuild fills
 * a CoverageBuildRequest from the request, falling back to the document's existing model, and runs
 * CoverageModelBuilder.Build. Unless it is a preview, it installs the result with
 * ChangeCoverageModel. DemandModel returns every outcome as text, failures included, because it
 * catches exceptions itself.
 */
using System.Text.Json;
using static Spanner2.AiDataTransferModels;

namespace Spanner2;

public static partial class AiTools
{
    /// <summary>The strength lines of one segment: one table per attribute, strongest first.</summary>
    private static List<string> DemandStrengthLines(CoverageSegment segment, List<CoverageAttribute> attributes,
        int maxRows)
    {
        List<string> lines = [];
        foreach (CoverageAttribute attribute in attributes)
        {
            // Pairs whose From and To are the same value are dropped here, so the count in the
            // header and the rows below cover cross pairs only; for example, 12 entries of which 3
            // are self pairs give a count of 9.
            List<KeyValuePair<(string, string), double>> pairs =
                attribute.Strengths.Where(p => p.Key.Item1 != p.Key.Item2).ToList();
            // Invariant culture keeps the decimal point fixed whatever the UI locale. The "listed"
            // note appears only when the pairs exceed maxRows, e.g. 80 pairs with maxRows 50 lists
            // 50. The default strength stands for every pair missing from the table.
            lines.Add($"{attribute.Name}: weight {attribute.Weight.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}; " +
                      $"{SubsCount(pairs.Count, "pair", null)} of values, strongest first" +
                      (pairs.Count > maxRows ? $" ({maxRows} listed; raise MaxRows for more)" : string.Empty) +
                      $"; a pair not listed has {attribute.DefaultStrength.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}.");
            lines.Add("From\tTo\tStrength");
            // Strongest first, with ties broken by From and then To, so equal strengths come out
            // in a repeatable order; Take cuts the table to maxRows rows.
            foreach (KeyValuePair<(string From, string To), double> pair in pairs
                         .OrderByDescending(p => p.Value).ThenBy(p => p.Key.Item1).ThenBy(p => p.Key.Item2).Take(maxRows))
                lines.Add($"{pair.Key.Item1}\t{pair.Key.Item2}\t{pair.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}");
        }

        return lines;
    }


    /// <summary>The demand model a document holds, or building, editing, applying, saving or ending one.</summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA2254:Template should be a static expression", Justification = "Message")]
    [RequiresUIThread]
    public static string DemandModel(JsonElement arguments, string callID = "")
    {
        // JsonException is caught before the general handler so that a malformed parameter gets
        // the guidance text; any other exception becomes an "Error:" reply instead of propagating
        // to the caller.
        try
        {
            DocumentObj? doc = SpannerApp.SelectedDocument;
            if (doc == null)
                return "There is no open document.";
            // Names are checked before deserializing because the deserializer would otherwise
            // ignore a misspelt parameter silently. The top level is checked against
            // DemandModelRequest. Each element of a Segments array, whose name is matched
            // case-insensitively, is checked against the segment request type and reported with a
            // "Segments." prefix.
            List<string> unknown = DemandUnknownNames(arguments, typeof(AiDataTransferModels.DemandModelRequest));
            if (arguments.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty property in arguments.EnumerateObject().Where(p =>
                             p.Name.Equals("Segments", StringComparison.OrdinalIgnoreCase) &&
                             p.Value.ValueKind == JsonValueKind.Array))
                    foreach (JsonElement segment in property.Value.EnumerateArray())
                        unknown.AddRange(DemandUnknownNames(segment, typeof(AiDataTransferModels.DemandModelSegmentRequest), "Segments."));
            // Distinct avoids naming the same unknown parameter several times when several
            // segments repeat it.
            if (unknown.Count > 0)
                return "Not run: DemandModel has no parameter " +
                       String.Join(", ", unknown.Distinct().Select(u => $"'{u}'")) +
                       ". GetGuide 'Demand Model' has the parameters of each Action.";
            // Arguments that are not an object, and a deserialized null, both give a default
            // request; case-insensitive binding matches the case-insensitive name check above.
            AiDataTransferModels.DemandModelRequest request = arguments.ValueKind == JsonValueKind.Object
                ? JsonSerializer.Deserialize<AiDataTransferModels.DemandModelRequest>(arguments, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ??
                  new AiDataTransferModels.DemandModelRequest()
                : new AiDataTransferModels.DemandModelRequest();
            // An empty or whitespace Action means the first entry of DemandModelActions; the
            // lookup returns the list's own spelling, so the switch can compare exact strings.
            string asked = String.IsNullOrWhiteSpace(request.Action) ? DemandModelActions[0] : request.Action.Trim();
            string? action = DemandModelActions.FirstOrDefault(a => a.Equals(asked, StringComparison.OrdinalIgnoreCase));
            // An unmatched Action leaves action null and falls to the last arm, which echoes the
            // text as the caller gave it.
            return action switch
            {
                "Get" => DemandModelGet(doc, request),
                "Build" => DemandModelBuild(doc, request, callID),
                "Edit" => DemandModelEdit(doc, request, callID),
                "UseFromSettings" => DemandModelUseFromSettings(doc, request, callID),
                "SaveToSettings" => doc.CoverageModel == null
                    ? "Not saved: the document has no demand model. Build one with Action 'Build'."
                    : DemandModelToSettings(doc, doc.CoverageModel, request.AsDefault),
                "Remove" => DemandModelRemove(doc, callID),
                "Predict" => DemandModelPredict(doc, request),
                _ => $"Action '{request.Action}' is not one of: {String.Join(", ", DemandModelActions)}."
            };
        }
        catch (JsonException exception)
        {
            return "Not run: the parameters could not be read (" + exception.Message +
                   "). GetGuide 'Demand Model' has the parameters of each Action.";
        }
        catch (Exception exception)
        {
            return "Error: " + exception.Message;
        }
    }

    /// <summary>What the document's demand model is, at Summary detail or as one attribute's strengths.</summary>
    private static string DemandModelGet(DocumentObj doc, AiDataTransferModels.DemandModelRequest request)
    {
        // Content defaults to Summary and is matched case-insensitively to its canonical spelling;
        // any other value is rejected before the model is looked at.
        string? content = new[] { "Summary", "Strengths" }.FirstOrDefault(c =>
            c.Equals((request.Content ?? "Summary").Trim(), StringComparison.OrdinalIgnoreCase));
        if (content == null)
            return "Content '" + request.Content + "' is not one of: Summary, Strengths (with Action 'Get').";
        CoverageDemandModel? model = doc.CoverageModel;
        // doc.DemandModel is a separate, older model from doc.CoverageModel; the note is appended
        // both when there is no coverage model and to the summary.
        string legacyNote = doc.DemandModel != null
            ? " The document also holds a demand model of the earlier kind, which this tool does not read; a model " +
              "built or applied here takes its place."
            : string.Empty;
        if (model == null)
            return "The document has no demand model. Build one from its substitute data with Action 'Build', or apply " +
                   "a saved one with Action 'UseFromSettings'. " + DemandModelsInSettings() + legacyNote;
        if (content == "Summary")
        {
            List<string> lines = DemandModelText(doc, model);
            lines.Add(DemandModelsInSettings() + legacyNote);
            return String.Join('\n', lines);
        }

        // DemandSegment either sets segment or returns a message, which becomes the reply
        // unchanged.
        string? unresolved = DemandSegment(model, request.Segment, out CoverageSegment segment);
        if (unresolved != null)
            return unresolved;
        List<CoverageAttribute> attributes = segment.Attributes;
        // The attribute filter is trimmed and case-insensitive; when nothing matches, the reply
        // lists the segment's attribute names, or "none".
        if (!String.IsNullOrWhiteSpace(request.Attribute))
        {
            attributes = attributes.Where(a => String.Equals(a.Name, request.Attribute.Trim(),
                StringComparison.OrdinalIgnoreCase)).ToList();
            if (attributes.Count == 0)
                return $"Segment '{segment.Name}' has no attribute '{request.Attribute.Trim()}'. " +
                       "Its attributes: " + (segment.Attributes.Count == 0
                           ? "none"
                           : String.Join(", ", segment.Attributes.Select(a => a.Name))) + ".";
        }

        // Reached only without an Attribute filter, when the segment itself has no attributes.
        if (attributes.Count == 0)
            return $"Segment '{segment.Name}' has no attributes: similarity inside it is by size only.";
        // Zero or negative MaxRows means 50, and larger values are capped at 2000, e.g. -3 gives
        // 50 and 5000 gives 2000; the outer Max keeps at least one row.
        int maxRows = Math.Max(1, Math.Min(2000, request.MaxRows <= 0 ? 50 : request.MaxRows));
        List<string> result = [$"Demand model '{model.Name}', segment '{segment.Name}'. " + DemandStrengthsNote];
        result.AddRange(DemandStrengthLines(segment, attributes, maxRows));
        return String.Join('\n', result);
    }

    /// <summary>Builds the document's demand model from its substitute data (CoverageModelBuilder.cs).</summary>
    private static string DemandModelBuild(DocumentObj doc, AiDataTransferModels.DemandModelRequest request,
        string callID)
    {
        // A document with no substitute sets, or with an empty collection, goes to the separate
        // no-data path.
        if (doc.Substitutes == null || doc.Substitutes.Count == 0)
            return DemandModelBuildWithoutData(doc, request, callID);
        // With Build, Content may only be 'Strengths' or blank, whitespace counting as blank; the
        // null-conditional Trim keeps a missing Content from throwing.
        bool strengths = String.Equals(request.Content?.Trim(), "Strengths", StringComparison.OrdinalIgnoreCase);
        if (!strengths && !String.IsNullOrWhiteSpace(request.Content))
            return "Not built: with Action 'Build', Content is 'Strengths' (to add the strengths to the report) or left out, not '" +
                   request.Content + "'.";
        CoverageDemandModel? existing = doc.CoverageModel;

        // A document can hold several data sets of substitutes; the one the document's model was built from is preferred.
        string? dataSetName = request.DataSetName;
        // The existing model's set is used only when no name was asked for, more than one set
        // exists, and that set is still in the document; otherwise SubstituteDataSet makes the
        // choice.
        if (String.IsNullOrWhiteSpace(dataSetName) && doc.Substitutes.Count > 1 && existing != null &&
            doc.Substitutes.Contains(existing.SubstituteSetName))
            dataSetName = existing.SubstituteSetName;
        // SubstituteDataSet returns a message when it cannot resolve the name; a negative index
        // means the resolved name is not among the document's sets.
        string? unresolved = SubstituteDataSet(doc, dataSetName, out string setName, out int index);
        if (unresolved != null)
            return "Not built: " + unresolved;
        if (index < 0)
            return $"Not built: the document has no substitute data set '{setName}'. " + SubsSets(doc);

        // Measures and the time index fall back to what the document's existing model (or a new one) uses.
        CoverageDemandModel toUse = existing ?? doc.NewCoverageModel();
        // The name falls back from the trimmed request name to the existing model's name and then
        // to "Demand model". FitWeights defaults to true, and the two scales carry over from the
        // existing model or start at 1.
        CoverageBuildRequest build = new()
        {
            Name = !String.IsNullOrWhiteSpace(request.Name) ? request.Name.Trim() : existing?.Name ?? "Demand model",
            DemandMeasureCode = toUse.DemandMeasureCode,
            DistributionMeasureCode = toUse.DistributionMeasureCode,
            RateOfSaleMeasureCode = toUse.RateOfSaleMeasureCode,
            TimeIndex = toUse.TimeIndex,
            FitWeights = request.FitWeights ?? true,
            LostShareScale = existing?.LostShareScale ?? 1,
            GiveUpScale = existing?.GiveUpScale ?? 1
        };
        // Scales are refused outright, so a build request cannot carry the user's judgements; they
        // come only from the existing model.
        if (request.LostShareScale != null || request.GiveUpScale != null)
            return "Not built: LostShareScale and GiveUpScale are the user's judgements, set with Action 'Edit': " +
                   "a build neither sets nor uses them.";
        // Each helper gets its field by ref so it can replace the fallback code. The ?? chain
        // stops at the first message, so later measures and the time index are not checked once
        // one fails.
        string? measureError =
            DemandMeasure(doc, request.DemandMeasure, "DemandMeasure", ref build.DemandMeasureCode) ??
            DemandMeasure(doc, request.DistributionMeasure, "DistributionMeasure", ref build.DistributionMeasureCode) ??
            DemandMeasure(doc, request.RateOfSaleMeasure, "RateOfSaleMeasure", ref build.RateOfSaleMeasureCode) ??
            DemandTimeIndex(request.Time, ref build.TimeIndex);
        if (measureError != null)
            return "Not built: " + measureError;
        // MaxAttributes is clamped to 0–6, e.g. 9 gives 6 and -1 gives 0; when absent, the build's
        // own default stays.
        if (request.MaxAttributes is { } maxAttributes)
            build.MaxAttributes = Math.Max(0, Math.Min(6, maxAttributes));

        List<string> output = [];
        // A preview runs the whole build and report but returns before ChangeCoverageModel and
        // before any save.
        if (request.Preview)
            output.Add("Preview: nothing has been changed.");
        if (request.Segments == null || request.Segments.Count == 0)
        {
            // No segments given: build the document model's segments again, with their attributes; for a
            // document with no model, one segment that takes every product.
            foreach (CoverageSegment segment in toUse.Segments)
            {
                // Attributes are carried over only from an existing model. Their weights are
                // copied only when weights are not fitted, so fixed weights survive a rebuild.
                build.Segments.Add((segment.Name, segment.Definition?.RuleDescription ?? String.Empty));
                if (existing != null && segment.Attributes.Count != 0)
                {
                    build.Attributes[segment.Name] = segment.Attributes.Select(a => a.Name).ToList();
                    if (!build.FitWeights)
                        build.Weights[segment.Name] = segment.Attributes.ToDictionary(a => a.Name, a => a.Weight);
                }
            }

            output.Add(existing != null
                ? "No Segments given: built again with the document model's segments and attributes."
                : "No Segments given: built with one segment that takes every product.");
        }
        else
        {
            foreach (AiDataTransferModels.DemandModelSegmentRequest segmentRequest in request.Segments)
            {
                // A null entry in Segments also fails here, as the null-conditional chain gives a
                // null name.
                string? name = segmentRequest?.Name?.Trim();
                if (String.IsNullOrEmpty(name))
                    return "Not built: every segment needs a Name.";
                // NewName, Curve and DefaultLostShare belong to Edit; a build rejects them rather
                // than letting the data silently override them.
                if (segmentRequest!.NewName != null || segmentRequest.Curve != null || segmentRequest.DefaultLostShare != null)
                    return $"Not built: segment '{name}' gives NewName, Curve or DefaultLostShare, which are for " +
                           "Action 'Edit': a build works the curve and the default lost share out from the data.";
                build.Segments.Add((name, segmentRequest.Rule?.Trim() ?? String.Empty));
                // A segment without attributes gets no entry in build.Attributes and no weights.
                if (segmentRequest.Attributes == null || segmentRequest.Attributes.Count == 0)
                    continue;
                List<string> chosen = [];
                Dictionary<string, double> weights = [];
                foreach (JsonElement attributeElement in segmentRequest.Attributes)
                {
                    // DemandAttribute reads one element into a name and an optional weight, or
                    // returns why it cannot.
                    string? unknownAttribute = DemandAttribute(attributeElement, out string attribute, out double? weight);
                    if (unknownAttribute != null)
                        return $"Not built: segment '{name}': {unknownAttribute}.";
                    // An exact match is tried before a case-insensitive one, so the document's own
                    // spelling is what gets stored; e.g. "brand" becomes "Brand".
                    string? classification = doc.ClassificationHeadings.FirstOrDefault(h => h == attribute) ??
                                             doc.ClassificationHeadings.FirstOrDefault(h =>
                                                 String.Equals(h, attribute, StringComparison.OrdinalIgnoreCase));
                    if (classification == null)
                        return $"Not built: segment '{name}': '{attribute}' is not a classification of the document. " +
                               $"Its classifications: {String.Join(", ", doc.ClassificationHeadings)}.";
                    // A repeated classification is skipped, so its first occurrence decides the
                    // weight and a later weight for it is dropped.
                    if (!chosen.Contains(classification))
                    {
                        chosen.Add(classification);
                        if (weight != null)
                            weights[classification] = (double)weight;
                    }
                }

                build.Attributes[name] = chosen;
                // Weights are stored only when at least one was given; in a mixed list, attributes
                // without a weight have no entry.
                if (weights.Count > 0)
                    build.Weights[name] = weights;
            }
        }

        CoverageBuildResult built = CoverageModelBuilder.Build(doc, index, build);
        // The formula hint is added only when the builder's error mentions a segment rule.
        if (built.Error != null)
            return "Not built: " + built.Error + (built.Error.Contains("rule of segment")
                ? " A rule is written as in a calculated classification's formula (GetGuide 'Product Data'), " +
                  "e.g. Segment = \"Lager\" or Brand in (\"A\", \"B\")."
                : string.Empty);
        output.AddRange(CoverageModelBuilder.Describe(built));
        // A health line is skipped when an output line already begins with its text up to the
        // first colon (the whole line if it has none), so topics Describe already covered are not
        // repeated.
        foreach (string line in CoverageModelHealth.Describe(CoverageModelHealth.Check(doc, built.Model)))
            if (!output.Any(l => l.StartsWith(line.Split(':')[0], StringComparison.Ordinal)))
                output.Add(line);
        output.AddRange(DemandMeasureNotes(doc, built.Model));
        if (strengths)
        {
            int maxRows = Math.Max(1, Math.Min(2000, request.MaxRows <= 0 ? 50 : request.MaxRows));
            output.Add("Strengths. " + DemandStrengthsNote);
            // Strength tables cover only segments that have attributes, narrowed by Segment and
            // Attribute when given. Unlike Get, a name that matches nothing gives no error, only
            // the heading.
            foreach (CoverageSegment segment in built.Model.Segments.Where(seg => seg.Attributes.Count > 0 &&
                         (String.IsNullOrWhiteSpace(request.Segment) || String.Equals(seg.Name, request.Segment.Trim(),
                             StringComparison.OrdinalIgnoreCase))))
            {
                output.Add($"Segment '{segment.Name}':");
                output.AddRange(DemandStrengthLines(segment, segment.Attributes.Where(a => String.IsNullOrWhiteSpace(request.Attribute) ||
                    String.Equals(a.Name, request.Attribute.Trim(), StringComparison.OrdinalIgnoreCase)).ToList(), maxRows));
            }
        }

        if (request.Preview)
        {
            // SaveToSettings is not acted on during a preview; the reply says so instead.
            output.Add("Call again without Preview to give the document this model." +
                       (request.SaveToSettings ? " It was not saved to settings, as this is a preview." : string.Empty));
            return String.Join('\n', output);
        }

        // The model is changed under callID; the reply points to UndoLast for reverting it.
        doc.ChangeCoverageModel(built.Model, callID);
        output.Add("The document now uses this model" + (existing == null ? string.Empty :
            ", in place of '" + existing.Name + "'") + "; UndoLast undoes it. Action 'Predict' reads what it predicts for a range.");
        // Saving happens only after the document holds the new model, and its result text is
        // appended to the report.
        if (request.SaveToSettings)
            output.Add(DemandModelToSettings(doc, built.Model, request.AsDefault));
        return String.Join('\n', output);
    }
}
