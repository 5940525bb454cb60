using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;

namespace Spanner2
{
    public static partial class AiTools
    {
        /// <summary>
        /// Codes the Products of the selected document from the model's codeClassifications argument: 
        /// [{"classificationName":...,"idValuePairs":[{"id":...,"value":...}]}]. The classificationName may be a classification 
        /// of the document, "Matches", whose values are added to a product's Matches, or a writable text property of the product, 
        /// such as "Trading Name". Any [{"classificationName":...,"formula":...}] sets a calculated classification's formula, and 
        /// a blank formula makes it a typed classification again. A calculated classification cannot be coded, as its values are 
        /// those its formula works out. One Edit Calculated Classifications is added for the formulae changed, and one AI Product 
        /// Coding for the product codings made.
        /// </summary>
        [RequiresUIThread]
        public static string CodeSelectedDocumentProducts(JsonElement arguments, string callID = "")
        {
            List<string> resultsList = new List<string>();

            try
            {
                if (AiDataTransferModels.SpannerApp.SelectedDocument == null)
                    resultsList.Add("There is no Selected Document");
                else
                {
                    DocumentObj doc = AiDataTransferModels.SpannerApp.SelectedDocument;
                    JsonSerializerOptions opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    JsonElement codingsArg = arguments;
                    if (arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty("codeClassifications", out JsonElement argCC))
                        codingsArg = argCC;
                    List<AiDataTransferModels.CodeClassification> classifications = JsonSerializer.Deserialize<List<AiDataTransferModels.CodeClassification>>(codingsArg, opts);

                    if (classifications == null || classifications.Count == 0)
                        return "No codeClassifications supplied: pass {\"codeClassifications\":" +
                            "[{\"classificationName\":...,\"idValuePairs\":[{\"id\":...,\"value\":...}]}]}.";

                    List<Tuple<ProductObj, PropertyInfo, int, string, string>> changesList = new List<Tuple<ProductObj, PropertyInfo, int, string, string>>();
                    List<string> undoStrings = doc.CalculatedClassificationStrings();
                    List<string> formulasChanged = new List<string>();

                    /// A Formula sets a calculated classification's formula in place of its idValuePairs.
                    foreach (AiDataTransferModels.CodeClassification cc in classifications.Where(c => c != null && c.Formula != null))
                    {
                        string heading = doc.MatchHeading(cc.ClassificationName);
                        if (heading == null)
                        {
                            resultsList.Add(cc.ClassificationName + ": a Formula is for a classification of the document, and there is none of that " +
                                    "name. Add it first (RunAutomationCommands 'Add Classification').");
                            continue;
                        }

                        if (cc.IDValuePairs != null && cc.IDValuePairs.Count > 0)
                            resultsList.Add(heading + ": Formula given, so its idValuePairs were not used.");

                        // The settings for this heading are taken out first, so a new formula
                        // replaces the old one rather than being added beside it. If the count has
                        // not changed, the heading was not calculated.
                        List<string> withoutTheTyping = CalculatedClassification.RemoveHeading(undoStrings, heading);
                        if (string.IsNullOrWhiteSpace(cc.Formula))
                        {
                            if (withoutTheTyping.Count == undoStrings.Count)
                                resultsList.Add(heading + " is not calculated; nothing changed.");
                            else
                            {
                                undoStrings = withoutTheTyping;
                                formulasChanged.Add(heading);
                            }
                            continue;
                        }

                        CalculatedClassification made = new CalculatedClassification(heading, cc.Formula.Replace("\r", " ").Replace("\n", " "));
                        if (!made.IsValid)
                        {
                            resultsList.Add($"{heading}: formula not set. {made.Error}. Write it as \"value\" if rule; ...; else \"value\" " +
                                "(GetGuide 'Product Data', Calculated Classifications).");
                            continue;
                        }

                        /// A formula may only test classifications of the document and product properties.
                        List<string> unknown = made.Headings().Where(t => doc.ClassificationHeadings.IndexOf(t) == -1 && typeof(ProductObj).GetProperty(t) == null).ToList();
                        if (unknown.Count > 0)
                        {
                            resultsList.Add($"{heading}: formula not set. It tests {string.Join(", ", unknown)}, which " +
                                $"{(unknown.Count == 1 ? "is" : "are")} neither a classification of the document nor a product property.");
                            continue;
                        }

                        /// A formula that tests a calculated classification which in turn tests this one can never be worked out.
                        List<string> trialStrings = withoutTheTyping.Append(made.SettingsString).ToList();
                        CalculatedClassification.CalculationOrder(trialStrings.Select(s => CalculatedClassification.FromSettingsString(s)), out List<CalculatedClassification> stuck);
                        // Only a cycle that takes in this heading blocks it; cycles among other
                        // classifications, which are already in the list, do not stop this formula
                        // being set.
                        if (stuck.Any(c => c.Name == heading))
                        {
                            resultsList.Add($"{heading}: formula not set. It tests a calculated classification that tests {heading} " +
                                $"({string.Join(", ", stuck.Where(c => c.Name != heading).Select(c => c.Name))}), so neither could be worked out first.");
                            continue;
                        }

                        // Later formulae in the same call are checked against this list, so two
                        // formulae given together that test each other are caught on the second
                        // one.
                        undoStrings = trialStrings;
                        formulasChanged.Add(heading);
                    }

                    /// One Edit Calculated Classifications for all the formulae changed: CalculatedClassificationsChangeObj takes 
                    /// the new list of them.
                    if (formulasChanged.Count > 0)
                    {
                        // The formula edit is done before any coding, so the check below for a
                        // calculated classification sees the formulae as they stand after this
                        // call; a classification made typed by a blank formula can be coded in the
                        // same call.
                        doc.AddAndDo(new DoingObj(doc) { doingAction = "Edit Calculated Classifications", targetObject = doc, referenceObject2 = undoStrings, callID = callID });
                        // Recalculated here so that the counts by value below show what the new
                        // formula works out.
                        doc.Calculate();
                        foreach (string heading in formulasChanged)
                        {
                            int column = doc.ClassificationHeadings.IndexOf(heading);
                            if (doc.CalculatedClassificationInUse(heading) == null)
                                resultsList.Add(heading + " is no longer calculated: it keeps its values and can be coded.");
                            else
                            {
                                // Products whose Classifications are too short for this column are
                                // left out of the counts rather than read out of range.
                                List<string> byValue = doc.Products.Where(pr => column < pr.Classifications.Count).GroupBy(pr => pr.Classifications[column])
                                        .OrderByDescending(g => g.Count()).Select(g => $"{(string.IsNullOrEmpty(g.Key) ? "(blank)" : g.Key)} {g.Count()}").ToList();
                                resultsList.Add($"{heading} is now calculated. Products by value: {string.Join(", ", byValue.Take(12))}" +
                                    $"{(byValue.Count > 12 ? $" and {byValue.Count - 12} more values" : string.Empty)}.");
                            }
                        }
                    }

                    /// Without a Formula, the idValuePairs code the products, unless the classification is calculated: the values 
                    /// of a calculated classification are those its formula works out.
                    foreach (AiDataTransferModels.CodeClassification cc in classifications.Where(c => c != null && c.Formula == null))
                    {
                        // MatchHeading may give null for a name that is not a heading; the empty
                        // string then finds no calculated classification, and the coding goes on
                        // below.
                        CalculatedClassification calculated = doc.CalculatedClassificationInUse(doc.MatchHeading(cc.ClassificationName) ?? string.Empty);
                        if (calculated != null)
                            resultsList.Add(calculated.Name + " is a calculated classification, so nothing was coded: its values come from its formula, " +
                                    calculated.Formula + ". Change the formula (Formula in place of idValuePairs), code the classifications it tests, or give Formula \"\" " +
                                    "to make it a typed classification that can be coded.");
                        else if (cc.IDValuePairs == null)
                            resultsList.Add(cc.ClassificationName + ": no idValuePairs, so nothing was coded.");
                        else
                        {
                            // Null pairs are dropped first, as each join below reads the ID and
                            // Value of every pair.
                            cc.IDValuePairs.RemoveAll(vp => vp == null);

                            /// A classification is coded onto the product's Classifications at the place of its heading, while a 
                            /// product property, like "Trading Name", is coded onto that property.
                            if (!string.IsNullOrEmpty(cc.ClassificationName))
                            {
                                int matchedHeading = doc.ClassificationHeadings.IndexOf(cc.ClassificationName);
                                if (matchedHeading == -1)
                                {
                                    /// ! to match Classification Name, which may not be written with spaces, and is not case sensitive.
                                    string noSpaces = cc.ClassificationName.Replace(" ", string.Empty);
                                    string located = doc.ClassificationHeadings.FirstOrDefault(s => string.Equals(s.Replace(" ", string.Empty), noSpaces, StringComparison.OrdinalIgnoreCase));
                                    if (located != null)
                                        matchedHeading = doc.ClassificationHeadings.IndexOf(located);
                                }

                                if (matchedHeading > -1)
                                {
                                    /// ! each product's Classifications are padded out with as many entries as the document has headings.
                                    foreach (var join in cc.IDValuePairs.GroupJoin(doc.Products, vp => vp.ID, pr => pr.ID, (vp, pr) => new { IDValuePair = vp, product = pr.FirstOrDefault() }))
                                    {
                                        if (join.product == null)
                                        {
                                            resultsList.Add("Product ID " + join.IDValuePair.ID + " not found.");
                                            continue;
                                        }

                                        if (join.IDValuePair.Value == null)
                                        {
                                            resultsList.Add(cc.ClassificationName + " " + join.IDValuePair.ID + " NULL value.");
                                            continue;
                                        }

                                        // Pads a short Classifications list so that the heading's
                                        // index is in range before it is read and before the undo
                                        // records the old value; a product made before a heading
                                        // was added may have fewer entries.
                                        while (join.product.Classifications.Count < doc.ClassificationHeadings.Count)
                                            join.product.Classifications.Add(string.Empty);

                                        // Only a value that differs is recorded, so giving a
                                        // product the value it already has makes no undo entry.
                                        // Item3 holds the column index; Item2 is null for a
                                        // classification.
                                        if (join.product.Classifications[matchedHeading] != join.IDValuePair.Value)
                                            changesList.Add(new Tuple<ProductObj, PropertyInfo, int, string, string>(join.product, null, matchedHeading, join.product.Classifications[matchedHeading], join.IDValuePair.Value));
                                    }
                                    continue;
                                }

                                /// Matches are new line separated in the product's Matches, and the values given are joined onto 
                                /// them rather than overwriting them; a code already there is skipped.
                                if (cc.ClassificationName == "Matches" || cc.ClassificationName == "matches")
                                {
                                    // Pairs are grouped by ID so that all the values for one
                                    // product are joined into one change. This keeps the before
                                    // value of each change right, since the changes are made only
                                    // after every pair has been read.
                                    foreach (var join in cc.IDValuePairs.GroupBy(ivp => ivp.ID).GroupJoin(doc.Products, ivg => ivg.Key, pr => pr.ID, (ivg, pr) => new { IDValuePairs = ivg.ToList(), product = pr.FirstOrDefault() }))
                                    {
                                        if (join.product == null)
                                        {
                                            resultsList.Add("Product ID " + join.IDValuePairs.First().ID + " not found.");
                                            continue;
                                        }

                                        foreach (AiDataTransferModels.IDValuePair ivp in join.IDValuePairs.Where(x => x.Value == null))
                                            resultsList.Add(cc.ClassificationName + " " + ivp.ID + " NULL value.");

                                        foreach (AiDataTransferModels.IDValuePair ivp in join.IDValuePairs.Where(ivp => join.product.Matches.Contains(ivp.Value)))
                                            resultsList.Add($"Matches for product ID {ivp.ID} already contains {ivp.Value}.");

                                        // Values already in Matches are skipped, but duplicates
                                        // within one call are not, so the same new value given
                                        // twice is added twice.
                                        List<AiDataTransferModels.IDValuePair> adding = join.IDValuePairs.Where(ivp => ivp.Value != null && !string.IsNullOrEmpty(ivp.Value) && !join.product.Matches.Contains(ivp.Value)).ToList();
                                        if (adding.Count > 0)
                                        {
                                            string before = string.Join("\n", join.product.Matches.Where(s => !string.IsNullOrEmpty(s)));
                                            // Index -2 marks a Matches change, whose before and
                                            // after are whole new-line joined lists. Index -1
                                            // marks a text property change, and 0 or more marks a
                                            // classification column.
                                            changesList.Add(new Tuple<ProductObj, PropertyInfo, int, string, string>(join.product, null, -2, before, string.IsNullOrEmpty(before) ?
                                                    string.Join("\n", adding.Select(x => x.Value)) :
                                                    before + "\n" + string.Join("\n", adding.Select(x => x.Value))));
                                        }
                                    }
                                    continue;
                                }

                                /// A writable text property of the product can be coded, matched by its name without spaces and 
                                /// not case sensitive.
                                PropertyInfo textProperty = typeof(ProductObj).GetProperty(cc.ClassificationName);
                                if (textProperty == null)
                                {
                                    string noSpaces = cc.ClassificationName.Replace(" ", string.Empty);
                                    textProperty = typeof(ProductObj).GetProperties().FirstOrDefault(p => string.Equals(p.Name, noSpaces, StringComparison.OrdinalIgnoreCase));
                                }
                                // Only string properties are taken, as the before and after values
                                // of the change are strings.
                                if (textProperty != null && textProperty.CanWrite && textProperty.PropertyType.Name == "String")
                                {
                                    foreach (var join in cc.IDValuePairs.GroupJoin(doc.Products, vp => vp.ID, pr => pr.ID, (vp, pr) => new { IDValuePair = vp, product = pr.FirstOrDefault() }))
                                    {
                                        if (join.product == null)
                                        {
                                            resultsList.Add("Product ID " + join.IDValuePair.ID + " not found.");
                                            continue;
                                        }

                                        if (join.IDValuePair.Value == null)
                                        {
                                            resultsList.Add(cc.ClassificationName + " " + join.IDValuePair.ID + " NULL value.");
                                            continue;
                                        }

                                        while (join.product.Classifications.Count < doc.ClassificationHeadings.Count)
                                            join.product.Classifications.Add(string.Empty);

                                        // A null property value counts as empty, so setting "" on
                                        // a null property records no change.
                                        if ((textProperty.GetValue(join.product) ?? string.Empty) is string before && before != join.IDValuePair.Value)
                                            changesList.Add(new Tuple<ProductObj, PropertyInfo, int, string, string>(join.product, textProperty, -1, before, join.IDValuePair.Value));
                                    }
                                    continue;
                                }

                                resultsList.Add(cc.ClassificationName + " is not a classification or text property.");
                            }
                        }
                    }

                    /// ! if no changes will make no undo!
                    if (changesList.Count > 0)
                        doc.AddAndDo(new DoingObj(doc) { doingAction = "AI Product Coding", referenceObject1 = changesList, index1 = changesList.Count, callID = callID });

                    // With changes, the message counts them. With none and no formula changed, "0
                    // coding changes made over 0 products." is reported. With formula changes
                    // only, no count is added.
                    if (changesList.Count == 1)
                        resultsList.Add("1 product coding change made");
                    else if (changesList.Count > 0 || formulasChanged.Count == 0)
                    {
                        int pCount = changesList.GroupBy(tpl => tpl.Item1).Count(); /// the Products changed.
                        if (pCount == 1)
                            resultsList.Add($"{changesList.Count} coding changes made on 1 product.");
                        else
                            resultsList.Add($"{changesList.Count} coding changes made over {pCount} products.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Changes already done by AddAndDo before the exception stay done and undoable;
                // the messages gathered so far are still returned.
                resultsList.Add(ex.Message);

                if (!string.IsNullOrEmpty(ex.StackTrace))
                    resultsList.Add(ex.StackTrace);
            }

            return string.Join("\n", resultsList);
        }

        /// <summary>
        /// Changes the Positions in Fittings to the orders given: [{"fittingID":...,"orderedPositionIDs":[ "Position1ID", 
        /// "Position2ID", ...]}] replaces the Positions of each Fitting with exactly those Positions, in that order, the Index 
        /// of each Position being its place in the list. Every Position needs to be given to keep it, while a Position 
        /// not of this Fitting is moved here from the Fitting it is on. 
        /// Any Position of the Fitting left out of the list is deleted. 
        /// The changes are one undoable group per document, and the clashes on the Planograms of the Fittings which have 
        /// changed are reported afterwards.
        /// </summary>
        [RequiresUIThread]
        public static string ReorderPositions(JsonElement arguments, string callID = "")
        {
            List<string> resultsList = new List<string>();
            string returnMessage;

            try
            {
                JsonSerializerOptions opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                AiDataTransferModels.ReorderPositions aiOrder = JsonSerializer.Deserialize<AiDataTransferModels.ReorderPositions>(arguments, opts);

                if (aiOrder?.positionOrders == null || aiOrder.positionOrders.Count == 0)
                {
                    returnMessage = "No positionOrders supplied: pass [{\"fittingID\":...,\"orderedPositionIDs\":[...]}].";
                    return returnMessage;
                }

                int changes = 0;
                List<DoingObj> undos = new List<DoingObj>();
                List<string> planogramIDs = new List<string>();

                foreach (AiDataTransferModels.FittingPositionOrder posOrder in aiOrder.positionOrders)
                {
                    // A null entry in positionOrders is reported as not found, with a blank ID,
                    // rather than throwing.
                    object fitObj = posOrder == null ? null : GetItemFromID("Fitting", posOrder.FittingID, null);

                    if (fitObj == null || fitObj is not FittingObj)
                        resultsList.Add("Fitting " + posOrder?.FittingID + " not found");
                    else if (posOrder.OrderedPositionIDs == null)
                        resultsList.Add("Fitting " + posOrder.FittingID + ": no orderedPositionIDs, so nothing changed (pass [] to remove every position)");
                    else
                    {
                        FittingObj fitting = fitObj as FittingObj;

                        /// ! nothing is changed for a Fitting whose list names anything that is not a Position.
                        List<string> notPositions = posOrder.OrderedPositionIDs.Where(s => !(GetItemFromID("Position", s, null) is PositionObj)).ToList();
                        if (notPositions.Count > 0)
                            resultsList.Add($"Fitting {posOrder.FittingID} not changed: {string.Join(", ", notPositions.Select(s => s ?? "null"))} {(notPositions.Count == 1 ? "is not a position" : "are not positions")}");
                        else
                        {
                            // Only the fitting's own planogram is added. A planogram that a
                            // position was moved from is not checked for clashes and is not in the
                            // returned data.
                            planogramIDs.Add(fitting.PlanogramID);

                            /// The Positions left out of the new order are deleted first.
                            List<PositionObj> newOrder = posOrder.OrderedPositionIDs.Select(s => GetItemFromID("Position", s, null)).Where(obj => obj != null && obj is PositionObj).Select(obj => (PositionObj)obj).Distinct().ToList();

                            // The deletes happen before the moves, so the index given to each move
                            // counts only Positions that are kept.
                            List<PositionObj> toDelete = fitting.Positions.Except(newOrder).ToList();
                            foreach (PositionObj pos in toDelete)
                            {
                                // PositionsDetails is taken before DoingDo changes the fitting, so
                                // the undo can put the old layout back.
                                DoingObj undo = new DoingObj(pos.Planogram.Doc) { doingAction = "Delete Position", targetObject = pos, positionsDetails = pos.Fitting.PositionsDetails() };
                                undo.DoingDo(false);
                                undos.Add(undo);
                                ++changes;
                            }

                            /// ! each Position is then moved to its place in the new order, from whichever Fitting it is on.
                            for (int f = 0; f < newOrder.Count; ++f)
                            {
                                // The source fitting and index are read from the Position just
                                // before its move. A Position that comes from another fitting may
                                // be on a different Planogram or Doc, and that undo is grouped
                                // under that Doc.
                                DoingObj undo = new DoingObj(newOrder[f].Planogram.Doc) { doingAction = "Move Position", targetObject = newOrder[f], referenceObject1 = newOrder[f].Fitting, referenceObject2 = fitting, index1 = newOrder[f].Index, index2 = f, positionsDetails = newOrder[f].Fitting.PositionsDetails() };
                                // DoingDo(false) does the change without adding its own undo. Each
                                // step is kept in undos, so one group per document can be added
                                // below.
                                undo.DoingDo(false);
                                undos.Add(undo);
                                ++changes;
                            }
                        }
                    }
                }

                // One undo group per document, holding its steps in the order they were done.
                foreach (IGrouping<DocumentObj, DoingObj> group in undos.GroupBy(d => d.doc))
                    group.Key.AddUndo(new DoingObj(group.Key) { doingAction = "AI Reorder Positions", referenceObject1 = group.ToList(), callID = callID });


                resultsList.Add($"Changes: {changes}");
                // Clashes are listed for every planogram whose fitting was changed; the same
                // planogram may be in the list more than once, and it is made distinct only for
                // the data calls below.
                resultsList.AddRange(ClashList(planogramIDs));

                if (string.IsNullOrEmpty(aiOrder.returnResults))
                    returnMessage = string.Join("\n", resultsList);
                else if (string.Equals(aiOrder.returnResults.Replace(" ", string.Empty), "FixtureData", StringComparison.OrdinalIgnoreCase) && planogramIDs.Count > 0)
                {
                    /// The same data as Get Fixture Data gives, so the model does not need to call it again to see how a reordering has changed things.
                    string frontData = GetFixtureData(JsonSerializer.SerializeToElement(new AiDataTransferModels.GetFixtureData(planogramIDs.Distinct().ToList(), true, null, "Full"), opts));
                    returnMessage = string.Join("\n", resultsList) + "\n\n" + frontData;
                }
                else
                {
                    /// Otherwise the logical tree of the Planograms changed is given.
                    string treeData = GetFixtureLogicalTree(JsonSerializer.SerializeToElement(new AiDataTransferModels.GetLogicalTree(planogramIDs.Distinct().ToList(), null), opts));
                    returnMessage = string.Join("\n", resultsList) + "\n\n" + treeData;
                }
            }
            catch (Exception ex)
            {
                // Unlike the coding tool, no stack trace is added; steps already done stay done,
                // but no undo group is added for them when the exception comes before grouping.
                resultsList.Add(ex.Message);
                returnMessage = string.Join("\n", resultsList);
            }

            return returnMessage;
        }
    }
}
