/*
 * Applies a batch of AI-requested edits (Add, Change, Delete, Move) to documents, planograms,
 * products, bays, fittings, positions and points of sale, and reports the outcome as one text
 * reply. EditDocument deserialises the JSON arguments into an edit list and resolves each target
 * through GetItemFromID, using a per-call registry of items added earlier in the same call. Each
 * edit then passes through an Add switch, a move/index switch, a delete switch and a
 * property-change loop, in that order. Changes are recorded as DoingObj entries (moves, deletes
 * and property changes are applied through DoingDo), collected in call order, and wrapped into one
 * "AI Edit Document" undo per document. Each edit has its own try/catch, so a failing edit is
 * reported and the later ones still run; the reply joins the messages, a clash report and, on
 * request, fixture data or a logical tree.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;

namespace Spanner2
{
    // LLM default Tools
    public static partial class AiTools
    {
        /// <summary>
        /// Runs on the UI thread because it changes bound document collections, opens confirmation
        /// message boxes and registers 3D drawings directly. It returns a newline-joined report
        /// rather than throwing: per-edit failures become "EditRequest i" lines, and a failure
        /// outside the loop, such as bad JSON, returns only the exception message. callID is stored
        /// on each document-level undo record, which ties that undo to the tool call that made it.
        /// </summary>
        [RequiresUIThread]
        public static string EditDocument(JsonElement arguments, string callID = "")
        {
            try
            {
                // Case-insensitive property names let camel-case keys such as "entityType",
                // "itemID" or "returnResults" bind to the payload model's properties.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Deserialises the raw arguments once. Malformed JSON throws here and is answered
                // by the outer catch, so nothing is changed in that case.
                var payload = JsonSerializer.Deserialize<AiDataTransferModels.EditPayload>(arguments, options);
                // A missing payload, a missing edits array or an empty edits array all return the
                // usage hint, and no document is touched.
                if (payload?.Edits == null || payload.Edits.Count == 0)
                    return "No edits supplied: pass {\"edits\":[{\"action\":...,\"entityType\":...,\"itemID\":...}]}.";

                var edits = payload.Edits;

                // The canonical spellings of the four verbs. Later checks such as edit.Action ==
                // "Add" or == "Change" compare exactly, so they only work because each action is
                // first replaced with one of these spellings.
                var allowedActions = new[] { "Add", "Change", "Delete", "Move" };
                // Fitting types accepted on an Add. The FittingType supplied is matched
                // case-insensitively and replaced with the spelling listed here, because the
                // defaults switch below and later checks such as StartsWith("Pegboard") or ==
                // "Chest" compare exactly.
                var allowedFittingTypes = new[] {"Shelf", "Bar", "Pegboard", "Pegboard Multi", "Chest", "Curved Shelf", "Table", "Pallet"};

                // EntityType must be a document entity; the SpannerTool per-entity schema constrains it, but
                // a free-form object schema (agent-composed edits or a third-party AI) should fail clearly here.
                var allowedEntityTypes = new[] { "Document", "Planogram", "Product", "Bay", "Fitting", "Shelf", "Position", "PointOfSale" };

                // Holds every line of the reply, not only errors: confirmations of new IDs, move
                // and delete notes, the change total and the clash list are all appended here and
                // joined with newlines at the end.
                var errorMessages = new List<string>();
                // Every DoingObj created by any edit is appended here in the order it happened. At
                // the end the list is grouped by document and each group becomes one composite
                // undo, so that order is what an undo walks through.
                var DoingList = new List<DoingObj>();
                // Session registry of new items keyed by their "NEW-1" style IDs, so later edits can reference them as parent/position references. Also lets
                // later edits amend items added earlier in the same call.
                var registry = new Dictionary<string, object>();

                // Counts logical changes for the "Total Changes" line. A bay move made of several
                // one-step shunts counts once, each applied property change counts once, and an
                // index placement after an Add adds nothing.
                int totalChanges = 0;
                // Held as a double so that i / denom in the progress update is floating-point
                // division rather than integer division, which would give 0 for every edit.
                double denom = Convert.ToDouble(edits.Count);
                // IDs of planograms whose contents an edit reached. An ID can appear several
                // times, so the returned fixture data and logical tree pass it through Distinct,
                // and the clash report receives the raw list.
                var touchedPlanogramIDs = new List<string>();

                // Edits run in sequence, and later edits see the results of earlier ones. A
                // planogram added by one edit becomes the selected planogram and the default
                // parent for the next bay, and a "NEW-1" ID registered by one edit can be a parent
                // or product reference for the next.
                for (int i = 0; i < edits.Count; i++)
                {
                    // This try is per edit, so an exception inside one edit is reported against
                    // its index and the loop carries on. Any doings that edit already applied stay
                    // in DoingList and in the undo group.
                    try
                    {
                        var edit = edits[i];
                        // Entity type is the first thing checked, because every later branch
                        // switches on it. A null entry in the edits array is reported the same
                        // way.
                        if (edit == null || string.IsNullOrWhiteSpace(edit.EntityType))
                        {
                            errorMessages.Add($"EditRequest {i} error: no entityType; use Product, Planogram, Bay, Fitting, Position or PointOfSale");
                            continue;
                        }
                        // normalise action to the sentence-case the switches expect
                        var normalisedAction = allowedActions.FirstOrDefault(a => string.Equals(a, edit.Action?.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (normalisedAction == null)
                        {
                            errorMessages.Add($"EditRequest {i} error: unknown action '{edit.Action}' for {edit.EntityType} {edit.ItemID}; use Add, Change, Delete or Move. Nothing changed");
                            continue;
                        }
                        // The edit is a record, so the with-expression makes a copy that carries
                        // the canonical action. All later code reads this copy, which is why exact
                        // comparisons like edit.Action == "Change" are safe from here on.
                        edit = edit with { Action = normalisedAction };

                        // Spaces are removed so that "Point Of Sale" matches "PointOfSale". The
                        // raw EntityType is still used in messages and for the GetItemFromID
                        // lookup.
                        var entityType = edit.EntityType.Replace(" ", string.Empty);

                        // Handle edits (Shelf synonym for Fitting, retired verbs need case-insensitiveness)
                        if (allowedEntityTypes.Any(s => string.Equals(s, entityType, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Replaces the entity type with its canonical spelling, because the
                            // Add and move switches use exact case labels. For example, "fitting"
                            // becomes "Fitting".
                            entityType = allowedEntityTypes.First(s => string.Equals(s, entityType, StringComparison.OrdinalIgnoreCase));
                            // item is the entity that this edit creates or targets. When it stays
                            // null, the later move, delete and property steps for this edit are
                            // skipped entirely.
                            object? item = null;
                            // itemParent is the container resolved for an Add: a document for
                            // planograms and products, a planogram for bays, fittings and points
                            // of sale, and a fitting for positions.
                            object? itemParent = null;

                            // Handle Add separately
                            if (string.Equals("add", edit.Action, StringComparison.OrdinalIgnoreCase))
                            {
                                // Each case builds the new object, attaches it to its parent and
                                // records an "Add ..." DoingObj for undo. The object is attached
                                // directly here, and the doing is only recorded, not run through
                                // DoingDo. When a parent can't be resolved, the case breaks with
                                // item still null, so nothing further happens for the edit.
                                switch (entityType)
                                {
                                    case "Document":
                                        // A new document is added to the application and selected
                                        // at once. That way, later Planogram or Product adds
                                        // without a ParentID fall back to it. No DoingObj is
                                        // recorded and totalChanges isn't incremented for it.
                                        item = new DocumentObj(AiDataTransferModels.SpannerApp, "AddNewDocument");
                                        AiDataTransferModels.SpannerApp.Documents.Add((DocumentObj)item);
                                        AiDataTransferModels.SpannerApp.SelectedDocument = (DocumentObj)item;
                                        break;

                                    case "Planogram":
                                        // The ParentID can be an existing document ID or a "NEW-…"
                                        // key from the registry. When it resolves to nothing, the
                                        // selected document is used instead.
                                        itemParent = GetItemFromID("Document", edit.ParentID!, registry);
                                        if (itemParent == null)
                                            itemParent = AiDataTransferModels.SpannerApp.SelectedDocument;
                                        if (itemParent == null || !(itemParent is DocumentObj))
                                        {
                                            errorMessages.Add($"EditRequest {i} Add planogram {edit.ItemID}, error: no document");
                                            break;
                                        }
                                        // The new planogram becomes the document's selected
                                        // planogram. Later Bay, Fitting and PointOfSale adds in
                                        // the same call that omit a ParentID therefore land on it.
                                        item = new PlanogramObj((DocumentObj)itemParent);
                                        ((DocumentObj)itemParent).Planograms.Add((PlanogramObj)item);
                                        ((DocumentObj)itemParent).SelectedPlanogram = (PlanogramObj)item;
                                        DoingList.Add(new DoingObj((DocumentObj)itemParent) { doingAction = "Add Planogram", targetObject = item });
                                        totalChanges++;
                                        break;

                                    case "Product":
                                        // Products use the same document resolution as planograms:
                                        // the registry or an existing ID first, then the selected
                                        // document.
                                        itemParent = GetItemFromID("Document", edit.ParentID!, registry);
                                        if (itemParent == null)
                                            itemParent = AiDataTransferModels.SpannerApp.SelectedDocument;
                                        if (itemParent == null || !(itemParent is DocumentObj))
                                        {
                                            errorMessages.Add($"EditRequest {i} Add product {edit.ItemID}, error: no document");
                                            break;
                                        }
                                        // The requested ItemID becomes the product code if it is
                                        // free. The comparison is case-insensitive, so "abc1"
                                        // collides with an existing "ABC1".
                                        var newProductID = edit.ItemID?.Trim();
                                        // A code counts as taken only when it is non-empty and
                                        // another product in the same document already has it.
                                        var productIDTaken = !string.IsNullOrEmpty(newProductID)
                                            && ((DocumentObj)itemParent).Products.Any(pr => string.Equals(pr.ID, newProductID, StringComparison.OrdinalIgnoreCase));
                                        // When the code is missing or taken, the product gets a
                                        // random 13-character upper-case ID instead. Name and UPC
                                        // start empty, and any values for them in the same edit
                                        // are applied afterwards by the property-change loop.
                                        item = new ProductObj((DocumentObj)itemParent)
                                        {
                                            ID = string.IsNullOrEmpty(newProductID) || productIDTaken ? SpannerFunctions.RandomUpperString(13) : newProductID!,
                                            Name = string.Empty,
                                            UPC = string.Empty
                                        };
                                        // A collision isn't an error: the product is still
                                        // created, and the reply tells the caller which existing
                                        // product held the code and what ID the new product
                                        // received, so later edits can refer to it.
                                        if (productIDTaken)
                                        {
                                            var existing = ((DocumentObj)itemParent).Products.First(pr => string.Equals(pr.ID, newProductID, StringComparison.OrdinalIgnoreCase));
                                            errorMessages.Add($"EditRequest {i} Add product: ID {newProductID} is already used by product '{existing.Name}', so the new product's ID is {((ProductObj)item).ID}");
                                        }
                                        ((DocumentObj)itemParent).Products.Add((ProductObj)item);
                                        DoingList.Add(new DoingObj((DocumentObj)itemParent) { doingAction = "Add Product", targetObject = item });
                                        totalChanges++;
                                        break;

                                    case "Bay":
                                        // Bays resolve their planogram from the ParentID or the
                                        // registry, then fall back to the selected planogram of
                                        // the selected document. If there is no selected document,
                                        // itemParent stays null and the Add is refused.
                                        itemParent = GetItemFromID("Planogram", edit.ParentID!, registry);
                                        if (itemParent == null)
                                        {
                                            if (AiDataTransferModels.SpannerApp.SelectedDocument != null)
                                                itemParent = AiDataTransferModels.SpannerApp.SelectedDocument.SelectedPlanogram;
                                        }
                                        if (itemParent == null || !(itemParent is PlanogramObj))
                                        {
                                            errorMessages.Add($"EditRequest {i} Add bay {edit.ItemID}, error: no planogram");
                                            break;
                                        }
                                        // The bay is put into the planogram's Bays before its
                                        // drawings are initialised and it is added to the 3D view,
                                        // so it exists in the collection by the time those calls
                                        // run.
                                        item = new BayObj((PlanogramObj)itemParent);
                                        ((PlanogramObj)itemParent).Bays.Add((BayObj)item);
                                        ((BayObj)item).InitialiseDrawings();
                                        ((PlanogramObj)itemParent).Doc.App.AddExisting3D((BayObj)item);
                                        DoingList.Add(new DoingObj(((PlanogramObj)itemParent).Doc) { doingAction = "Add Bay", targetObject = item });
                                        totalChanges++;
                                        break;

                                    case "Fitting":
                                    case "Shelf":
                                        // "Shelf" is the fitting type when no FittingType property
                                        // is supplied. An entity type of "Shelf" is treated as a
                                        // Fitting Add with this default.
                                        var fittingType = "Shelf";
                                        if (edit.Properties != null)
                                        {
                                            // The exact key "FittingType" is tried first. Its
                                            // value must be a JsonElement that extracts to a
                                            // string, so a numeric or boolean value is ignored and
                                            // the default stays.
                                            if (edit.Properties.ContainsKey("FittingType") && edit.Properties["FittingType"] is JsonElement fittingTypeJsonElement && ExtractJsonElement(edit.Properties["FittingType"]) is string fittingType2)
                                                fittingType = fittingType2;

                                            // Also check case-insensitive property names
                                            else if (edit.Properties.Any(kvp =>
                                                    kvp.Value is not null
                                                    && string.Equals(kvp.Key.Replace(" ", string.Empty), "FittingType", StringComparison.OrdinalIgnoreCase)
                                                    && kvp.Value is JsonElement jsonElement
                                                    && ExtractJsonElement(kvp.Value) is string)
                                            )
                                            {
                                                // The same predicate as the Any above, so First
                                                // finds the key that Any just confirmed exists.
                                                var kvp = edit.Properties.First(kvp =>
                                                    kvp.Value is not null
                                                    && string.Equals(kvp.Key.Replace(" ", string.Empty), "FittingType", StringComparison.OrdinalIgnoreCase)
                                                    && kvp.Value is JsonElement jsonElement
                                                    && ExtractJsonElement(kvp.Value) is string);
                                                fittingType = (string)ExtractJsonElement(kvp.Value);
                                            }
                                        }
                                        // Fittings resolve their planogram the same way as bays:
                                        // the ParentID or the registry, then the selected
                                        // planogram.
                                        itemParent = GetItemFromID("Planogram", edit.ParentID!, registry);
                                        if (itemParent == null)
                                        {
                                            if (AiDataTransferModels.SpannerApp.SelectedDocument != null)
                                                itemParent = AiDataTransferModels.SpannerApp.SelectedDocument.SelectedPlanogram;
                                        }
                                        if (itemParent == null || !(itemParent is PlanogramObj))
                                        {
                                            errorMessages.Add($"EditRequest {i} Add fitting {edit.ItemID}, error: no planogram");
                                            break;
                                        }
                                        // An unknown type such as "Drawer" refuses the Add before
                                        // any object is built. The parent check runs first, so a
                                        // missing planogram is the error reported when both are
                                        // wrong.
                                        if (!allowedFittingTypes.Any(s => string.Equals(s, fittingType, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            errorMessages.Add($"EditRequest {i} Add fitting {edit.ItemID}, error: incorrect fitting type");
                                            break;
                                        }
                                        fittingType = allowedFittingTypes.First(s => string.Equals(s, fittingType, StringComparison.OrdinalIgnoreCase));
                                        // Base size for every fitting type. These values are in
                                        // the internal units that the position Move below produces
                                        // by multiplying the supplied X/Y/Z by 1000.
                                        item = new FittingObj((PlanogramObj)itemParent)
                                        {
                                            FittingType = fittingType,
                                            Height = 50000,
                                            Width = 1000000,
                                            Depth = 500000,
                                        };
                                        FittingObj newFitting = (FittingObj)item;
                                        // Overrides the base size with type-specific defaults.
                                        // Pegboards get a hole grid, an arm depth and Manual flow;
                                        // Pegboard Multi adds a second, offset grid; Bar gets a
                                        // thin depth and an arm; Chest gets wall and floor
                                        // thicknesses and Manual flow; Pallet gets Block flow;
                                        // Shelf gets a merchandising height. Curved Shelf and
                                        // Table keep only the base size.
                                        switch (fittingType)
                                        {
                                            case "Pegboard":
                                                newFitting.xHoleOffset = 50000; newFitting.xHoleSeparation = 50000;
                                                newFitting.yHoleOffset = 50000; newFitting.yHoleSeparation = 50000;
                                                // A pegboard is a tall, thin board, so its height
                                                // grows to 1000000 and its depth shrinks to 50000,
                                                // with arms projecting 200000 to hold products.
                                                newFitting.Height = 1000000; newFitting.Depth = 50000; newFitting.ArmDepth = 200000;
                                                newFitting.Flow = "Manual";
                                                break;
                                            case "Pegboard Multi":
                                                newFitting.xHoleOffset = 50000; newFitting.xHoleSeparation = 50000;
                                                newFitting.yHoleOffset = 50000; newFitting.yHoleSeparation = 50000;
                                                // The second grid is offset by 75000 against the
                                                // first grid's 50000, with the same 50000 spacing,
                                                // so its holes fall between the primary holes.
                                                newFitting.x2HoleOffset = 75000; newFitting.x2HoleSeparation = 50000;
                                                newFitting.y2HoleOffset = 75000; newFitting.y2HoleSeparation = 50000;
                                                newFitting.Height = 1000000; newFitting.Depth = 50000; newFitting.ArmDepth = 200000;
                                                newFitting.Flow = "Manual";
                                                break;
                                            case "Bar":
                                                newFitting.Depth = 50000; newFitting.ArmDepth = 200000;
                                                break;
                                            case "Chest":
                                                newFitting.FrontWall = 10000; newFitting.BackWall = 10000; newFitting.LeftWall = 10000; newFitting.RightWall = 10000;
                                                newFitting.FloorHeight = 10000; newFitting.Flow = "Manual"; newFitting.MaxMerchHeight = 300000;
                                                break;
                                            case "Pallet":
                                                newFitting.Flow = "Block"; newFitting.MaxMerchHeight = 1000000;
                                                break;
                                            case "Shelf":
                                                newFitting.MaxMerchHeight = 300000;
                                                break;
                                        }
                                        ((PlanogramObj)itemParent).Fittings.Add(newFitting);
                                        // Drawings are initialised only after the fitting-specific
                                        // dimensions are set, so the first drawing uses the final
                                        // size.
                                        newFitting.InitialiseDrawings();
                                        ((PlanogramObj)itemParent).Doc.App.AddExisting3D(newFitting);
                                        DoingList.Add(new DoingObj(((PlanogramObj)itemParent).Doc) { doingAction = "Add Fitting", targetObject = item });
                                        totalChanges++;
                                        break;

                                    case "Position":
                                        // A position must name its fitting, through ParentID or a
                                        // registry key. Unlike other Adds there is no fallback to
                                        // a selected item.
                                        itemParent = GetItemFromID("Fitting", edit.ParentID!, registry);
                                        if (itemParent == null || !(itemParent is FittingObj))
                                        {
                                            errorMessages.Add($"EditRequest {i} Add position {edit.ItemID}, error: no fitting identified");
                                            break;
                                        }
                                        // The product reference can also be a registry key, so a
                                        // product added earlier in the same call can be placed at
                                        // once.
                                        var itemParent2 = GetItemFromID("Product", edit.ProductID!, registry);
                                        if (itemParent2 == null || !(itemParent2 is ProductObj))
                                        {
                                            // ProductID can't be resolved - don't default it to anything, or the position lands on the wrong product
                                            errorMessages.Add($"EditRequest {i} Add position {edit.ItemID}, error: " +
                                                (string.IsNullOrEmpty(edit.ProductID) ? "no productID supplied" : $"product {edit.ProductID} not found (add it first with AddProducts, CloneProducts or GetProductLibrarySpecificProducts)"));
                                            break;
                                        }
                                        // -1 marks "no index given". Any value still below zero
                                        // after both sources are read refuses the Add.
                                        var newIndex = -1;

                                        // NewIndex takes priority over a Properties "Index". Only
                                        // a double or an int from Properties is accepted. A double
                                        // is converted with Convert.ToInt32, which rounds to the
                                        // nearest integer (ties to even), so 2.6 gives 3 and 2.5
                                        // gives 2.
                                        if (edit.NewIndex != null)
                                        {
                                            newIndex = (int)edit.NewIndex;
                                        }
                                        else
                                        {
                                            if (edit.Properties != null && edit.Properties.ContainsKey("Index"))
                                            {
                                                var value = ExtractJsonElement(edit.Properties["Index"]);
                                                if (value is double)
                                                    newIndex = Convert.ToInt32((double)value);
                                                else if (value is int)
                                                    newIndex = (int)value;
                                            }
                                        }
                                        if (newIndex < 0)
                                        {
                                            errorMessages.Add($"EditRequest {i} Add position {edit.ItemID}, error: no index supplied");
                                            break;
                                        }
                                        // A position needs the product's dimensions at Add; the AI must set Height/Width/Depth (mm) on the product first.
                                        if (!((ProductObj)itemParent2).HasDimensions)
                                        {
                                            errorMessages.Add($"EditRequest {i} Add position {edit.ItemID}, error: product {((ProductObj)itemParent2).ID} has no dimensions, so it can't be placed; set its Height, Width and Depth (mm) with a Product Change first");
                                            break;
                                        }
                                        // The position starts as a single facing in each
                                        // direction, and Calculate runs before it is inserted, so
                                        // its size is known when the fitting merchandises.
                                        item = new PositionObj((FittingObj)itemParent, (ProductObj)itemParent2);
                                        ((PositionObj)item).Planogram = ((FittingObj)itemParent).Planogram;
                                        ((PositionObj)item).LinearFacings = 1;
                                        ((PositionObj)item).VerticalFacings = 1;
                                        ((PositionObj)item).RearFacings = 1;
                                        ((PositionObj)item).Calculate();
                                        // Insert at the requested index on the fitting, clamped to its positions
                                        var insertAt = Math.Max(0, Math.Min(newIndex, ((FittingObj)itemParent).Positions.Count));
                                        ((FittingObj)itemParent).Positions.Insert(insertAt, (PositionObj)item);
                                        ((ProductObj)itemParent2).Positions.Add((PositionObj)item);

                                        ((ProductObj)itemParent2).CallPropertyChanged("OnSelectedPlanogram");
                                        ((FittingObj)itemParent).Merchandise(true);

                                        // index1 keeps the clamped insert index and
                                        // positionsDetails keeps the fitting's layout after the
                                        // insert. Both are stored for undo.
                                        DoingList.Add(new DoingObj(((FittingObj)itemParent).Planogram.Doc) { doingAction = "Add Position", targetObject = item, index1 = insertAt, positionsDetails = ((FittingObj)itemParent).PositionsDetails() });
                                        totalChanges++;

                                        // Apply manual-layout placement supplied on the Add (Index and NewIndex are already handled above)
                                        var addRowDoing = ManualRowsDoing((PositionObj)item, (FittingObj)itemParent, edit.Properties, justAdded: true);
                                        if (addRowDoing != null)
                                        {
                                            addRowDoing.DoingDo(asUndo: false);
                                            DoingList.Add(addRowDoing);
                                        }
                                        break;

                                    case "PointOfSale":
                                        // Points of sale use the same planogram resolution as bays
                                        // and fittings.
                                        itemParent = GetItemFromID("Planogram", edit.ParentID!, registry);
                                        if (itemParent == null && AiDataTransferModels.SpannerApp.SelectedDocument != null)
                                            itemParent = AiDataTransferModels.SpannerApp.SelectedDocument.SelectedPlanogram;
                                        if (itemParent == null || !(itemParent is PlanogramObj))
                                        {
                                            errorMessages.Add($"EditRequest {i} Add point of sale {edit.ItemID}, error: no planogram");
                                            break;
                                        }
                                        // A new point of sale starts as a fixed-size cube at a
                                        // fixed spot in the planogram with a fixed colour. Any
                                        // X/Y/Z, size or colour in the same edit is applied
                                        // afterwards by the property-change loop.
                                        item = new PointOfSaleObj((PlanogramObj)itemParent) { Height = 100000, Width = 100000, Depth = 100000, X = 500000, Y = 1000000, Z = 500000, Colour = "#F0E68C" };
                                        ((PlanogramObj)itemParent).PointsOfSale.Add((PointOfSaleObj)item);
                                        ((PointOfSaleObj)item).InitialiseDrawings();
                                        ((PlanogramObj)itemParent).Doc.App.AddExisting3D((PointOfSaleObj)item);
                                        DoingList.Add(new DoingObj(((PlanogramObj)itemParent).Doc) { doingAction = "Add Point_of_Sale", targetObject = item });
                                        totalChanges++;
                                        break;
                                }
                                // Register new item for session + so later edits in this call can reference its new ID
                                if (item != null && !string.IsNullOrEmpty(edit.ItemID) && !registry.ContainsKey(edit.ItemID))
                                {
                                    registry.Add(edit.ItemID, item);
                                    errorMessages.Add($"{edit.EntityType} {edit.ItemID} added with system ID = {ObjectID(item)}");
                                }
                            }
                            else
                            {
                                // not Add
                                item = GetItemFromID(edit.EntityType, edit.ItemID!, registry);
                                if (item == null)
                                    errorMessages.Add($"EditRequest {i} error: {entityType} {edit.ItemID} not found");
                                else
                                {
                                    // Shelf is a synonym for Fitting, so a FittingObj found for
                                    // entityType "Shelf" passes the check below.
                                    var expectedTypeNames = entityType == "Shelf" ? "Fitting" : entityType;
                                    var actualTypeName = item.GetType().Name.Replace("Obj", string.Empty);   // e.g. "Planogram", "Bay", "Fitting", "Position", "PointOfSale"
                                    // The runtime class name without "Obj" must match the
                                    // requested entity type. Otherwise an ID that belongs to
                                    // another kind of item is refused, and item is cleared so no
                                    // later step touches it.
                                    if (!string.Equals(actualTypeName, expectedTypeNames, StringComparison.OrdinalIgnoreCase))
                                    {
                                        errorMessages.Add($"EditRequest {i} error: {edit.ItemID} is a {actualTypeName}, not a {entityType}; nothing changed");
                                        item = null;
                                    }
                                }
                            }

                            // From here the same edit can take part in up to three more stages in
                            // order: move, delete, then properties. After an Add there is a final
                            // index placement.
                            if (item != null)
                            {
                                // A planogram needs re-sorting by square when any of its bays/fittings/positions/points of sale changes size or place
                                if (item is PlanogramObj)
                                    touchedPlanogramIDs.Add(((PlanogramObj)item).ID);
                                else if (item is BayObj)
                                    touchedPlanogramIDs.Add(((BayObj)item).Planogram.ID);
                                else if (item is FittingObj)
                                    touchedPlanogramIDs.Add(((FittingObj)item).Planogram.ID);
                                else if (item is PointOfSaleObj)
                                    touchedPlanogramIDs.Add(((PointOfSaleObj)item).Planogram.ID);
                                else if (item is PositionObj)
                                    touchedPlanogramIDs.Add(((PositionObj)item).Planogram.ID);
                                // Where a changed item needs moving into a new index
                                if (string.Equals(edit.Action, "Move", StringComparison.OrdinalIgnoreCase) ||
                                    (entityType == "Position" && edit.Action == "Change"
                                        && edit.Properties != null && edit.Properties.ContainsKey("Index")))
                                {
                                    // Each case works out the target index, refuses moves that
                                    // need no change, and applies one or more DoingObj through
                                    // DoingDo.
                                    switch (entityType)
                                    {
                                        case "Product":
                                        case "Document":
                                            errorMessages.Add($"Cannot move {edit.EntityType}");
                                            break;

                                        // Planograms move in one "Move Planogram" step within
                                        // their document.
                                        case "Planogram":
                                            if (edit.NewIndex == null)
                                            {
                                                errorMessages.Add($"Action {i}: cannot move {edit.EntityType} {edit.ItemID}, new index not supplied.");
                                                break;
                                            }
                                            if (item is PlanogramObj)
                                            {
                                                var currentPlanogram = item as PlanogramObj;
                                                int oldIndex = currentPlanogram.Doc.Planograms.IndexOf(currentPlanogram);
                                                // The target index is clamped to 0..Count-1. With 5
                                                // planograms, NewIndex 9 becomes 4 and -2 becomes 0.
                                                int newIndex = System.Math.Max(0, Math.Min((int)edit.NewIndex, currentPlanogram.Doc.Planograms.Count - 1));
                                                if (oldIndex < 0)
                                                {
                                                    errorMessages.Add($"Action {i} document structure error: Planogram missing from Document.");
                                                    break;
                                                }
                                                // This compares the current index with the requested
                                                // NewIndex as supplied, before clamping.
                                                if (oldIndex == edit.NewIndex)
                                                {
                                                    errorMessages.Add($"Action {i}: Planogram {edit.ItemID} already at index: {edit.NewIndex}");
                                                    break;
                                                }
                                                var doingItem = new DoingObj(currentPlanogram.Doc)
                                                {
                                                    doingAction = "Move Planogram",
                                                    targetObject = currentPlanogram,
                                                    index1 = oldIndex,
                                                    index2 = newIndex
                                                };
                                                doingItem.DoingDo(asUndo: false);
                                                DoingList.Add(doingItem);
                                                totalChanges++;
                                                // Confirmation lines are only written when no
                                                // returnResults was requested. Callers that asked
                                                // for returned data get the changed data instead of
                                                // these notes.
                                                if (payload.returnResults == null)
                                                    errorMessages.Add($"{edit.EntityType} {edit.ItemID} moved to index: {newIndex}");
                                            }
                                            else errorMessages.Add($"Action {i} error: EntityType {edit.EntityType} does not match {edit.ItemID} type: {item.GetType().Name.Replace("Obj", string.Empty)}");
                                            break;

                                        case "Bay":
                                            if (edit.NewIndex == null)
                                            {
                                                errorMessages.Add($"Action {i}: cannot move {edit.EntityType} {edit.ItemID}, new index not supplied.");
                                                break;
                                            }
                                            if (item is BayObj)
                                            {
                                                var currentBay = item as BayObj;
                                                int oldIndex = currentBay.Planogram.Bays.IndexOf(currentBay);
                                                // Bays are clamped to 0..Count-1 the same way as
                                                // planograms.
                                                int newIndex = System.Math.Max(0, Math.Min((int)edit.NewIndex, currentBay.Planogram.Bays.Count - 1));
                                                if (oldIndex < 0)
                                                {
                                                    errorMessages.Add($"Action {i} document structure error: Bay missing from Planogram.");
                                                    break;
                                                }
                                                if (oldIndex == edit.NewIndex)
                                                {
                                                    errorMessages.Add($"Action {i}: Bay {edit.ItemID} already at index: {edit.NewIndex}");
                                                    break;
                                                }
                                                // A bay moves one slot at a time. Moving from index
                                                // 4 to index 1 records three "Bay Left" doings (4→3,
                                                // 3→2, 2→1), each applied immediately, so undo can
                                                // step the moves back in reverse order.
                                                if (newIndex < oldIndex)
                                                {
                                                    for (int bayShunt = oldIndex; bayShunt > newIndex; bayShunt--)
                                                    {
                                                        // we do them one at a time so as to make the AIExpertise and do Undo easier
                                                        DoingObj? doingItem = new DoingObj(currentBay.Planogram.Doc)
                                                        {
                                                            doingAction = "Bay Left",
                                                            index1 = bayShunt,
                                                            index2 = bayShunt - 1,
                                                            targetObject = currentBay
                                                        };
                                                        doingItem.DoingDo(asUndo: false);
                                                        DoingList.Add(doingItem);
                                                    }
                                                }
                                                else
                                                {
                                                    // Moving right is the mirror case. From index 1 to
                                                    // index 3, two "Bay Right" doings are recorded (1→2,
                                                    // 2→3).
                                                    for (int bayShunt = oldIndex; bayShunt < newIndex; bayShunt++)
                                                    {
                                                        DoingObj? doingItem = new DoingObj(currentBay.Planogram.Doc)
                                                        {
                                                            doingAction = "Bay Right",
                                                            index1 = bayShunt,
                                                            index2 = bayShunt + 1,
                                                            targetObject = currentBay
                                                        };
                                                        doingItem.DoingDo(asUndo: false);
                                                        DoingList.Add(doingItem);
                                                    }
                                                }
                                                // However many single steps were applied, the bay
                                                // move counts as one change.
                                                totalChanges++;
                                                if (payload.returnResults == null)
                                                    errorMessages.Add($"{edit.EntityType} {edit.ItemID} moved to index: {newIndex}");
                                            }
                                            else errorMessages.Add($"Action {i} error: EntityType {edit.EntityType} does not match {edit.ItemID} type: {item.GetType().Name.Replace("Obj", string.Empty)}");
                                            break;

                                        case "Position":
                                            // When no NewIndex is given, an "Index" property must
                                            // extract to a double or an int, otherwise the move is
                                            // refused here. A move with neither NewIndex nor Index
                                            // falls through to the mismatch message at the end of
                                            // this case.
                                            if (edit.NewIndex == null)
                                            {
                                                if (edit.Properties != null && edit.Properties.ContainsKey("Index"))
                                                {
                                                    var value = ExtractJsonElement(edit.Properties["Index"]);
                                                    if (value == null || (!(value is double) && !(value is int)))
                                                    {
                                                        errorMessages.Add($"Action {i}: cannot move {edit.EntityType} {edit.ItemID}, new index not supplied.");
                                                        break;
                                                    }
                                                }
                                            }
                                            if (item is PositionObj)
                                            {
                                                // index is the new value of the Index property - unifies the two duplicate signals (NewIndex and Properties Index)
                                                if (edit.NewIndex != null || (edit.Properties != null && edit.Properties.ContainsKey("Index")))
                                                {
                                                    int newIndex = 0;
                                                    if (edit.NewIndex != null)
                                                        newIndex = (int)edit.NewIndex;
                                                    else
                                                    {
                                                        var value = ExtractJsonElement(edit.Properties!["Index"]);
                                                        if (value is double)
                                                            newIndex = Convert.ToInt32((double)value);
                                                        if (value is int)
                                                            newIndex = (int)value;
                                                    }
                                                    PositionObj position = (PositionObj)item;
                                                    // The old index is read before anything changes. -1
                                                    // means the position isn't in its own fitting's
                                                    // list, and that is reported below as a structure
                                                    // error.
                                                    int oldIndex = (position.Fitting.Positions.IndexOf(position));

                                                    // Fitting switch: a Move may carry ParentID (registry-aware)
                                                    FittingObj? itemParent3;
                                                    // Without a ParentID the position stays on its own
                                                    // fitting. With one, the target fitting comes from
                                                    // GetItemFromID or the registry, and anything other
                                                    // than a FittingObj refuses the move.
                                                    if (string.IsNullOrEmpty(edit.ParentID))
                                                        itemParent3 = position.Fitting;
                                                    else
                                                    {
                                                        var itemParentTemp = GetItemFromID("Fitting", edit.ParentID, registry);
                                                        itemParent3 = (itemParentTemp != null && itemParentTemp is FittingObj) ? (FittingObj)itemParentTemp : null;
                                                    }
                                                    if (itemParent3 == null)
                                                    {
                                                        errorMessages.Add($"Action {i}: cannot move {edit.EntityType} {edit.ItemID}, new Fitting not found.");
                                                        break;
                                                    }
                                                    // On the same fitting the position is removed and
                                                    // reinserted, so the last valid slot is Count-1. On
                                                    // another fitting it can go after the last position,
                                                    // so the limit is Count. With 4 positions, Index 9
                                                    // becomes 3 on the same fitting and 4 on a new one.
                                                    int newItemIndex = (itemParent3 == position.Fitting) ? position.Fitting.Positions.Count - 1 : itemParent3.Positions.Count;
                                                    int newIndexForItem = System.Math.Max(0, Math.Min(newIndex, newItemIndex));
                                                    if (oldIndex < 0)
                                                    {
                                                        errorMessages.Add($"Action {i} document structure error: Position missing from Fitting.");
                                                        break;
                                                    }
                                                    // A move to the same index on the same fitting is
                                                    // refused as a no-op, except on a Manual pegboard or
                                                    // chest. There the edit may only change rows, so it
                                                    // carries on to the row handling below.
                                                    if (oldIndex == newIndex && itemParent3 == position.Fitting)
                                                    {
                                                        // A same-index move can still be a row change on a manual fitting, so it isn't refused there
                                                        if (!(itemParent3.Flow == "Manual" && (itemParent3.FittingType.StartsWith("Pegboard") || itemParent3.FittingType == "Chest")))
                                                        {
                                                            errorMessages.Add($"Action {i}: Position {edit.ItemID} already at index: {newIndex} on Fitting F{itemParent3.id}");
                                                            break;
                                                        }
                                                    }
                                                    // A Manual pegboard places the position by hole row
                                                    // rather than by list index. Which fitting counts
                                                    // here is the target fitting, so a move onto a
                                                    // manual pegboard uses rows even when the source
                                                    // fitting doesn't.
                                                    if (itemParent3.FittingType.StartsWith("Pegboard") && itemParent3.Flow == "Manual")
                                                    {
                                                        // RowX/RowY, and NormalRow for the hole grid on a Pegboard Multi
                                                        int rowX = 0, rowY = 0;
                                                        bool normalRow = position.NormalRow;
                                                        // Only double values are read for RowX and RowY;
                                                        // other types leave them at 0. NormalRow must be a
                                                        // bool and otherwise keeps the position's current
                                                        // value. Keys are matched exactly, so "rowx" is
                                                        // ignored.
                                                        foreach (var editProp in edit.Properties ?? new Dictionary<string, object?>())
                                                        {
                                                            var newValue = ExtractJsonElement(editProp.Value);
                                                            switch (editProp.Key)
                                                            {
                                                                case "RowX":
                                                                    if (newValue is double rowXValue) rowX = Convert.ToInt32(rowXValue);
                                                                    break;
                                                                case "RowY":
                                                                    if (newValue is double rowYValue) rowY = Convert.ToInt32(rowYValue);
                                                                    break;
                                                                case "NormalRow":
                                                                    if (newValue is bool normalRowValue) normalRow = normalRowValue;
                                                                    break;
                                                            }
                                                        }
                                                        // Source and target fittings travel in the doing,
                                                        // together with the source fitting's positions
                                                        // snapshot, so the move can be undone even across
                                                        // fittings.
                                                        DoingObj pegHolesDoing = new DoingObj(position.Planogram.Doc)
                                                        {
                                                            doingAction = "Move Position Pegboard",
                                                            targetObject = position,
                                                            // stash RowX/RowY in the doing for undo
                                                            index1 = rowX,
                                                            index2 = rowY,
                                                            referenceObject1 = position.Fitting,
                                                            referenceObject2 = itemParent3,
                                                            // NormalRow stashed here for undo
                                                            referenceObject3 = normalRow,
                                                            positionsDetails = position.Fitting.PositionsDetails()
                                                        };
                                                        pegHolesDoing.DoingDo(asUndo: false);
                                                        DoingList.Add(pegHolesDoing);
                                                        totalChanges++;
                                                        if (payload.returnResults == null)
                                                        {
                                                            // The NormalRow part of the note is only added when
                                                            // the position's fitting is a Pegboard Multi, the
                                                            // only type with a second hole grid.
                                                            errorMessages.Add($"{edit.EntityType} {edit.ItemID} moved to RowX: {rowX}, RowY: {rowY},{(position.Fitting.FittingType == "Pegboard Multi" ? $" NormalRow: {normalRow}" : string.Empty)} on Pegboard F{itemParent3.id}");
                                                        }
                                                        break;
                                                    }
                                                    // A Manual chest places the position by RowX and a
                                                    // depth row. RowY and RowZ both set that depth row,
                                                    // and X defaults to the chest's middle.
                                                    if (itemParent3.FittingType == "Chest" && itemParent3.Flow == "Manual")
                                                    {
                                                        // RowY and RowZ are aliases, and the X position defaults to the chest's centre
                                                        int rowX = 0, rowZ = 0;
                                                        long posX = itemParent3.MidX;
                                                        foreach (var editProp in edit.Properties ?? new Dictionary<string, object?>())
                                                        {
                                                            var newValue = ExtractJsonElement(editProp.Value);
                                                            switch (editProp.Key)
                                                            {
                                                                case "RowX":
                                                                    if (newValue is double rowXValue) rowX = Convert.ToInt32(rowXValue);
                                                                    break;
                                                                case "RowY":
                                                                case "RowZ":
                                                                    if (newValue is double rowZValue) rowZ = Convert.ToInt32(rowZValue);
                                                                    break;
                                                                case "X":
                                                                    // X in the same units as Add
                                                                    if (newValue is double moveXValue) posX = Convert.ToInt64(moveXValue * 1000.0);
                                                                    break;
                                                            }
                                                        }
                                                        DoingObj chestDoing = new DoingObj(position.Planogram.Doc)
                                                        {
                                                            doingAction = "Move Position Chest",
                                                            targetObject = position,
                                                            // RowX/RowZ stashed in the doing for undo (X too)
                                                            index1 = rowX,
                                                            index2 = rowZ,
                                                            referenceObject1 = position.Fitting,
                                                            referenceObject2 = itemParent3,
                                                            referenceObject3 = posX,
                                                            doingReference = "Insert Row " + (itemParent3.Positions.Any(psn => psn != position && psn.RowX == rowX) ? "Z" : "X")
                                                        };
                                                        chestDoing.DoingDo(asUndo: false);
                                                        DoingList.Add(chestDoing);
                                                        totalChanges++;
                                                        if (payload.returnResults == null)
                                                        {
                                                            errorMessages.Add($"{edit.EntityType} {edit.ItemID} moved to RowX: {rowX}, RowZ: {rowZ}, in Chest F{itemParent3.id}");
                                                        }
                                                        break;
                                                    }
                                                    // Position onto a different fitting in ONE step - the object survives
                                                    DoingObj position2FittingDoing = new DoingObj(position.Planogram.Doc)
                                                    {
                                                        doingAction = "Move Position",
                                                        targetObject = position,
                                                        referenceObject1 = position.Fitting,
                                                        referenceObject2 = itemParent3,
                                                        index1 = oldIndex,
                                                        index2 = newIndexForItem,
                                                        positionsDetails = position.Fitting.PositionsDetails()
                                                    };
                                                    // On a table the default Y is the fitting's top plus
                                                    // its Y offset. A Y property applied below overrides
                                                    // this default.
                                                    if (itemParent3.FittingType == "Table")
                                                    {
                                                        // On a table the position sits on top of the fitting
                                                        position2FittingDoing.long2 = itemParent3.TopOfFitting + itemParent3.YOffset;
                                                    }
                                                    // Numeric X, Y and Z properties are scaled by 1000
                                                    // into long1, long2 and long3. For example, X 12.5
                                                    // becomes 12500. Other numeric properties are
                                                    // ignored here and are left to the property-change
                                                    // loop.
                                                    if (edit.Properties != null)
                                                    {
                                                        foreach (var editProp in edit.Properties)
                                                        {
                                                            var newValue = ExtractJsonElement(editProp.Value);
                                                            if (newValue is double)
                                                            {
                                                                double doubleValue = (double)newValue;
                                                                Int64 newProperty = Convert.ToInt64(doubleValue * 1000.0);
                                                                switch (editProp.Key)
                                                                {
                                                                    case "X":
                                                                        position2FittingDoing.long1 = newProperty;
                                                                        break;
                                                                    case "Y":
                                                                        position2FittingDoing.long2 = newProperty;
                                                                        break;
                                                                    case "Z":
                                                                        position2FittingDoing.long3 = newProperty;
                                                                        break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    position2FittingDoing.DoingDo(asUndo: false);
                                                    DoingList.Add(position2FittingDoing);
                                                    totalChanges++;
                                                    if (payload.returnResults == null)
                                                        errorMessages.Add($"{edit.EntityType} {edit.ItemID} moved to index: {newIndexForItem} on Fitting F{itemParent3.id}");
                                                    break;
                                                }
                                            }
                                            // Reached when the item isn't a position, or when the
                                            // position edit gave no index at all.
                                            errorMessages.Add($"Action {i} error: EntityType {edit.EntityType} does not match {edit.ItemID} type: {item.GetType().Name.Replace("Obj", string.Empty)}");
                                            break;
                                    }
                                }
                                else if (string.Equals(edit.Action, "Delete", StringComparison.OrdinalIgnoreCase))
                                {
                                    // The runtime class name picks the delete path. Documents and
                                    // planograms need the user's confirmation through a message
                                    // box first, and the other types are deleted at once.
                                    switch (item.GetType().Name)
                                    {
                                        case "DocumentObj":
                                            // The prompt names the AI model, or "AI" when no model
                                            // name is set, along with the document name, and
                                            // builds its wording from the localised strings.
                                            var confirm = MessageBox.Show($"{(string.IsNullOrEmpty(AiDataTransferModels.SpannerApp.AIModelName) ? "AI" : AiDataTransferModels.SpannerApp.AIModelName)} {SpannerLanguage.Request}: {SpannerLanguage.Delete} {SpannerLanguage.Document} {((DocumentObj)item).Name}\r\n{SpannerLanguage.Accept}?", SpannerLanguage.Delete + "?", MessageBoxButton.YesNo);
                                            if (confirm == MessageBoxResult.No)
                                            {
                                                errorMessages.Add($"User did not allow deletion of document: D{((DocumentObj)item).id}");
                                            }
                                            else
                                            {
                                                var document = (DocumentObj)item;
                                                // An accepted document delete closes the document.
                                                // No DoingObj is recorded and it isn't counted in
                                                // totalChanges.
                                                document.CloseDocument();
                                            }
                                            break;
                                        case "PlanogramObj":
                                            var confirm2 = MessageBox.Show($"{(string.IsNullOrEmpty(AiDataTransferModels.SpannerApp.AIModelName) ? "AI" : AiDataTransferModels.SpannerApp.AIModelName)} {SpannerLanguage.Request}: {SpannerLanguage.Delete} {SpannerLanguage.Planogram} {((PlanogramObj)item).Name}\r\n{SpannerLanguage.Accept}?", SpannerLanguage.Delete + "?", MessageBoxButton.YesNo);
                                            if (confirm2 == MessageBoxResult.No)
                                            {
                                                errorMessages.Add($"User did not allow deletion of Planogram: PLN{((PlanogramObj)item).id}");
                                            }
                                            else
                                            {
                                                // The planogram's index in its document is stored
                                                // before DoingDo removes it, so undo can reinsert it
                                                // in the same place.
                                                var doingItem = new DoingObj(((PlanogramObj)item).Doc)
                                                {
                                                    doingAction = "Delete Planogram",
                                                    targetObject = item,
                                                    index1 = ((PlanogramObj)item).Doc.Planograms.IndexOf((PlanogramObj)item)                     // Undo knows where to replace
                                                };
                                                doingItem.DoingDo(asUndo: false);
                                                DoingList.Add(doingItem);
                                                totalChanges++;
                                                if (payload.returnResults == null)
                                                    errorMessages.Add($"Planogram: PLN{((PlanogramObj)item).id} deleted");
                                            }
                                            break;
                                        case "ProductObj":
                                            // Products are deleted without a confirmation prompt
                                            // and without an index; the DoingObj targets only the
                                            // product.
                                            var doingItem2 = new DoingObj(((ProductObj)item).Doc) { doingAction = "Delete Product", targetObject = item };
                                            doingItem2.DoingDo(asUndo: false);
                                            DoingList.Add(doingItem2);
                                            totalChanges++;
                                            if (payload.returnResults == null)
                                                errorMessages.Add("Product: " + ((ProductObj)item).ID + " deleted");
                                            break;
                                        case "BayObj":
                                            var doingItem3 = new DoingObj(((BayObj)item).Planogram.Doc)
                                            {
                                                doingAction = "Delete Bay",
                                                targetObject = item,
                                                index1 = ((BayObj)item).Planogram.Bays.IndexOf((BayObj)item)                     // Undo knows where to insert
                                            };
                                            doingItem3.DoingDo(asUndo: false);
                                            DoingList.Add(doingItem3);
                                            totalChanges++;
                                            if (payload.returnResults == null)
                                                errorMessages.Add($"Bay: B{((BayObj)item).id} deleted");
                                            break;
                                        case "FittingObj":
                                            // The fitting's positions snapshot is taken before the
                                            // delete, so undo can restore the fitting's layout.
                                            var doingItem4 = new DoingObj(((FittingObj)item).Planogram.Doc) { doingAction = "Delete Fitting", targetObject = item, positionsDetails = ((FittingObj)item).PositionsDetails() };
                                            doingItem4.DoingDo(asUndo: false);
                                            DoingList.Add(doingItem4);
                                            totalChanges++;
                                            if (payload.returnResults == null)
                                                errorMessages.Add($"Fitting: F{((FittingObj)item).id} deleted");
                                            break;
                                        case "PositionObj":
                                            // Here the snapshot is of the parent fitting's
                                            // positions, taken before the position is removed.
                                            var doingItem5 = new DoingObj(((PositionObj)item).Planogram.Doc) { doingAction = "Delete Position", targetObject = item, positionsDetails = ((PositionObj)item).Fitting.PositionsDetails() };
                                            doingItem5.DoingDo(asUndo: false);
                                            DoingList.Add(doingItem5);
                                            totalChanges++;
                                            if (payload.returnResults == null)
                                                errorMessages.Add($"Position: P{((PositionObj)item).id} deleted");
                                            break;
                                        case "PointOfSaleObj":
                                            var doingItem6 = new DoingObj(((PointOfSaleObj)item).Planogram.Doc) { doingAction = "Delete Point_of_Sale", targetObject = item };       // doing point_of_sale should handle deletion
                                            doingItem6.DoingDo(asUndo: false);
                                            DoingList.Add(doingItem6);
                                            totalChanges++;
                                            if (payload.returnResults == null)
                                                errorMessages.Add($"PointOfSale: S{((PointOfSaleObj)item).id} deleted");
                                            break;
                                    }
                                }

                                // Apply property changes
                                if (edit.Properties != null && !string.Equals(edit.Action, "Delete", StringComparison.OrdinalIgnoreCase))
                                {
                                    int changes = 0;
                                    foreach (var editProp in edit.Properties)
                                    {
                                        // Each value is extracted from its JSON form first. A JSON
                                        // null is reported per property and doesn't stop the other
                                        // properties.
                                        var newValue = ExtractJsonElement(editProp.Value);
                                        if (newValue == null)
                                            errorMessages.Add($"EditRequest {i} error: {edit.EntityType} {edit.ItemID} {editProp.Key} NULL value");
                                        else
                                        {
                                            // Guard re-codes that would duplicate another product's ID
                                            if (item is ProductObj recoded && editProp.Key == "ID"
                                                && newValue is string newID
                                                && (string.IsNullOrWhiteSpace(newID) || recoded.Doc.Products.Any(pr => !ReferenceEquals(pr, recoded) && string.Equals(pr.ID, newID.Trim(), StringComparison.OrdinalIgnoreCase))))
                                            {
                                                // other is null only when the refusal came from a
                                                // blank code, since any other refusal means a
                                                // clashing product exists.
                                                var other = recoded.Doc.Products.FirstOrDefault(pr => !ReferenceEquals(pr, recoded) && string.Equals(pr.ID, newID.Trim(), StringComparison.OrdinalIgnoreCase));
                                                errorMessages.Add($"EditRequest {i} error: Product {edit.ItemID} not re-coded: " + (other == null
                                                    ? "the new ID is empty"
                                                    : $"ID {newID.Trim()} is already used by product '{other.Name}'; merge them (automation 'Merge Products') or choose another code"));
                                                continue;
                                            }
                                            // A planogram needs a unique name in its document
                                            if (item is PlanogramObj renamed && editProp.Key == "Name" && newValue is string newName
                                                && (string.IsNullOrWhiteSpace(newName) || renamed.Doc.Planograms.Any(pln => !ReferenceEquals(pln, renamed) && pln.Name == newName.Trim())))
                                            {
                                                errorMessages.Add($"EditRequest {i} error: Planogram {edit.ItemID} not renamed: " + (string.IsNullOrWhiteSpace(newName)
                                                    ? "the name is blank"
                                                    : $"planogram {renamed.Doc.Planograms.First(pln => !ReferenceEquals(pln, renamed) && pln.Name == newName.Trim()).ID} already has the name '{newName.Trim()}'"));
                                                continue;
                                            }
                                            // PropertyChangeDoing builds one DoingObj for a single
                                            // property. It returns null when the property doesn't
                                            // apply to this kind of item, and the "NO CHANGE"
                                            // action when the value already holds.
                                            var newDoing = PropertyChangeDoing(item, editProp.Key, newValue);
                                            if (newDoing == null)
                                            {
                                                // Known prop impossible on this entity type, eg positioning rows on a position that isn't on a manual pegboard or chest
                                                var rowProp = editProp.Key == "RowX" || editProp.Key == "RowY" || editProp.Key == "RowZ" || editProp.Key == "NormalRow";
                                                bool manualFit = item is PositionObj p && p.Fitting != null && p.Fitting.Flow == "Manual" && p.Fitting.FittingType != null && (p.Fitting.FittingType.StartsWith("Pegboard") || p.Fitting.FittingType == "Chest");
                                                if (entityType == "Position" && rowProp && !manualFit)
                                                    errorMessages.Add($"EditRequest {i} error: Position {edit.ItemID} {editProp.Key} only applies on Manual pegboards and chests; nothing changed for it");
                                                else if (item is ProductObj recodingProduct && recodingProduct.Doc.ClassificationHeadings.Contains(editProp.Key))
                                                    errorMessages.Add($"EditRequest {i} error: Product {edit.ItemID} {editProp.Key} is a classification, which EditDocument doesn't set; set it with CodeSelectedDocumentProducts");
                                                else
                                                {
                                                    // FittingType on a fitting Add was already applied when the fitting was created
                                                    if (!(edit.Action == "Add" && (entityType == "Fitting" || entityType == "Shelf")
                                                        && string.Equals(editProp.Key.Replace(" ", string.Empty), "FittingType", StringComparison.OrdinalIgnoreCase)))
                                                    {
                                                        // Index, NewIndex and row properties of a position are handled by the move
                                                        if (!(entityType == "Position" && (editProp.Key == "Index" || (editProp.Key == "NewIndex" && edit.NewIndex != null) || rowProp)))
                                                            errorMessages.Add($"EditRequest {i} error: {edit.EntityType} {edit.ItemID} property change error: {editProp.Key}");
                                                    }
                                                }
                                            }
                                            else if (newDoing.doingAction != "NO CHANGE")
                                            {
                                                // Each applied property is its own doing and counts
                                                // as one change. For example, setting Height and
                                                // Width gives 2 changes.
                                                newDoing.DoingDo(asUndo: false);
                                                DoingList.Add(newDoing);
                                                changes++;
                                            }
                                        }
                                    }
                                    if (changes > 0 && payload.returnResults == null)
                                        errorMessages.Add($"{edit.EntityType} {edit.ItemID} {changes} property changes");
                                    totalChanges += changes;
                                }
                                // Move into new Index (if given)
                                if (edit.Action == "Add" && edit.NewIndex != null)
                                {
                                    // A new bay is shunted left into place
                                    if (item is BayObj bayAdded)
                                    {
                                        int oldIndex = bayAdded.Planogram.Bays.IndexOf(bayAdded);
                                        int newIndex = Math.Max(0, Math.Min((int)edit.NewIndex, bayAdded.Planogram.Bays.Count - 1));
                                        for (int bayShunt = oldIndex; bayShunt > newIndex; bayShunt--)
                                        {
                                            DoingObj doingItem = new DoingObj(bayAdded.Planogram.Doc)
                                            {
                                                doingAction = "Bay Left",
                                                index1 = bayShunt,
                                                index2 = bayShunt - 1,
                                                targetObject = bayAdded
                                            };
                                            doingItem.DoingDo(asUndo: false);
                                            DoingList.Add(doingItem);
                                        }
                                        if (oldIndex > newIndex && payload.returnResults == null)
                                        {
                                            errorMessages.Add($"Bay {edit.ItemID} placed at index: {newIndex}");
                                        }
                                    }
                                    else
                                    {
                                        // A new planogram moves with the Move Planogram doing
                                        PlanogramObj? newPlanogram = item as PlanogramObj;
                                        // A new planogram is moved with a single "Move Planogram"
                                        // doing, and only when the requested index is before its
                                        // current one. These placements don't add to totalChanges.
                                        // For positions, NewIndex was already used as the insert
                                        // index.
                                        if (newPlanogram != null)
                                        {
                                            int oldIndex = newPlanogram.Doc.Planograms.IndexOf(newPlanogram);
                                            int newIndex = Math.Max(0, Math.Min((int)edit.NewIndex, newPlanogram.Doc.Planograms.Count - 1));
                                            if (oldIndex > newIndex)
                                            {
                                                DoingObj doingPlanogram = new DoingObj(newPlanogram.Doc)
                                                {
                                                    doingAction = "Move Planogram",
                                                    targetObject = newPlanogram,
                                                    index1 = oldIndex,
                                                    index2 = newIndex
                                                };
                                                doingPlanogram.DoingDo(asUndo: false);
                                                DoingList.Add(doingPlanogram);
                                                if (payload.returnResults == null)
                                                {
                                                    errorMessages.Add($"Planogram {edit.ItemID} placed at index: {newIndex}");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                            errorMessages.Add($"EditRequest {i} error: unknown EntityType: {edit.EntityType}");
                    }
                    catch (Exception ex)
                    {
                        // The message names the failing edit by index. Work that edit had already
                        // done stays applied and stays in DoingList.
                        errorMessages.Add($"EditRequest {i} exception: {ex.Message}");
                    }
                    // Progress bar
                    if (denom > 1)
                    {
                        // Progress is queued to the dispatcher rather than set directly, and only
                        // when there is more than one edit. The value is i / denom, so it moves
                        // from 0 toward 1 across the edits.
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            AiDataTransferModels.SpannerApp.Main.UpdateProgressBar(i / denom);
                        });
                    }
                }

                // Group Doing actions by Document
                foreach (var docGroup in DoingList.GroupBy(d => d.doc))
                {
                    // Create document-level Undo
                    docGroup.Key.AddUndo(new DoingObj(docGroup.Key)
                    {
                        doingAction = "AI Edit Document",
                        referenceObject1 = docGroup.ToList(),     // doing list
                        callID = callID,
                    });
                }

                // The total is formatted with the invariant culture so the number reads the same
                // whatever the machine's locale.
                errorMessages.Add("Total Changes: " + totalChanges.ToString(CultureInfo.InvariantCulture));
                // Report clashes on the planograms that were changed
                errorMessages.AddRange(ClashList(touchedPlanogramIDs));
                // Reset the progress bar
                Application.Current.Dispatcher.InvokeAsync(() => { AiDataTransferModels.SpannerApp.Main.UpdateProgressBar(0d); });

                // No point in re-sending back the whole document we just modified - only return real results if asked for (eg FixtureData or LogicalTree)
                if (string.IsNullOrEmpty(payload.returnResults))
                    return string.Join("\n", errorMessages);
                // Special case: smaller sub-Document returned
                if (string.Equals(payload.returnResults.Replace(" ", string.Empty), "FixtureData", StringComparison.OrdinalIgnoreCase) && touchedPlanogramIDs.Count > 0)
                {
                    // Return the fixture data of the planograms that were changed
                    var doc = GetFixtureData(JsonSerializer.SerializeToElement(new AiDataTransferModels.GetFixtureData(touchedPlanogramIDs.Distinct().ToList(), true, null, "Full"), options));
                    return string.Join("\n", errorMessages) + "\n\n" + doc;
                }
                // Otherwise the LogicalTree of the changed planograms
                {
                    // Any other non-empty returnResults, or FixtureData with nothing touched,
                    // returns the logical tree of the touched planograms, deduplicated. That list
                    // can be empty.
                    var doc = GetFixtureLogicalTree(JsonSerializer.SerializeToElement(new AiDataTransferModels.GetLogicalTree(touchedPlanogramIDs.Distinct().ToList(), null), options));
                    return string.Join("\n", errorMessages) + "\n\n" + doc;
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers failures outside the per-edit loop, such as
                // deserialisation, undo grouping or building the returned data. It resets the
                // progress bar and returns only the exception message.
                Application.Current.Dispatcher.InvokeAsync(() => { AiDataTransferModels.SpannerApp.Main.UpdateProgressBar(0d); });
                return (ex.Message);
            }
        }
    }
}
