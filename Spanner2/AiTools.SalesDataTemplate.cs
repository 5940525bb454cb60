/*
 * Runs one AI tool call that builds, corrects, applies and optionally saves a sales data import
 * template for the selected document, one stage at a time. The JSON arguments are deserialized and
 * validated, a "<prompt>" path is swapped for the file the user picked, permissions are checked,
 * and an optional product match file is read once through ReadMatchFile. The template lives in
 * SpannerApp.aiSalesDataImport between calls: Step1_DecodeStructure replaces it with a fresh one,
 * and any other call must find one already there. The stages then run in list order, each adding
 * lines to a feedback list that is returned joined by newlines, unless a blocking problem returns
 * a single message first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using static Spanner2.AiDataTransferModels;
namespace Spanner2
{
    public static partial class AiTools
    {
        /// <summary>
        /// Gets its result by running the requested stages in order and joining their feedback
        /// lines. CallID is written onto the undo made by Step4_Import, so that undo can be tied
        /// back to this tool call. A problem that makes later stages pointless returns one message
        /// at once, and whatever feedback was already gathered is dropped. An exception ends the
        /// run, and its message is added after the feedback gathered so far.
        /// </summary>
        [RequiresUIThread]
        public static string CreateSalesDataImportTemplate(JsonElement arguments, string CallID = "")
        {
            // Declared outside the try so the catch block can still add the exception message to
            // what was gathered before it.
            List<string> feedbackManual = new List<string>();
            try
            {
                // Every stage reads or changes SpannerApp.SelectedDocument, so nothing can run
                // without an open document.
                if (SpannerApp.SelectedDocument == null)
                    return "Can't import data, there is no open document.";
                // With case-insensitive matching, a caller that writes "executionStages" or
                // "templateDefinition" still fills the same properties.
                JsonSerializerOptions _caseInsensitiveOptions = new() { PropertyNameCaseInsensitive = true };
                CreateSalesDataImportTemplateRequest importTemplateRequest = JsonSerializer.Deserialize<CreateSalesDataImportTemplateRequest>(
                    arguments, _caseInsensitiveOptions);
                // A null request (for example JSON null) and an empty stage list both stop here
                // with the same guidance.
                if (importTemplateRequest?.ExecutionStages == null || importTemplateRequest.ExecutionStages.Count == 0)
                    return "No ExecutionStages supplied: list the stages to run, e.g. [\"Step1_DecodeStructure\"].";
                // Null entries would throw in the StartsWith and switch below, so they are
                // removed. The count is then checked again: a list such as [null] becomes empty
                // and gets the same message.
                importTemplateRequest.ExecutionStages.RemoveAll(s => s == null);
                if (importTemplateRequest.ExecutionStages.Count == 0)
                    return "No ExecutionStages supplied: list the stages to run, e.g. [\"Step1_DecodeStructure\"].";
                // Both Step1 and the in-memory path call UpdateFromAI with this definition, so it
                // is required even when the in-memory template is only being continued.
                if (importTemplateRequest.TemplateDefinition == null)
                    return "No TemplateDefinition supplied: read GetGuide 'Sales Data Import Setup' for its schema.";
                //"<prompt>" in place of a file path means use the file the user picked (via PromptUserForFile): the path never has to be spelt out
                if (string.Equals(importTemplateRequest.TemplateDefinition.FilePath?.Trim(), "<prompt>", StringComparison.OrdinalIgnoreCase))
                {
                    // filePromptResult is shared application state left by an earlier
                    // PromptUserForFile call. If it is empty, there is no path to put in place of
                    // "<prompt>".
                    if (string.IsNullOrEmpty(SpannerApp.filePromptResult))
                        return "No file has been picked with PromptUserForFile, so '<prompt>' can't be used: call PromptUserForFile first, or give the file's path.";
                    // The request and its definition are copied with with-expressions, and only
                    // FilePath is changed. Every later use of importTemplateRequest therefore sees
                    // the picked file's path.
                    importTemplateRequest = importTemplateRequest with { TemplateDefinition = importTemplateRequest.TemplateDefinition with { FilePath = SpannerApp.filePromptResult } };
                }
                // The same list as importTemplateRequest.ExecutionStages, already stripped of
                // nulls, used here for the permission checks.
                List<string> stages = importTemplateRequest.ExecutionStages;

                //Importing needs the permission to read files; saving the template (of this import or by itself) needs the permission to change settings
                string? permissionHold = stages.Any(s => s.StartsWith("Step", StringComparison.OrdinalIgnoreCase))
                    ? AiPermissionRefusal(AiPermission.ReadFiles, "importing sales data from a file") : null;
                // ??= runs the settings check only when the read-files check did not already
                // refuse, so at most one refusal message comes back. Asking for save, or listing
                // "SaveOnly", needs WriteSettings even when no Step stage is listed.
                permissionHold ??= (importTemplateRequest.save || stages.Contains("SaveOnly"))
                    ? AiPermissionRefusal(AiPermission.WriteSettings, "saving an import template", " Call it again with save false and without 'SaveOnly' to import once without saving it.") : null;
                if (permissionHold != null)
                    return permissionHold;

                //Optional product match file: read at most once per call, applied after each matching routine that runs below (Step2's automatic matching, or Step3)
                List<List<string>>? productMatchFileRows = null;
                // These four locals hold what ReadMatchFile produced: the rows, a source
                // description, and the two column numbers. Zero columns mean none were given.
                string? productMatchFileSource = null;
                int productMatchFileImportColumn = 0, productMatchFileSpannerColumn = 0;
                // Set once the match file has been applied by Step2 or Step3. A second
                // product-matching stage in the same call then doesn't apply it again, and the
                // check after the loop can report a file that was never used.
                bool productMatchFileApplied = false;
                // The file is read before any stage runs, so a bad path or column error returns
                // before the template in memory is touched.
                if (importTemplateRequest.ProductMatchFile != null)
                {
                    // Returns null on success. Any text it returns is the whole reply.
                    string? matchFileError = ReadMatchFile(importTemplateRequest.ProductMatchFile, out productMatchFileRows, out productMatchFileSource,
                                                           out productMatchFileImportColumn, out productMatchFileSpannerColumn);
                    if (matchFileError != null)
                        return matchFileError;
                }

                // Either a new template or the one already in memory. Every stage in the loop
                // works on this one object.
                SalesDataInterfaceObj? sdi = null;
                // Contains is checked, not the first position, so Step1 anywhere in the list
                // decodes a fresh template before the loop runs. The stages themselves still
                // execute in list order.
                if (importTemplateRequest.ExecutionStages.Contains("Step1_DecodeStructure"))
                {
                    //Work on a fresh copy rather than adjusting SpannerApp.aiSalesDataImport in place
                    sdi = new SalesDataInterfaceObj();
                    // Stored as the in-memory template before UpdateFromAI and ImportData run. If
                    // either of them throws, the old template has still been replaced.
                    SpannerApp.aiSalesDataImport = sdi;
                    // Applies the caller's definition and the selected document to the new
                    // template, then ImportData reads the source data.
                    sdi.UpdateFromAI(importTemplateRequest.TemplateDefinition, SpannerApp.SelectedDocument);
                    sdi.ImportData();
                    // At least one data sheet must be marked Import. Otherwise the call ends,
                    // leaving this new template in memory.
                    if (sdi.dataSheets.Where(fn => fn.Import).Count() == 0)
                        return "No data sheets selected to import";
                }
                else
                {
                    // Stages after Step1 depend on structure that only Step1 decodes, so a call
                    // without Step1 needs a template left by an earlier call.
                    if (SpannerApp.aiSalesDataImport == null)
                        return "No template currently in memory must begin with Step1_DecodeStructure";
                    else
                    {
                        //Apply the specification to the in-memory template, so a (partial) spec corrects it
                        sdi = SpannerApp.aiSalesDataImport;
                        // The definition is applied again to the existing object, so fields given
                        // in this call override what the earlier calls set.
                        sdi.UpdateFromAI(importTemplateRequest.TemplateDefinition, SpannerApp.SelectedDocument);
                    }
                }
                // Stages run in the order given. A stage name can appear more than once and then
                // runs each time.
                foreach (string stage in importTemplateRequest.ExecutionStages)
                {
                    // The Count > 1 guard keeps the [^2] index in range. The stage name is added
                    // to the Additional text of the status message second from the end,
                    // comma-separated after the first.
                    if (SpannerApp.AIUIMessages.Count > 1)
                    {
                        if (SpannerApp.AIUIMessages[^2].Type == AIObjects.MessageData.MessageType.Status)
                        {
                            SpannerApp.AIUIMessages[^2].Additional += string.IsNullOrEmpty(SpannerApp.AIUIMessages[^1].Additional) ? stage : ", " + stage;
                        }
                    }
                    // Stage names are matched exactly. A name that matches no case reaches default
                    // and is reported; it is not an error.
                    switch (stage)
                    {
                        case "Step1_DecodeStructure":
                            {
                                // If the decoded structure is not mapped well enough, the call
                                // stops, since every later stage depends on it.
                                if (sdi.ExcelStructureMapped())
                                {
                                    feedbackManual.Add("Data structure mapped");
                                    // Measures, outlets and time are mapped before the header list
                                    // is printed, so the Spanner codes column shows this mapping.
                                    sdi.MapMeasureOutletTime();
                                    // Each line after the heading row is tab-separated: dimension,
                                    // external heading, then the Spanner codes joined with "|".
                                    feedbackManual.Add($"{sdi.importHeaders.Count} Import Headers:");
                                    feedbackManual.Add("Dimension\tExternal Heading\tSpanner Code(s)");
                                    foreach ((string, string, List<string>) header in sdi.importHeaders)
                                    {
                                        // A measure header shows its first Spanner code as the
                                        // measure's short description when the document has that
                                        // measure. For example, ("Measure", "Units Sold", ["M1"])
                                        // with measure M1 described "Units" prints "Measure\tUnits
                                        // Sold\tUnits".
                                        if (header.Item1.StartsWith("Measure") && header.Item3.Count > 0)
                                        {
                                            // ToList makes a copy, so replacing the first entry
                                            // with a description changes only this feedback line
                                            // and not the code stored in importHeaders.
                                            List<string> spanner = header.Item3.ToList();
                                            if (SpannerApp.SelectedDocument.Measures.Any(m => m.Code == spanner[0]))
                                                spanner[0] = SpannerApp.SelectedDocument.Measures.First(m => m.Code == spanner[0]).ShortDescription;
                                            feedbackManual.Add(header.Item1 + "\t" + header.Item2 + "\t" + string.Join("|", spanner));
                                        }
                                        else
                                            feedbackManual.Add(header.Item1 + "\t" + header.Item2 + "\t" + string.Join("|", header.Item3));
                                    }
                                    // Adds the lines about matches that the template ignored.
                                    feedbackManual.AddRange(sdi.AiIgnoredMatches());
                                }
                                else
                                {
                                    return "Data structure not sufficiently mapped";
                                }
                                break;
                            }
                        case "Step2_MatchDimensions":
                            {
                                if (sdi.ExcelStructureMapped())
                                {
                                    // Mapping runs again here, because this stage may run in a
                                    // later call after a partial definition has changed the
                                    // template.
                                    sdi.MapMeasureOutletTime();
                                    feedbackManual.AddRange(sdi.AiIgnoredMatches());
                                    feedbackManual.AddRange(sdi.AiMappingSummary(SpannerApp.SelectedDocument));
                                    // The steps below need at least one match on each of measures,
                                    // outlets and time. Without them, only the mapping summary is
                                    // reported.
                                    if (sdi.MeasureOutletTimeMapped())
                                    {
                                        // Order matters here: the header indices come first, then
                                        // the time and outlet aggregation, then the summary
                                        // indices, and only then product matching.
                                        sdi.MakeHeaderIndices();
                                        if (sdi.timeGroups != null && sdi.timeGroups.Count > 0) //we have imported multiple times as well as regions, so we need to add them up.
                                            sdi.AggregateTime();
                                        if (sdi.outletGroups != null && sdi.outletGroups.Count > 0) //we have imported multiple materials and regions, so we need to add them up.
                                            sdi.AggregateOutlets();
                                        sdi.MakeHeaderIndicesSummary();
                                        // Automatic product matching rebuilds sdi.matches. Manual
                                        // matches and the match file are applied afterwards, so
                                        // they take priority over it.
                                        sdi.MatchProducts();
                                        //Put corrections from earlier Step3_MatchProducts calls back on top of the automatic matching, so a manual match isn't lost
                                        int reapplied = sdi.ReapplyAiManualMatches(SpannerApp.SelectedDocument);
                                        // The wording changes with the count: 1 manual match reads
                                        // "match", 2 or more read "matches".
                                        if (sdi.aiManualMatches.Count > 0)
                                            feedbackManual.Add($"{reapplied} of {sdi.aiManualMatches.Count} manual product match{(sdi.aiManualMatches.Count == 1 ? string.Empty : "es")} from earlier Step3_MatchProducts calls kept.");
                                        //Apply the optional product match file on top of the automatic matching
                                        feedbackManual.AddRange(ApplySalesMatchFile(sdi, SpannerApp.SelectedDocument, productMatchFileRows, productMatchFileSource,
                                                                                    productMatchFileImportColumn, productMatchFileSpannerColumn, automaticMatchingHappened: true));
                                        // Marked as applied even when the file produced no
                                        // matches, so Step3 later in the same call doesn't apply
                                        // it again.
                                        productMatchFileApplied = true;
                                        // UnmatchedFilter from the request controls which
                                        // unmatched products the feedback lists.
                                        feedbackManual.AddRange(sdi.AiMatchFeedback(importTemplateRequest.UnmatchedFilter, SpannerApp.SelectedDocument));
                                    }
                                    else
                                        feedbackManual.Add("At least one match is needed for dimension: measures outlets and time");
                                }
                                else
                                {
                                    return "Data structure not sufficiently mapped, start again";
                                }
                                break;
                            }
                        case "Step3_MatchProducts":
                            {
                                // Step3 adjusts matches made by an earlier Step2, in this call or
                                // a previous one. sdi.matches being null means Step2's matching
                                // has never run.
                                if (!sdi.ExcelStructureMapped())
                                    return "Data structure not sufficiently mapped, start again";
                                if (!sdi.MeasureOutletTimeMapped())
                                    feedbackManual.Add("At least one match is needed for dimension: measures outlets and time");
                                else if (sdi.matches != null)
                                {
                                    //Some were manually set
                                    if (importTemplateRequest.ManualProductMatches != null && importTemplateRequest.ManualProductMatches.Count > 0)
                                    {
                                        // Null entries in ManualProductMatches are skipped. Each
                                        // remaining entry pairs an Excel product ID with a Spanner
                                        // product ID.
                                        foreach (SalesDataProductMatch manualMatch in importTemplateRequest.ManualProductMatches.Where(m => m != null))
                                        { 
                                            // The direction of matching decides which side anchors
                                            // the match. When matching to Spanner, each match is
                                            // keyed by a Spanner product and its import product is
                                            // swapped. Otherwise each match is keyed by an import
                                            // product and its Spanner product is swapped.
                                            if (sdi.MatchToSpanner)
                                            {
                                                //Find the match holding the spanner product; skip to the next if there is none
                                                MatchObj? existingmatch = sdi.matches.FirstOrDefault(m => m.Product != null && m.Product.ID == manualMatch.SpannerProductID);
                                                if (existingmatch == null) //can't match unless spanner product exists
                                                {
                                                    feedbackManual.Add(manualMatch.SpannerProductID + " not found in matching data");
                                                    continue;
                                                }
                                                // Looked up before the import product is reassigned,
                                                // so it finds a match that already held this import
                                                // product under a Spanner product. That match is
                                                // left as it is and only reported.
                                                MatchObj? secondMatch = sdi.matches.FirstOrDefault(m => m.ImportProduct != null && m.ImportProduct.ID == manualMatch.ExcelProductID && m.Product != null);
                                                //we know we have the spanner product we can do the matching, but first we need to check, is import product already matched? If so, post about the earlier match
                                                ImportProductObj? iposwap = sdi.ImportedProducts.FirstOrDefault(ip => ip.ID == manualMatch.ExcelProductID);
                                                // The import product must exist among the imported
                                                // products. If it doesn't, nothing changes and it is
                                                // reported.
                                                if (iposwap == null)
                                                    feedbackManual.Add("Import product: " + manualMatch.ExcelProductID + " not found");
                                                else
                                                {
                                                    existingmatch.ImportProduct = iposwap;
                                                    // Remembered by the pair of IDs, so a later Step2
                                                    // can put this pairing back after the automatic
                                                    // matching runs again.
                                                    sdi.RememberAiManualMatch(existingmatch.Product.ID, iposwap.ID); //a later call re-running the automatic matching keeps this correction (ReapplyAiManualMatches)
                                                    feedbackManual.Add($"Spanner product: {existingmatch.Product.ID} {existingmatch.Product.Name} matched to {iposwap.ID} {iposwap.Name}");
                                                    if (secondMatch != null)
                                                        feedbackManual.Add($"However, import product: {secondMatch.ImportProduct.ID} {secondMatch.ImportProduct.Name} was, and is, already matched to {secondMatch.Product.ID} {secondMatch.Product.Name}");
                                                }
                                            }
                                            else
                                            {
                                                // In this direction, the match holding the Excel
                                                // product is the one whose Spanner product gets set.
                                                MatchObj? existingmatch = sdi.matches.FirstOrDefault(m => m.ImportProduct != null && m.ImportProduct.ID == manualMatch.ExcelProductID);
                                                if (existingmatch == null) //can't match unless the import product exists
                                                {
                                                    feedbackManual.Add(manualMatch.ExcelProductID + " not found in matching data");
                                                    continue;
                                                }
                                                // A Spanner product that is already paired with an
                                                // import product blocks the manual match. The
                                                // existing pairing is reported instead of being
                                                // overwritten.
                                                MatchObj? secondMatch = sdi.matches.FirstOrDefault(m => m.Product != null && m.Product.ID == manualMatch.SpannerProductID && m.ImportProduct != null);
                                                //is the spanner product already matched? If so, post about the earlier match
                                                if (secondMatch == null)
                                                {
                                                    //let's see if we have the product
                                                    ProductObj? posww = SpannerApp.SelectedDocument.Products.FirstOrDefault(pr => pr.ID == manualMatch.SpannerProductID);
                                                    // The Spanner product is looked up in the selected
                                                    // document's products. An unknown ID is reported and
                                                    // the match is left unchanged.
                                                    if (posww == null)
                                                        feedbackManual.Add("Spanner product: " + manualMatch.SpannerProductID + " not found");
                                                    else
                                                    {
                                                        existingmatch.Product = posww;
                                                        sdi.RememberAiManualMatch(posww.ID, existingmatch.ImportProduct.ID);
                                                        feedbackManual.Add($"Spanner product: {existingmatch.Product.ID} {existingmatch.Product.Name} matched to {existingmatch.ImportProduct.ID} {existingmatch.ImportProduct.Name}");
                                                    }
                                                }
                                                else
                                                    feedbackManual.Add($"Can not match Spanner product: {secondMatch.Product.ID} {secondMatch.Product.Name} because it is already matched to import product: {secondMatch.ImportProduct.ID} {secondMatch.ImportProduct.Name}");
                                            }
                                        }
                                        //Apply the optional product match file, if not already applied in this call
                                        if (productMatchFileRows != null && !productMatchFileApplied)
                                        {
                                            // Applied after the manual matches in this branch, so
                                            // a row in the file can change a pairing that was just
                                            // set by hand.
                                            feedbackManual.AddRange(ApplySalesMatchFile(sdi, SpannerApp.SelectedDocument, productMatchFileRows, productMatchFileSource,
                                                                                        productMatchFileImportColumn, productMatchFileSpannerColumn, automaticMatchingHappened: false));
                                            productMatchFileApplied = true;
                                        }
                                        feedbackManual.AddRange(sdi.AiMatchFeedback(importTemplateRequest.UnmatchedFilter, SpannerApp.SelectedDocument));
                                    }
                                    else 
                                    {
                                        //None were manually set: add match file matches; if none of those then say not happened and report back remaining unmatched
                                        if (productMatchFileRows != null && !productMatchFileApplied)
                                        {
                                            // With no manual matches, the match file is the only
                                            // source of corrections in this stage.
                                            feedbackManual.AddRange(ApplySalesMatchFile(sdi, SpannerApp.SelectedDocument, productMatchFileRows, productMatchFileSource,
                                                                                        productMatchFileImportColumn, productMatchFileSpannerColumn, automaticMatchingHappened: false));
                                            productMatchFileApplied = true;
                                        }
                                        else if (productMatchFileRows == null)
                                            feedbackManual.Add("no product matches found in the json");
                                        // Reported after any match file is applied, so the
                                        // unmatched list reflects it.
                                        feedbackManual.AddRange(sdi.AiMatchFeedback(importTemplateRequest.UnmatchedFilter, SpannerApp.SelectedDocument)); //report unmatched even if no manual matches added
                                    }
                                }
                                else
                                    feedbackManual.Add("Product matching routine has not been run");
                                break;
                            }
                        case "Step4_Import":
                            {
                                // Importing needs mapped structure, mapped dimensions, and at
                                // least one match with both a Spanner product and an import
                                // product. Each failure is reported or returned before UpdateData
                                // changes the document.
                                if (!sdi.ExcelStructureMapped())
                                    return "Data structure not sufficiently mapped, start again";
                                if (!sdi.MeasureOutletTimeMapped())
                                    feedbackManual.Add("At least one match is needed for dimension: measures outlets and time");
                                else if (sdi.matches == null || sdi.matches.Count == 0 || !sdi.matches.Any(m => m.Product != null && m.ImportProduct != null))
                                    feedbackManual.Add("No product matches data can not be imported");
                                else
                                {
                                    //remember the newest undo, so the one made by this import can be found afterwards
                                    DoingObj? importUndo = SpannerApp.SelectedDocument.Undos.FirstOrDefault();
                                    // Writes the imported sales data into the document.
                                    sdi.UpdateData();
                                    // If the newest undo after the import is not the one
                                    // remembered before it, the import made a new undo. Only that
                                    // new undo gets stamped with CallID.
                                    DoingObj? doing = LatestUndo(importUndo);
                                    if (doing != null && doing != importUndo) //stamp the import's undo with this call's ID
                                        doing.callID = CallID;
                                    // Reports that the dimension matches used are the ones from
                                    // the last Step2_MatchDimensions run.
                                    feedbackManual.Add("Sales data imported, using the dimension matches from the last Step2_MatchDimensions.");
                                    feedbackManual.AddRange(sdi.AiMappingSummary(SpannerApp.SelectedDocument));
                                    if (importTemplateRequest.PlanogramOutletAssignments != null)
                                    {
                                        // Each tuple holds a planogram, the property name, the old
                                        // value and the new value, and all of them go into one
                                        // undo entry.
                                        List<Tuple<PlanogramObj, string, object, object>> olcs = new List<Tuple<PlanogramObj, string, object, object>>();
                                        foreach (PlanogramOutletAssignment assignment in importTemplateRequest.PlanogramOutletAssignments.Where(a => a != null))
                                        {
                                            // Outlet and channel names are looked up by position
                                            // in the document's Outlets list. A null name or a
                                            // name that isn't there gives -1, and -1 means that
                                            // index is not set.
                                            int outletIndex = assignment.SelectedOutlet == null ? -1 : SpannerApp.SelectedDocument.Outlets.IndexOf(assignment.SelectedOutlet);
                                            int channelIndex = assignment.SelectedChannel == null ? -1 : SpannerApp.SelectedDocument.Outlets.IndexOf(assignment.SelectedChannel);
                                            // An unknown name is reported, and the other field of
                                            // the same assignment can still be set.
                                            if (assignment.SelectedOutlet != null && outletIndex < 0)
                                                feedbackManual.Add($"Outlet '{assignment.SelectedOutlet}' is not in {SpannerApp.SelectedDocument.Name}, so planogram {assignment.PlanogramIDOrName}'s outlet wasn't set");
                                            if (assignment.SelectedChannel != null && channelIndex < 0)
                                                feedbackManual.Add($"Channel '{assignment.SelectedChannel}' is not in {SpannerApp.SelectedDocument.Name}, so planogram {assignment.PlanogramIDOrName}'s channel wasn't set");
                                            // "*" adds one change per planogram for each index
                                            // that was found, so 3 planograms with both outlet and
                                            // channel found add 6 tuples.
                                            if (assignment.PlanogramIDOrName == "*")
                                            {
                                                //"*" sets the outlet and channel of every planogram in the document
                                                if (outletIndex > -1)
                                                    foreach (PlanogramObj pln in SpannerApp.SelectedDocument.Planograms)
                                                        olcs.Add(new Tuple<PlanogramObj, string, object, object>(pln, nameof(PlanogramObj.SelectedOutletIndex), pln.SelectedOutletIndex, outletIndex));
                                                if (channelIndex > -1)
                                                    foreach (PlanogramObj pln in SpannerApp.SelectedDocument.Planograms)
                                                        olcs.Add(new Tuple<PlanogramObj, string, object, object>(pln, nameof(PlanogramObj.SelectedChannelIndex), pln.SelectedChannelIndex, channelIndex));
                                            }
                                            else
                                            {
                                                // A planogram is matched by Name or by ID, and the
                                                // first one found is used.
                                                PlanogramObj? planogram = SpannerApp.SelectedDocument.Planograms.FirstOrDefault(pln => pln.Name == assignment.PlanogramIDOrName || pln.ID == assignment.PlanogramIDOrName);
                                                if (planogram == null)
                                                    feedbackManual.Add($"Planogram {assignment.PlanogramIDOrName} not found in {SpannerApp.SelectedDocument.Name}, so its outlet and channel weren't set");
                                                //only set indices that exist in the planogram's document
                                                if (planogram != null && outletIndex > -1 && outletIndex < planogram.Doc.Outlets.Count)
                                                    olcs.Add(new Tuple<PlanogramObj, string, object, object>(planogram, nameof(PlanogramObj.SelectedOutletIndex), planogram.SelectedOutletIndex, outletIndex));
                                                if (planogram != null && channelIndex > -1 && channelIndex < planogram.Doc.Outlets.Count)
                                                    olcs.Add(new Tuple<PlanogramObj, string, object, object>(planogram, nameof(PlanogramObj.SelectedChannelIndex), planogram.SelectedChannelIndex, channelIndex));
                                            }
                                        }
                                        // An undo entry is built only when there is at least one
                                        // change to make.
                                        if (olcs.Count > 0)
                                        {
                                            DoingObj olcUndo = new DoingObj(SpannerApp.SelectedDocument)
                                            {
                                                doingAction = "Planograms Details",
                                                referenceObject1 = olcs
                                            };
                                            // The "Planograms Details" undo entry applies the
                                            // collected changes.
                                            olcUndo.DoingDo(false);
                                            //nest it in the undo of the sales import just made, so undoing the import undoes this too
                                            //(after the template's "post:" time-period steps the import already nests there)
                                            if (doing != null)
                                                doing.referenceObject9 = doing.referenceObject9 is DoingObj postDoing ? new DoingObj(SpannerApp.SelectedDocument) { doingAction = "Document Edit", referenceObject1 = new List<DoingObj> { postDoing, olcUndo } } : olcUndo;
                                            // Grouping by planogram gives one feedback line per
                                            // planogram, even when both its outlet and its channel
                                            // changed.
                                            feedbackManual.AddRange(olcs.GroupBy(ch => ch.Item1).Select(g => $"Planogram {g.Key.ID} {g.Key.Name}, selected outlet = {g.Key.SelectedOutlet}, selected channel = {g.Key.SelectedChannel}"));
                                        }
                                    }
                                    //Optionally save the resulting template as a sales data interface for future use
                                    if (importTemplateRequest.save)
                                    {
                                        // An interface with the same name is replaced at the same
                                        // position, both in the in-memory list and in the saved
                                        // settings, so the order stays the same.
                                        if (SpannerApp.SalesDataInterfaces.Any(x => x.Name == sdi.Name))
                                        {
                                            // Position of the first interface with this name.
                                            // Replacing it there keeps the list order.
                                            int interfaceIndex = SpannerApp.SalesDataInterfaces.IndexOf(SpannerApp.SalesDataInterfaces.First(x => x.Name == sdi.Name));
                                            SpannerApp.SalesDataInterfaces.RemoveAt(interfaceIndex);
                                            SpannerApp.SalesDataInterfaces.Insert(interfaceIndex, sdi);
                                            // Saved settings strings begin with the name, with "|"
                                            // written as "<pipe>" since "|" separates fields. The
                                            // name is matched with the separator after it, so an
                                            // interface whose name only begins with this one is
                                            // not matched.
                                            if (Spanner2.Properties.Settings.Default.SalesDataInterfaces.OfType<string>().Any(s => s.StartsWith(sdi.Name.Replace("|", "<pipe>") + "|")))
                                            {
                                                // The first saved string that begins with the
                                                // escaped name and "|" is replaced in place with the
                                                // new settings string.
                                                string oldsetstring = Spanner2.Properties.Settings.Default.SalesDataInterfaces.OfType<string>().First(s => s.StartsWith(sdi.Name.Replace("|", "<pipe>") + "|"));
                                                interfaceIndex = Spanner2.Properties.Settings.Default.SalesDataInterfaces.IndexOf(oldsetstring);
                                                Spanner2.Properties.Settings.Default.SalesDataInterfaces.RemoveAt(interfaceIndex);
                                                Spanner2.Properties.Settings.Default.SalesDataInterfaces.Insert(interfaceIndex, sdi.SettingsString());
                                            }
                                            else
                                                Spanner2.Properties.Settings.Default.SalesDataInterfaces.Add(sdi.SettingsString());
                                            // Reported as replaced whether the settings string was
                                            // replaced in place or added because no saved string
                                            // matched.
                                            feedbackManual.Add("Sales data interface " + sdi.Name + " replaced");
                                        }
                                        else
                                        {
                                            // A new name is added both to the in-memory list and
                                            // to the saved settings.
                                            SpannerApp.SalesDataInterfaces.Add(sdi);
                                            feedbackManual.Add("Sales data interface " + sdi.Name + " added");
                                            Spanner2.Properties.Settings.Default.SalesDataInterfaces.Add(sdi.SettingsString());
                                        }
                                    }
                                }
                                break;
                            }
                        // Saves the template without importing. Listing it without save true needs
                        // WriteSettings at the check above, yet it does nothing here.
                        case "SaveOnly":
                            {
                                //Save the template as a sales data interface without importing the data
                                if (!importTemplateRequest.save)
                                    continue;
                                // Same replace-in-place by name as Step4_Import's save, including
                                // the "<pipe>"-escaped prefix match against the saved settings
                                // strings.
                                if (SpannerApp.SalesDataInterfaces.Any(x => x.Name == sdi.Name))
                                {
                                    // Position of the first interface with this name, reused so
                                    // the replacement keeps its place.
                                    int interfaceIndex = SpannerApp.SalesDataInterfaces.IndexOf(SpannerApp.SalesDataInterfaces.First(x => x.Name == sdi.Name));
                                    SpannerApp.SalesDataInterfaces.RemoveAt(interfaceIndex);
                                    SpannerApp.SalesDataInterfaces.Insert(interfaceIndex, sdi);
                                    // Matches a saved string that begins with the escaped name
                                    // followed by "|", for example "A|B" is looked for as
                                    // "A<pipe>B|".
                                    if (Spanner2.Properties.Settings.Default.SalesDataInterfaces.OfType<string>().Any(s => s.StartsWith(sdi.Name.Replace("|", "<pipe>") + "|")))
                                    {
                                        string oldsetstring = Spanner2.Properties.Settings.Default.SalesDataInterfaces.OfType<string>().First(s => s.StartsWith(sdi.Name.Replace("|", "<pipe>") + "|"));
                                        interfaceIndex = Spanner2.Properties.Settings.Default.SalesDataInterfaces.IndexOf(oldsetstring);
                                        Spanner2.Properties.Settings.Default.SalesDataInterfaces.RemoveAt(interfaceIndex);
                                        Spanner2.Properties.Settings.Default.SalesDataInterfaces.Insert(interfaceIndex, sdi.SettingsString());
                                    }
                                    else
                                        Spanner2.Properties.Settings.Default.SalesDataInterfaces.Add(sdi.SettingsString());
                                    // Reported as replaced whether or not a matching saved string
                                    // was found.
                                    feedbackManual.Add("Sales data interface " + sdi.Name + " replaced");
                                }
                                else
                                {
                                    // A name not yet in the list is added both in memory and to
                                    // the saved settings.
                                    SpannerApp.SalesDataInterfaces.Add(sdi);
                                    feedbackManual.Add("Sales data interface " + sdi.Name + " added");
                                    Spanner2.Properties.Settings.Default.SalesDataInterfaces.Add(sdi.SettingsString());
                                }
                                //Drop the template from memory: a later call has to start again with Step1_DecodeStructure
                                SpannerApp.aiSalesDataImport = null;
                                // Only the shared reference is cleared. The local sdi still serves
                                // any stages listed after SaveOnly in this call.
                                feedbackManual.Add("Sales data interface " + sdi.Name + " available in settings, but now dropped from memory.");
                                break;
                            }
                        // An unknown stage name is reported, and the remaining stages still run.
                        default:
                            // The stage name is echoed as given, so a misspelling shows up in the
                            // reply.
                            feedbackManual.Add("Unrecognised execution stage: " + stage);
                            break;
                    }
                }
                // A match file that was read without error but never applied, because no
                // product-matching stage ran, is reported so the caller knows it had no effect.
                if (productMatchFileRows != null && !productMatchFileApplied)
                    feedbackManual.Add("ProductMatchFile was not used: it is applied after the automatic product matching of Step2_MatchDimensions and at Step3_MatchProducts, and neither ran product matching in this call.");
            }
            catch (Exception ex)
            {
                // The message is added after the feedback gathered so far, so the reply shows how
                // far the stages got before the failure.
                feedbackManual.Add(ex.Message);
            }
            // One feedback entry per line. An empty feedback list gives an empty string.
            return string.Join("\n", feedbackManual);
        }

        //Read the optional ProductMatchFile, once per call - see CreateSalesDataImportTemplateRequest.ProductMatchFile
        private static string? ReadMatchFile(ProductMatchFileSource matchFile, out List<List<string>>? rows, out string? source,
                                             out int importCodeColumn, out int spannerCodeColumn)
        {
            // Out parameters get defaults first, so every early return leaves them set. Zero
            // columns mean none were given.
            rows = null;
            source = null;
            importCodeColumn = 0;
            spannerCodeColumn = 0;
            // Without a path there is nothing to read, so this is checked before the columns.
            if (string.IsNullOrWhiteSpace(matchFile.FilePath))
                return "ProductMatchFile has no FilePath.";
            // The two columns must be given together or not at all. Giving only one is refused.
            bool importGiven = !string.IsNullOrWhiteSpace(matchFile.ImportCodeColumn);
            bool spannerColumnGiven = !string.IsNullOrWhiteSpace(matchFile.SpannerCodeColumn);
            // For example, ImportCodeColumn "C" with SpannerCodeColumn blank is refused here.
            if (importGiven != spannerColumnGiven)
                return "ProductMatchFile: give both ImportCodeColumn and SpannerCodeColumn, or neither to have Spanner suggest them.";
            //Given column letters are checked now; when neither is given they are left at 0
            if (importGiven)
            {
                // Trimming and upper-casing let input such as " c " be read the same as "C".
                importCodeColumn = ExcelFunctions.ColNo(matchFile.ImportCodeColumn!.Trim().ToUpperInvariant());
                spannerCodeColumn = ExcelFunctions.ColNo(matchFile.SpannerCodeColumn!.Trim().ToUpperInvariant());
                // An Excel worksheet has 16384 columns, so any result outside 1 to 16384 is
                // refused.
                if (importCodeColumn <= 0 || importCodeColumn > 16384)
                    return "ProductMatchFile: ImportCodeColumn '" + matchFile.ImportCodeColumn + "' is not an Excel column letter such as 'C'.";
                if (spannerCodeColumn <= 0 || spannerCodeColumn > 16384)
                    return "ProductMatchFile: SpannerCodeColumn '" + matchFile.SpannerCodeColumn + "' is not an Excel column letter such as 'B'.";
                // One column can't hold both the import code and the Spanner code.
                if (importCodeColumn == spannerCodeColumn)
                    return "ProductMatchFile: ImportCodeColumn and SpannerCodeColumn are the same column.";
            }
            // Reading the file is left to ReadSheetRows, which fills rows and source and returns
            // null or an error message, and that result is returned unchanged.
            return ReadSheetRows("ProductMatchFile", matchFile.FilePath, matchFile.SheetName, out rows, out source);
        }
    }
}
