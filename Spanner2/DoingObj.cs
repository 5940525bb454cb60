/*
 * Records one undoable edit to a DocumentObj: an action name, the object it applies to, and spare
 * slots holding before and after values, indexes and a saved layout. Undo and Redo move records
 * between the document's Undos and Redos lists, with the newest at index 0, and replay each record
 * through DoingDo. DoingDo picks a handler from the action string, then runs the document's
 * substitution measures and AfterDoing. AfterDoing re-merchandises queued layouts and refreshes
 * filters, reports, highlights, selection and calculations. During batch replays it is skipped,
 * detected by method names on the call stack, so the outer replay refreshes once. Errors from a
 * replay go to the shared app's error handler instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using Spanner2;

namespace Spanner2 {
  public partial class DoingObj {
    /// <summary>
    /// The owning document. Its Undos, Redos and awaitingRemerch lists are what Undo, Redo, DoingDo
    /// and AfterDoing read and change.
    /// </summary>
    public DocumentObj doc;
    /// <summary>
    /// Chooses the handler in DoingDo, forms the first part of DoingDescription, and is passed on
    /// to SubstitutionMeasuresAfterEdit after every replay.
    /// </summary>
    public string doingAction;
    /// <summary>
    /// Extra text appended after the action in DoingDescription, after language substitution.
    /// </summary>
    public string doingReference;

    /// <summary>
    /// What the edit applies to. Each handler checks its type with a pattern or cast and does
    /// nothing when it doesn't match. For example, TargetCapacity expects a list of position tuples
    /// and ClonePointOfSale a PointOfSaleObj.
    /// </summary>
    public object targetObject;
    /// <summary>
    /// The reference slots carry values whose meaning depends on the action. For example, Edit
    /// Document Substitution Share reads referenceObject1 as the old double and referenceObject2 as
    /// the new one, and AIPropertyChange reads a property, an old value and a new value from the
    /// first three.
    /// </summary>
    public object referenceObject1;
    public object referenceObject2;
    public object referenceObject3;
    public object referenceObject4;
    public object referenceObject5;
    public object referenceObject6;
    public object referenceObject7;
    public object referenceObject8;
    public object referenceObject9;
    /// <summary>
    /// Integer slots whose meaning also depends on the action. Change Substitution Range Scope
    /// keeps the old scope in index1 and the new one in index2. ClonePointOfSale uses index1 as an
    /// insertion index, where -1 turns that part off.
    /// </summary>
    public int index1;
    public int index2;
    public int index3;
    public int index4;
    public long long1;
    public long long2;
    public long long3;
    /// <summary>
    /// Local time at which the record was created.
    /// </summary>
    public DateTime doingTime;
    /// <summary>
    /// Snapshot of each affected position with property/value pairs, taken on the first forward
    /// replay and restored by RevertPositionsDetails on undo. It stays null until taken. Handlers
    /// check for null so a redo keeps the first snapshot instead of taking a new one.
    /// </summary>
    public List<Tuple<PositionObj, List<Tuple<PropertyInfo, object>>>> positionsDetails;

    public string callID;

    /// <summary>
    /// A readable label built from the action and reference. The action is split on spaces, and
    /// when every word has a SpannerLanguage resource the translated words are used one by one.
    /// Otherwise the whole action goes through LanguageSubstitution. For example, for "Add Bay", if
    /// both "Add" and "Bay" resolve, two translated words are used; if "Bay" doesn't, "Add Bay" is
    /// substituted as one phrase. Empty action and reference give an empty string.
    /// </summary>
    public string DoingDescription {
      get {
        var words = new List<string>();
        if (!string.IsNullOrEmpty(doingAction)) {
          var actionwords = doingAction.Split(" ");
          // Requiring all words to resolve keeps a label from mixing translated and untranslated
          // words.
          if (actionwords.All(fn => SpannerLanguage.ResourceManager.GetString(fn) != null)) {
            foreach (var actionword in actionwords) {
              words.Add(SpannerLanguage.ResourceManager.GetString(actionword));
            }
          } else {
            words.Add(doc.App.LanguageSubstitution(doingAction));
          }
        }
        if (!string.IsNullOrEmpty(doingReference)) {
          words.Add(doc.App.LanguageSubstitution(doingReference));
        }
        return string.Join(" ", words);
      }
    }

    /// <summary>
    /// Stamps the creation time. All other fields are filled in by whoever records the edit.
    /// </summary>
    public DoingObj(DocumentObj document) {
      doc = document;
      doingTime = DateTime.Now;
    }

    /// <summary>
    /// Undoes this record together with every record newer than it. Records are taken from the
    /// front of Undos until this one has been taken. Each is replayed as an undo and put at the
    /// front of Redos. Example: Undos [C, B, A] and Undo on B replays C, then B, leaving Undos [A]
    /// and Redos [B, C]. Nothing happens when this record isn't in Undos.
    /// </summary>
    public void Undo() {
      while (doc.Undos.Contains(this) && doc.Undos.Count>0) {
        var ds = doc.Undos.First();
        doc.Undos.Remove(ds);
        ds.DoingDo(true);
        doc.Redos.Insert(0, ds);
      }
    }

    /// <summary>
    /// Mirror of Undo: redoes every record in front of this one in Redos, and then this one,
    /// putting each at the front of Undos. Example: Redos [B, C] and Redo on C replays B, then C,
    /// leaving Undos [C, B, ...].
    /// </summary>
    public void Redo() {
      while (doc.Redos.Contains(this) && doc.Redos.Count > 0) {
        var ds = doc.Redos.First();
        doc.Redos.Remove(ds);
        ds.DoingDo(false);
        doc.Undos.Insert(0, ds);
      }
    }

    /// <summary>
    /// Walks the current call stack and returns true when any frame's method name contains
    /// "ReportPaste", "DeleteProducts" or "RepeatEdit". That is true inside the child replays those
    /// batch handlers start, but not in the outer DoingDo before or after the handler runs.
    /// Matching is by substring anywhere up the stack, so a method outside this class with one of
    /// those fragments in its name also counts.
    /// </summary>
    public bool ReportPasting() {
      return new StackTrace().GetFrames().Where(sf => sf.HasMethod()).Select(sf => sf.GetMethod()).Any(mthd => mthd.Name.Contains("ReportPaste") || mthd.Name.Contains("DeleteProducts") || mthd.Name.Contains("RepeatEdit"));
    }

    /// <summary>
    /// Brings the document up to date after a replay. It does nothing during a batch replay, so the
    /// outer replay refreshes once for all children. Queued layouts are re-merchandised first, then
    /// filters, reports, highlights and the selected planogram's selectors and clashes are
    /// refreshed. Removed items are deselected and Calculate runs last.
    /// </summary>
    public void AfterDoing() {
      if (!ReportPasting()) {
        // Fittings without a planogram are skipped. Distinct makes a planogram with several queued
        // fittings re-merchandise and resize only once. ToList fixes the set before any ReMerch
        // call runs.
        foreach (var ft in doc.awaitingRemerch.Where(ft => ft.Planogram != null).Select(ft => ft.Planogram).Distinct().ToList()) {
          ft.ReMerch();
          ft.ReSize();
        }
        // Emptied after use so the next edit starts with an empty queue.
        doc.awaitingRemerch.Clear();
        doc.PlanogramFilterChanged();
        // Each filter selection refreshes its options after the filter change, so options removed
        // or added by the edit show up.
        foreach (var plngslctn in doc.PlanogramFilter) {
          plngslctn.UpdateOptions();
        }
        doc.ProductFilterChanged();
        foreach (var prdctslctn in doc.ProductFilter) {
          prdctslctn.UpdateOptions();
        }
        doc.App.RefreshReportIfShown();
        doc.App.RefeshProductMatrixIfShown();
        // By highlighting positions, even if no changes made.
        if (doc.Highlight.Type != "None") {
          doc.Highlight.UpdateHighlight(doc);
        }
        // Selector, clash and description refreshes apply only to the selected planogram, and are
        // skipped when none is selected.
        if (doc.SelectedPlanogram != null) {
          doc.SelectedPlanogram.UpdateSelectors();
          doc.SelectedPlanogram.UpdateClashes();
          doc.SelectedPlanogram.CallPropertyChanged("SelectionDescription");
        }
        doc.DeSelectRemoved();
        doc.Calculate();
      }
    }

    /// <summary>
    /// Replays the record in one direction: asUndo true applies the before-values and false the
    /// after-values. An action name that matches no case still runs SubstitutionMeasuresAfterEdit
    /// and AfterDoing. Any exception from a handler or the follow-up steps is caught and reported,
    /// so Undo and Redo still move the record between lists.
    /// </summary>
    public void DoingDo(bool asUndo) {
      try {
        // Cleared before the action runs so that AfterDoing re-merchandises only the layouts this
        // replay queues. A nested replay leaves the list as it is, so its parent's AfterDoing
        // re-merchandises what every child queued.
        if (!ReportPasting()) doc.awaitingRemerch.Clear();
        // Several action names share one handler, and some names appear in two spellings, for
        // example both capitalisations of Exclude from Product Report. A new action name needs its
        // own case here or it changes nothing.
        switch (doingAction) {
          case "Add Animation":
          case "Clone Animation":
            AddAnimation(asUndo);
            break;
          case "Add Automated Planogram":
            AddAutomatedPlanogram(asUndo);
            break;
          case "Add Bay":
          case "Clone Bay":
            AddBay(asUndo);
            break;
          case "Add Classification":
            AddClassification(asUndo);
            break;
          case "Add Image":
          case "Change Image":
            AddImage(asUndo);
            break;
          case "Add Image Resource":
            AddImageResource(asUndo);
            break;
          case "Add Measure":
            AddMeasure(asUndo);
            break;
          case "Add Movement Protocol":
            AddMovementProtocol(asUndo);
            break;
          case "Add Outlet":
            AddOutlet(asUndo);
            break;
          case "Add Planogram":
            AddPlanogram(asUndo);
            break;
          case "Add Position":
          case "Clone Position":
            AddPosition(asUndo);
            break;
          case "Add Position Pegboard":
            AddPositionPegboard(asUndo);
            break;
          case "Add Positions":
            AddPositions(asUndo);
            break;
          case "Add Position & Shelf":
            AddPositionAndShelf(asUndo);
            break;
          case "Clone Product":
          case "Add Product":
            AddProduct(asUndo);
            break;
          case "Add Product Match":
            AddProductMatch(asUndo);
            break;
          case "Clone Fitting":
          case "Add Hanging Bar":
          case "Add Shelf":
          case "Add Chest":
          case "Add Pegboard":
          case "Add Fitting":
          case "Add Pallet":
          case "Add Display Table":
          case "Add Curved Shelf":
            AddFitting(asUndo);
            break;
          case "Add Point_of_Sale":
            AddPointOfSale(asUndo);
            break;
          case "Add Space Model":
          case "Change Space Model":
          case "Remove Space Model":
            ChangeSpaceModel(asUndo);
            break;
          case "Add Substitute Data":
            AddSubstituteData(asUndo);
            break;
          case "Add Substition Transfer Data":
          case "Update Substition Transfer Data":
          case "Overwrite Substition Transfer Data":
            UpdateSubstitionTransferData(asUndo);
            break;
          case "Add View Point":
            AddViewPoint(asUndo);
            break;
          case "AI Add Products":
          case "AI Action":
          case "AI Reorder Positions":
          case "AI Face Up Positions":
          case "AI Clone Products":
          case "AI Edit Document":
            AIAction(asUndo);
            break;
          case "AI Property Change":
            AIPropertyChange(asUndo);
            break;
          case "Auto Planogram":
            AutoPlanogram(asUndo);
            break;
          // Bay Left and Bay Right go to the same handler.
          case "Bay Left":
            SwapBays(asUndo);
            break;
          case "Bay Right":
            SwapBays(asUndo);
            break;
          case "Calculate Classification Sizes":
            CalculateClassificationSizes(asUndo);
            break;
          case "Calculate Products Sizes":
            CalculateSizes(asUndo);
            break;
          case "Change Angle":
            ChangeAngle(asUndo);
            break;
          case "Change Colour":
            ChangeColour(asUndo);
            break;
          case "Change Corner Radii":
            ChangeCornerRadii(asUndo);
            break;
          case "Change Default Selected Channel":
          case "Change Default Selected Outlet":
            ChangeDefaultSelectedOutletChannel(asUndo);
            break;
          case "Change Substitution Range Scope": {
            // This local doc is the edited document taken from targetObject and hides the doc
            // field inside this block. index1 holds the old scope and index2 the new one, both as
            // RangeScope values.
            var doc = targetObject as DocumentObj;
            if (doc == null) break;
            doc.SubstitutionRangeScope = (RangeScope)(asUndo ? index1 : index2);
            break;
          }
          case "Edit Document Substitution Share": {
            var doc = targetObject as DocumentObj;
            if (doc == null) break;
            // The unboxing casts need boxed doubles. Any other type throws, and the outer catch
            // reports it.
            doc.SubstitutionShare = asUndo ? (double)referenceObject1 : (double)referenceObject2;
            break;
          }
          case "Add Demand Model":
          case "Change Demand Model":
          case "Delete Demand Model":
            ChangeDemandModel(asUndo);
            break;
          case "Change Coverage Demand Model":
          case "Delete Coverage Demand Model":
          case "Add Coverage Demand Model":
            // Sets the coverage model straight from the slots, old in referenceObject1 and new in
            // referenceObject2, without a type check.
            doc.CoverageModel = asUndo ? (CoverageDemandModel)referenceObject1 : (CoverageDemandModel)referenceObject2;
            break;
          case "Change Facings":
            ChangeFacings(asUndo);
            break;
          case "Change Flow":
            ChangeFlow(asUndo);
            break;
          case "Change Dimension":
            ChangeDimension(asUndo);
            break;
          case "Change Dimensions":
            ChangeDimensions(asUndo);
            break;
          case "Change Exclude from Product Report":
          case "Change Exclude From Product Report":
            ExcludeFromProductReport(asUndo);
            break;
          case "Change Leg Display":
            ChangeLegDisplay(asUndo);
            break;
          case "Change Maximum Backwards":
            ChangeMaximumBackwards(asUndo);
            break;
          case "Change Maximum Caps":
            ChangeMaximumCaps(asUndo);
            break;
          case "Change Maximum Stack":
            ChangeMaximumStack(asUndo);
            break;
          case "Change Merchandising Style":
            ChangeMerchandisingStyle(asUndo);
            break;
          case "Change Pegboard Type":
            ChangePegboardType(asUndo);
            break;
          case "Change Position Product":
            ChangePositionProduct(asUndo);
            break;
          case "Change Positions Product":
            ChangePositionsProduct(asUndo);
            break;
          case "Change Product Matches":
            ChangeProductMatches(asUndo);
            break;
          case "Change Obstructs":
            ChangeObstructs(asUndo);
            break;
          case "Change Orientation":
            ChangeOrientation(asUndo);
            break;
          case "Change Planogram Channel":
            ChangePlanogramChannel(asUndo);
            break;
          case "Change Planograms Channel":
            ChangePlanogramsChannel(asUndo);
            break;
          case "Change Planogram Classification":
            ChangePlanogramClassification(asUndo);
            break;
          case "Change Planogram Details":
            ChangePlanogramDetails(asUndo);
            break;
          case "Change Planogram Outlet":
            ChangePlanogramOutlet(asUndo);
            break;
          case "Change Planograms Outlet":
            ChangePlanogramsOutlet(asUndo);
            break;
          case "Change Planogram Status":
            ChangePlanogramStatus(asUndo);
            break;
          case "Change Planograms Status":
            ChangePlanogramsStatus(asUndo);
            break;
          case "Change Planograms Classification":
            ChangePlanogramsClassification(asUndo);
            break;
          case "Change Point_of_Sale Text":
            ChangePointOfSaleText(asUndo);
            break;
          case "Change Position":
            ChangePosition(asUndo);
            break;
          case "Change Latest Description":
          case "Change Previous Description":
            ChangeTimeDescription(asUndo);
            break;
          case "Change Document Comments": {
            // Both the old and new comments must be strings. If either slot holds anything else,
            // the document's comments are left unchanged.
            var document = targetObject as DocumentObj;
            if (document == null) break;
            var val1 = referenceObject1 as string;
            if (val1 == null) break;
            var val2 = referenceObject2 as string;
            if (val2 == null) break;
            document.Comments = asUndo ? val1 : val2;
            break;
          }
          case "Change Product Classification":
            ChangeProductClassification(asUndo);
            break;
          case "Change Product Configuration":
          case "Change Products Configuration":
            ChangeProductConfiguration(asUndo);
            break;
          case "Change Product Data":
            ChangeProductData(asUndo);
            break;
          case "Change Product Dimension":
          case "Change Products Dimension":
            ChangeProductDimension(asUndo);
            break;
          case "Change Products Classification":
            ChangeProductsClassification(asUndo);
            break;
          case "Change Product Colour":
          case "Change Products Colour":
            ChangeProductColour(asUndo);
            break;
          case "Change Product ID":
            ChangeProductID(asUndo);
            break;
          case "Change Product Shape ID":
          case "Change Product UPC":
          case "Change Product Name":
          case "Change Product Tray Shape ID":
          case "Change Product Case Shape ID":
          case "Change Product Image Override":
          case "Change Product Other Shape ID":
            ChangeProductString(asUndo);
            break;
          case "Change Rear Facings":
            ChangeRearFacings(asUndo);
            break;
          case "Change Side Cap Linear Facings":
            ChangeSideCapLinearFacings(asUndo);
            break;
          case "Change Side Cap Rear Facings":
            ChangeSideCapRearFacings(asUndo);
            break;
          case "Change Side Cap Placement":
            ChangeSideCapPlacement(asUndo);
            break;
          case "Change Stores Count":
            ChangeStoresCount(asUndo);
            break;
          case "Change Time 1":
          case "Change Time 2":
            ChangeTime(asUndo);
            break;
          case "Change Vertical Facings":
            ChangeVerticalFacings(asUndo);
            break;
          case "Change Weighting":
            ChangeWeighting(asUndo);
            break;
          case "Change Z Flow":
            ChangeZFlow(asUndo);
            break;
          case "Check Digit":
            CheckDigit(asUndo);
            break;
          case "AI Product Coding":
          case "Classifications Import":
            ClassificationsImport(asUndo);
            break;
          case "Clear Product Matches":
            ClearProductMatches(asUndo);
            break;
          case "Clear Products Matches":
            ClearProductsMatches(asUndo);
            break;
          case "Clear Substitute Data":
            ClearSubstituteData(asUndo);
            break;
          case "Clean Web Text":
            CleanWebText(asUndo);
            break;
          case "Clone Bay & Fittings":
            CloneBayAndFittings(asUndo);
            break;
          case "Clone Bay Fittings & Positions":
            CloneBayFittingsAndPositions(asUndo);
            break;
          case "Clone Fitting & Positions":
            CloneFittingsAndPositions(asUndo);
            break;
          case "Clone Point_of_Sale":
            ClonePointOfSale(asUndo);
            break;
          case "Clone Points_of_Sale":
            ClonePointsOfSale(asUndo);
            break;
          case "Colour Products":
            ColourProducts(asUndo);
            break;
          case "Combine Shelves":
            CombineShelves(asUndo);
            break;
          case "Concatenate":
            Concatenate(asUndo);
            break;
          case "Consolodate Images":
            ConsolodateImages(asUndo);
            break;
          case "Copy Product Strings":
            CopyProductStrings(asUndo);
            break;
          case "Copy Table Column to Product Property":
            CopyTableColumnToProductProperty(asUndo);
            break;
          case "Cut Products":
            CutProducts(asUndo);
            break;
          case "Cut Points_of_Sale":
            CutPointsOfSale(asUndo);
            break;
          case "Delete Animation":
            DeleteAnimation(asUndo);
            break;
          case "Delete Bay":
            DeleteBay(asUndo);
            break;
          case "Delete Bays":
            DeleteBays(asUndo);
            break;
          case "Delete Classification":
            DeleteClassification(asUndo);
            break;
          case "Delete Image":
            DeleteImage(asUndo);
            break;
          case "Delete Measure":
            DeleteMeasure(asUndo);
            break;
          case "Delete Outlet":
            DeleteOutlet(asUndo);
            break;
          case "Delete Planogram":
            DeletePlanogram(asUndo);
            break;
          case "Delete Planograms":
            DeletePlanograms(asUndo);
            break;
          case "Delete Product":
            DeleteProduct(asUndo);
            break;
          case "Delete Products":
            DeleteProducts(asUndo);
            break;
          case "Delete Pallet":
          case "Delete Pegboard":
          case "Delete Shelf":
          case "Delete Chest":
          case "Delete Pegboard Multi":
          case "Delete Bar":
          case "Delete Fitting":
          case "Delete Curved Shelf":
            DeleteFitting(asUndo);
            break;
          case "Delete Substitute Data":
            DeleteSubstituteData(asUndo);
            break;
          case "Delete Table":
            // Delete Table is handled as a fitting deletion only when the target is a FittingObj.
            // Otherwise nothing is deleted.
            if (!(targetObject is FittingObj)) break;
            DeleteFitting(asUndo);
            break;
          case "Delete Fittings":
            DeleteFittings(asUndo);
            break;
          case "Delete Image Resource":
            DeleteImageResource(asUndo);
            break;
          case "Delete Position":
            DeletePosition(asUndo);
            break;
          case "Delete Positions":
            DeletePositions(asUndo);
            break;
          case "Delete Point_of_Sale":
            DeletePointOfSale(asUndo);
            break;
          case "Delete Points_of_Sale":
            DeletePointsOfSale(asUndo);
            break;
          case "Distribute Positions":
            DistributePositions(asUndo);
            break;
          case "Document Edit":
            DocumentEdit(asUndo);
            break;
          case "Edit Animation":
            EditAnimation(asUndo);
            break;
          case "Edit Calculated Classifications":
            EditCalculatedClassifications(asUndo);
            break;
          case "Edit Calculated Measures":
            EditCalculatedMeasures(asUndo);
            break;
          case "Edit Document Minimum Cases":
            EditDocumentCaseRule(asUndo);
            break;
          case "Edit Document Desired Days Cover":
            EditDocumentDesiredDays(asUndo);
            break;
          case "Edit Document Minimum Days Cover":
            EditDocumentMinimumDays(asUndo);
            break;
          case "Edit Image":
            EditImage(asUndo);
            break;
          case "Edit Image Resource":
            EditImageResource(asUndo);
            break;
          case "Edit Measure":
            EditMeasure(asUndo);
            break;
          case "Edit Movement Protocol":
            EditMovementProtocol(asUndo);
            break;
          case "Edit Product":
            EditProduct(asUndo);
            break;
          case "Enclose Shelves with Point_of_Sale":
            EncloseShelvesWithPointOfSale(asUndo);
            break;
          case "ID Change":
            IDChange(asUndo);
            break;
          case "ID Changes":
            IDChanges(asUndo);
            break;
          case "IRI2UPC":
            IRI2UPC(asUndo);
            break;
          case "Manage Substitute Data":
            this.ManageSubstituteData(asUndo);
            break;
          case "Merge Many Products":
            MergeManyProducts(asUndo);
            break;
          case "Merge Products":
            MergeProductsTogether(asUndo);
            break;
          case "Move Fitting":
            MoveFitting(asUndo);
            break;
          case "Move Fittings":
            MoveFittings(asUndo);
            break;
          case "Move Classification Down":
            MoveClassificationDown(asUndo);
            break;
          case "Move Classification Up":
            MoveClassificationUp(asUndo);
            break;
          case "Move Image Resource":
            MoveImageResource(asUndo);
            break;
          case "Move Measure Up":
            MoveMeasureUp(asUndo);
            break;
          case "Move Outlet Up":
            MoveOutletUp(asUndo);
            break;
          case "Move Planogram":
            MovePlanogram(asUndo);
            break;
          case "Move Point_of_Sale":
            MovePointOfSale(asUndo);
            break;
          case "Move Position":
            MovePosition(asUndo);
            break;
          case "Move Position Chest":
          case "Move Position in Chest":
            MovePositionChest(asUndo);
            break;
          case "Move Position Pegboard":
            MovePositionPegboard(asUndo, true);
            break;
          case "Move Positions":
            MovePositions(asUndo);
            break;
          case "Move Positions Right":
          case "Move Positions Left":
          case "Move Positions Even":
            MovePositionsCompress(asUndo);
            break;
          case "Move Positions Pegboard":
            MovePositionsPegboard(asUndo);
            break;
          case "Move Substitutes Up":
            MoveSubstitutesUp(asUndo);
            break;
          case "Other Merch Positions":
            OtherMerchPositions(asUndo);
            break;
          case "Paste Bay":
          case "Paste Bays":
            PasteBays(asUndo);
            break;
          case "Paste Fitting":
          case "Paste Fittings":
            PasteFittings(asUndo);
            break;
          case "Paste Planogram":
          case "Clone Planogram":
          case "Import Planogram":
            PastePlanogram(asUndo);
            break;
          case "Paste Points_of_Sale":
            PastePoinsOfSale(asUndo);
            break;
          case "Paste Positions":
          case "Paste Position":
            PastePositions(asUndo);
            break;
          case "Paste Product":
          case "Paste Products":
            PasteProducts(asUndo);
            break;
          case "Planograms Details":
            ChangePlanogramsDetails(asUndo);
            break;
          case "Point_of_Sale Disappear":
            PointofSaleDisappear(asUndo);
            break;
          case "Portion Product Strings":
            PortionProductStrings(asUndo);
            break;
          case "Position Minimum Facings":
            PositionMinimumFacings(asUndo);
            break;
          case "Positions Minimum Facings":
            PositionsMinimumFacings(asUndo);
            break;
          case "Product Library Import":
            ProductLibraryImport(asUndo);
            break;
          case "Remove Characters":
            RemoveCharacters(asUndo);
            break;
          case "Rename Classification":
            RenameClassification(asUndo);
            break;
          case "Remove Empty Classifications":
            RemoveEmptyClassifications(asUndo);
            break;
          case "Rename Outlet":
            RenameOutlet(asUndo);
            break;
          case "Rename Substitutes":
            RenameSubstitutes(asUndo);
            break;
          case "Remove Products Without Positions":
            RemoveProductsWithoutPositions(asUndo);
            break;
          case "Repeat Edit":
            RepeatEdit(asUndo);
            break;
          case "Report Paste":
            ReportPaste(asUndo);
            break;
          case "Resize Images":
            ResizeImages(asUndo);
            break;
          case "Scale Document":
            ScaleDocument(asUndo);
            break;
          case "Scale Measure":
            ScaleMeasure(asUndo);
            break;
          case "Sales Data Import":
          case "Clear Sales Data":
            SalesDataImport(asUndo);
            break;
          case "Set All Bays to":
            SetAllBaysTo(asUndo);
            break;
          case "Code Products":
          case "Set Text Values":
            SetTextValues(asUndo);
            break;
          case "Set Positions Merchandising Style":
            SetPositionsMerchandisingStyle(asUndo);
            break;
          case "Set Fittings Flow":
            SetFittingsFlow(asUndo);
            break;
          case "Split Fitting":
            SplitFitting(asUndo);
            break;
          case "Target Capacity":
            TargetCapacity(asUndo);
            break;
          case "Update Total Lost Demand":
            UpdateTotalLostDemand(asUndo);
            break;
          case "UPC Length":
            UPCLength(asUndo);
            break;
        }
        // Runs after whichever handler ran, with the action name, and before AfterDoing.
        doc.SubstitutionMeasuresAfterEdit(doingAction);
        AfterDoing();
      } catch (Exception e) {
        MainWindow.SharedApp.ProcessError(e);
      }
    }

    /// <summary>
    /// Replays the creation of a generated planogram. The slots hold the planogram, the products it
    /// added, the classification headings it added, and tuples of product, classification index,
    /// old text and new text. Forward: products are added, and each new heading gets an empty
    /// classification appended to every product, the new ones included, so each product's
    /// Classifications stays as long as ClassificationHeadings. The new texts are then written, and
    /// the planogram is added and selected. Undo reverses these steps in the opposite order.
    /// </summary>
    public void AddAutomatedPlanogram(bool asUndo) {
      if (targetObject is PlanogramObj planogram && referenceObject1 is List<ProductObj> products
        && referenceObject2 is List<string> classifications && referenceObject3 is List<ValueTuple<ProductObj, int, string, string>> oldValues) {
        if (asUndo) {
          // Old texts go back before the trailing columns are cut, while every stored index is
          // still in range.
          oldValues.ForEach(cc => cc.Item1.Classifications[cc.Item2] = cc.Item3);
          classifications.ForEach(c => {
            // Removing from the end assumes the added headings are still the last ones. Example: 5
            // headings plus 2 added makes 7, and undo removes the entries at 6 and then 5 from the
            // headings and from every product.
            doc.ClassificationHeadings.RemoveAt(doc.ClassificationHeadings.Count - 1);
            foreach (var product in doc.Products) {
              product.Classifications.RemoveAt(product.Classifications.Count - 1);
            }
          });
          products.ForEach(pr => doc.Products.Remove(pr));
          // The selection moves to the first other planogram, or to null if there is none, before
          // removal, so it never points at a planogram that is no longer in the document.
          if (doc.SelectedPlanogram == planogram) {
            if (doc.Planograms.Any(pln => (pln != planogram))) {
              doc.SelectedPlanogram = doc.Planograms.First(pln => (pln != planogram));
            } else {
              doc.SelectedPlanogram = null;
            }
          }
          doc.Planograms.Remove(planogram);
          return;
        }
        products.ForEach(pr => doc.Products.Add(pr));
        classifications.ForEach(c => {
          doc.ClassificationHeadings.Add(c);
          foreach (var product in doc.Products) {
            product.Classifications.Add(string.Empty);
          }
        });
        oldValues.ForEach(cc => cc.Item1.Classifications[cc.Item2] = cc.Item4);
        doc.Planograms.Add(planogram);
        doc.SelectedPlanogram = planogram;
      }

    }

    /// <summary>
    /// Replays a capacity target over several positions. targetObject lists each position with the
    /// value before and after, and referenceObject1 is the property those values belong to.
    /// </summary>
    public void TargetCapacity(bool asUndo) {
      if (targetObject is List<Tuple<PositionObj, int, int>> changes && referenceObject1 is PropertyInfo changeProperty) {
        // Item2 is the value before the edit and Item3 the value after it, written back through
        // the stored property. As Change Facings does, the fittings' positions are kept on the
        // first do and put back on undo, and the fittings are laid out again.
        if (asUndo) RevertPositionsDetails();
        else if (positionsDetails == null) positionsDetails = changes.Select(tpl => tpl.Item1.Fitting).Distinct().SelectMany(ft => ft.PositionsDetails()).ToList();
        changes.ForEach(tpl => changeProperty.SetValue(tpl.Item1, asUndo ? tpl.Item2 : tpl.Item3));
        // Queues each affected fitting once so AfterDoing re-merchandises their planograms.
        doc.awaitingRemerch.AddRange(changes.Select(tpl => tpl.Item1.Fitting).Distinct());
      }
    }

    /// <summary>
    /// Replays each stored record in list order, for undo as well as redo. Because RepeatEdit is
    /// then on the stack, the children skip clearing the queue and skip AfterDoing. The outer
    /// DoingDo does both once for the whole batch.
    /// </summary>
    public void RepeatEdit(bool asUndo) {
      if (targetObject is List<DoingObj> doings) {

        doings.ForEach(d => d.DoingDo(asUndo));
      }
    }

    /// <summary>
    /// Adds the image on redo and removes it on undo. The Contains checks stop a repeated redo from
    /// adding it twice and make undoing an absent image do nothing.
    /// </summary>
    public void AddImageResource(bool asUndo) {
      if (targetObject is BitmapSource) {
        var bm = targetObject as BitmapSource;
        if (asUndo) {
          if (doc.ImageResources.Contains(bm)) {
            doc.ImageResources.Remove(bm);
          }
        } else {
          if (!doc.ImageResources.Contains(bm)) {
            doc.ImageResources.Add(bm);
          }
        }
      }
    }


    /// <summary>
    /// Replays the cloning of a point of sale, with an optional second point of sale given by
    /// referenceObject1 and index1. The 3D view is updated only when this document is the app's
    /// selected document and its selected planogram is the clone's. Forward: the clone is added
    /// with its drawings and 3D model, and the fittings it clashes with are re-merchandised. When
    /// it obstructs, the layout is first snapshotted on the first forward replay. Undo restores
    /// that snapshot and removes the clone, its drawings and its 3D model.
    /// </summary>
    public void ClonePointOfSale(bool asUndo) {

      if (targetObject is PointOfSaleObj) {
        var pos = targetObject as PointOfSaleObj;
        var is3d = (doc.App.SelectedDocument != null && doc.App.SelectedDocument == doc && doc.App.SelectedDocument.SelectedPlanogram == pos.Planogram);
        if (asUndo) {
          RevertPositionsDetails();
          pos.Planogram.PointsOfSale.Remove(pos);
          foreach (var drw in pos.NonNullDrawings) {
            drw.RemoveFromPlanogram();
          }
          if (is3d) {
            doc.App.Remove3D(pos);
          }
        } else {
          if (positionsDetails == null && pos.Obstructs) {
            // Called before the clone is added, and its result is kept as the snapshot that undo
            // restores. The call after the add lays out the clashing fittings with the clone in
            // place.
            positionsDetails = pos.Planogram.ReMerchandiseClashingFittings(pos);
          }
          pos.Planogram.PointsOfSale.Add(pos);
          foreach (var drw in pos.NonNullDrawings) {
            drw.AddToPlanogram();
          }
          if (is3d) {
            doc.App.AddExisting3D(pos);
          }
          pos.Planogram.ReMerchandiseClashingFittings(pos);
        }
      }

      // With index1 at 0 or above, the point of sale in referenceObject1 is removed on redo. On
      // undo it is put back at index1 with its drawings, so its place in the list is kept.
      if (referenceObject1 != null && referenceObject1 is PointOfSaleObj && index1 > -1) {
        var posPos = referenceObject1 as PointOfSaleObj;
        if (asUndo) {
          posPos.Planogram.PointsOfSale.Insert(index1, posPos);
          posPos.AddDrawings();
        } else {
          posPos.Planogram.PointsOfSale.Remove(posPos);
          posPos.RemoveDrawings();
        }
      }

    }

    /// <summary>
    /// Replays the child records an AI request produced. Forward runs them in recorded order. Undo
    /// runs them in reverse, so later changes are undone before the earlier ones they were applied
    /// on top of. The list is copied before reversing so the stored order stays as recorded.
    /// </summary>
    public void AIAction(bool asUndo) {
      if (referenceObject1 is List<DoingObj> doings) {
        if (asUndo) {
          var revdoings = doings.ToList();
          revdoings.Reverse();
          revdoings.ForEach(d => d.DoingDo(true));
        } else {
          doings.ForEach(d => d.DoingDo(false));
        }
      }
    }


    /// <summary>
    /// Sets one property on targetObject: referenceObject1 is the property, referenceObject2 the
    /// old value and referenceObject3 the new one. Nothing happens for a read-only property or a
    /// null target. Example: a stored string "12" for an int property becomes 12, and "1.5" for a
    /// double parses with a dot as the decimal separator whatever the user's culture.
    /// </summary>
    public void AIPropertyChange(bool asUndo) {
      if (referenceObject1 is PropertyInfo property) {
        if (property.CanWrite && targetObject != null) {
          var value1 = asUndo ? referenceObject2 : referenceObject3;
          try {
            // Converts to the underlying type of a nullable property using the invariant culture.
            // A null value is set as it is, so a nullable property goes back to null. A failed
            // conversion throws and is swallowed, so the property is left unchanged.
            var value2= value1 == null ? null : Convert.ChangeType(value1, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType, System.Globalization.CultureInfo.InvariantCulture);
            property.SetValue(targetObject, value2);
          } catch { //Ignored
            }
        }
      }
         
    }
  }
}
