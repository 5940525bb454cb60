/*
 * Adds operations to the partial PlanogramObj: wrapping selected shelves in four point-of-sale
 * panels, pruning null front drawings and refreshing selection markers, applying a saved bay
 * setting through the undo system, and deferring clash recalculation.
 * EncloseShelvesWithPointofSale works out extents from shelves, bays and positions, then builds
 * the panels. It registers them in PointsOfSale and, when this planogram is shown in 3D, in the
 * scene, then records one grouped undo entry and calls ReSize. UpdateClashes sets a flag and
 * queues BeginUpdateClashes at ContextIdle priority, so repeated calls before the dispatcher runs
 * lead to one recalculation. UpdateSelectors calls RemoveNullDrawings first so its filter never
 * reads a null entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    public partial class PlanogramObj : INotifyPropertyChanged
    {
    #region "Bays dimensions and locations"
    
        public void EncloseShelvesWithPointofSale()
        {
            // Only shelves with an encapsulate box count; if none qualify, nothing is built and no
            // undo entry is made.
            List<FittingObj> shelves = SelectedObjects.OfType<FittingObj>().Where(ft => ft.FittingType == "Shelf" && ft.encapsulate != null).ToList();
            if(shelves.Count > 0)
            {
                // Extents across all chosen shelves: depth is the furthest Z2, the horizontal span
                // runs from the smallest X to the largest X2, and the top is the highest Y2 plus
                // MaxMerchHeight.
                long depth = shelves.Max(ft => ft.encapsulate.Z2);
                long lft = shelves.Min(ft => ft.encapsulate.X);
                long rght = shelves.Max(ft => ft.encapsulate.X2);
                long bott = shelves.Min(ft => ft.encapsulate.Y);
                long top = shelves.Max(ft => ft.encapsulate.Y2 + ft.MaxMerchHeight);
                // Bays lying wholly inside the shelves' horizontal span.
                List<BayObj> overlappingBays = Bays.Where(b => b.X >= lft && b.X2 <= rght).ToList();
                if(overlappingBays.Count > 0)
                {
                    // The top is lowered to the tallest such bay's Height only while that height
                    // stays above every shelf's Y2; e.g. shelf Y2 150000 with merch 30000 gives
                    // 180000, a bay of 170000 lowers it to 170000, a bay of 140000 leaves it at
                    // 180000.
                    if(top > overlappingBays.Max(b => b.Height))
                    {
                        if(overlappingBays.Max(b => b.Height) > shelves.Max(ft => ft.encapsulate.Y2))
                        {
                            top = overlappingBays.Max(b => b.Height);
                        }
                    }
                }
                List<PositionObj> positionsEn = shelves.SelectMany(ft => ft.Positions).Where(psn => psn.encapsulate != null).ToList();
                if(positionsEn.Count > 0)
                {
                    // Any position box reaching above the current top raises it, so the top panel
                    // clears placed products.
                    long psnTop = positionsEn.Max(psn => psn.encapsulate.Y2);
                    if(psnTop > top)
                    {
                        top = psnTop;
                    }
                }
                // Left panel, 10000 wide, sits just left of lft; its height covers bott to top
                // plus the 10000 top panel, and height and depth are never below 10000.
                PointOfSaleObj left = new PointOfSaleObj(this);
                left.X = lft - 10000;
                left.Y = bott;
                left.Z = 0;
                left.Width = 10000;
                left.Height = Math.Max(10000, top - bott + 10000);
                left.Depth = Math.Max(10000, depth);
                left.InitialiseDrawings();
                // The panel joins the 3D scene only when this is the selected planogram and 3D is
                // initialised; otherwise it lives only in PointsOfSale.
                if(doc.App.SelectedDocument.SelectedPlanogram != null && this == doc.App.SelectedDocument.SelectedPlanogram && is3DInitialised)
                {
                    doc.App.AddExisting3D(left);
                }
                PointsOfSale.Add(left);
                // These per-panel entries are not added to undo on their own; they are gathered
                // into the grouped entry below.
                DoingObj leftDone = new DoingObj(doc);
                                    leftDone.doingAction = "Add Point_of_Sale";
                                    leftDone.targetObject = left;
                // Right panel starts at rght, mirroring the left one.
                PointOfSaleObj right = new PointOfSaleObj(this);
                right.X = rght;
                right.Y = bott;
                right.Z = 0;
                right.Width = 10000;
                right.Height = Math.Max(10000, top - bott + 10000);
                right.Depth = Math.Max(10000, depth);
                right.InitialiseDrawings();
                if(doc.App.SelectedDocument.SelectedPlanogram != null && this == doc.App.SelectedDocument.SelectedPlanogram && is3DInitialised)
                {
                    doc.App.AddExisting3D(right);
                }
                PointsOfSale.Add(right);
                DoingObj rightDone = new DoingObj(doc);
                                    rightDone.doingAction = "Add Point_of_Sale";
                                    rightDone.targetObject = right;
                // Top panel spans both side panels: e.g. lft 0 and rght 120000 give X -10000 and
                // width 140000.
                PointOfSaleObj top_ = new PointOfSaleObj(this);
                top_.X = lft - 10000;
                top_.Y = top;
                top_.Z = 0;
                top_.Width = Math.Max(10000, rght - lft + 20000);
                top_.Height = 10000;
                top_.Depth = Math.Max(10000, depth);
                top_.InitialiseDrawings();
                if(doc.App.SelectedDocument.SelectedPlanogram != null && this == doc.App.SelectedDocument.SelectedPlanogram && is3DInitialised)
                {
                    doc.App.AddExisting3D(top_);
                }
                PointsOfSale.Add(top_);
                DoingObj topDone = new DoingObj(doc);
                                    topDone.doingAction = "Add Point_of_Sale";
                                    topDone.targetObject = top_;
                // Back panel sits at Z = depth behind the shelves, covering the full width and
                // height; its colour is set after InitialiseDrawings.
                PointOfSaleObj back = new PointOfSaleObj(this);
                back.X = lft - 10000;
                back.Y = bott;
                back.Z = depth;
                back.Width = Math.Max(10000, rght - lft + 20000);
                back.Height = Math.Max(10000, top - bott + 10000);
                back.Depth = 10000;
                back.DisAppear = true;
                back.InitialiseDrawings();
                back.Colour = "#80F0E68C";
                if(doc.App.SelectedDocument.SelectedPlanogram != null && this == doc.App.SelectedDocument.SelectedPlanogram && is3DInitialised)
                {
                    doc.App.AddExisting3D(back);
                }
                PointsOfSale.Add(back);
                DoingObj backDone = new DoingObj(doc);
                                    backDone.doingAction = "Add Point_of_Sale";
                                    backDone.targetObject = back;
                // A single undo entry holds all four additions, so one undo removes the whole
                // enclosure.
                doc.AddUndo(new DoingObj(doc)
                                    {
                                        doingAction = "Enclose Shelves with Point_of_Sale",
                                        targetObject = new List<DoingObj>{leftDone, rightDone, topDone, backDone}
                                    });
                // Called after the panels are added so the planogram's size takes them into
                // account.
                ReSize();
            }
        }
        public void RemoveNullDrawings()
        {
            // Walks backwards so RemoveAt does not shift entries still to be checked.
            for(int q = FrontOnDrawings.Count - 1; q >= 0; q--)
            {
                if(FrontOnDrawings[q] == null)
                {
                    FrontOnDrawings.RemoveAt(q);
                }
            }
        }
        public void UpdateSelectors(PhysicalObj obj)
        {
            RemoveNullDrawings();
            // Only drawings of obj with a negative side have their selector updated.
            foreach(FrontOnDrawingObj done in FrontOnDrawings.Where(fn => fn.side < 0 && fn.ObjectOf == obj))
            {
                done.UpdateSelector();
            }
            doc.App.Update3DSelectors(obj);
        }
        public void SetAllBays(int settingsIndex)
        {
            // An out-of-range index or an empty bay list leaves everything unchanged.
            if(settingsIndex >= 0 && settingsIndex < Properties.Settings.Default.Bays.Count)
            {
                if(Bays.Count > 0)
                {
                    // The setting splits on "|": the first piece is the reference; later
                    // "key=value" pieces become pairs and those without "=" are dropped, e.g.
                    // "Std|Width=1200|Height" gives "Std" and [(Width,1200)].
                    List<string> settingsAsList = Properties.Settings.Default.Bays[settingsIndex].Split("|").ToList();
                    // Position details and fitting X, Width and Y are captured before AddAndDo
                    // runs, so the action receives the state from before the bays change.
                    List<Tuple<PositionObj,List<Tuple<PropertyInfo,Object>>>> positionsDetails = PositionsDetails();
                    List<ValueTuple<FittingObj,long,long,long>> fittingSizes = Fittings.Select(ft => new ValueTuple<FittingObj,long,long,long>(ft, ft.X, ft.Width, ft.Y)).ToList();
                    doc.AddAndDo(new DoingObj(doc)
                    {
                        doingAction = "Set All Bays to",
                        doingReference = settingsAsList[0],
                        targetObject = this,
                        referenceObject1 = settingsAsList.Skip(1).Select(s => s.Split("=")).Where(ss => ss.Length > 1).Select(ss => new ValueTuple<string,string>(ss[0], ss[1])).ToList(),
                        referenceObject2 = fittingSizes,
                        referenceObject3 = new List<ValueTuple<BayObj,string,Object>>(),
                        positionsDetails = positionsDetails
                    });
                }
            }
        }
        public void BeginUpdateClashes()
        {
            // Queued calls that arrive after the first one has run find the flag cleared and
            // return at once.
            if(updateClashes)
            {
                UpdateClashesRoutine();
                updateClashes = false;
                if(doc.Highlight.Type == "Clashes")
                {
                    doc.Highlight.UpdateHighlight(doc);
                }
                // Only the first selected object is told that HasClash and HasOverhang may have
                // changed.
                if(SelectedObject.Count > 0)
                {
                    SelectedObject[0].PhysicalObjectCallPropertyChanged("HasClash");
                    SelectedObject[0].PhysicalObjectCallPropertyChanged("HasOverhang");
                }
            }
        }
        public void UpdateClashes()
        {
            updateClashes = true;
            // Uses the dispatcher of the calling thread; ContextIdle runs the work after
            // higher-priority tasks such as rendering and input.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                BeginUpdateClashes();
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
    #endregion
    }
}
