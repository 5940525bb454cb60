/*
 * Lays out the product positions on a fitting and then refreshes the state that depends on them.
 * Merchandise first takes the position details from PositionsDetails, rebuilds the list of 3D
 * position models and picks a layout routine from FittingType and flow. It then sorts the models,
 * refreshes the 3D scene and recalculates, labels and stocks every position. MerchandisePallet
 * spreads pallets across the width and stacks them as high as the height limit, stack caps and
 * obstructions above allow. MerchandiseTable orders positions into columns, pushes overlapping
 * ones apart, then sizes side caps and caps. Most of the work is skipped while the app's suppress
 * flag is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using Point = System.Windows.Point;

namespace Spanner2;

public partial class FittingObj : PhysicalObj, INotifyPropertyChanged
{
    /// <summary>
    /// The returned list is the one PositionsDetails built before any layout change, so callers get
    /// it even when the layout later throws.
    /// </summary>
    public List<Tuple<PositionObj, List<Tuple<PropertyInfo, object>>>> Merchandise(bool updatePositionHighlight)
    {
        var changeList = PositionsDetails();
        try
        {
            if (Planogram.Doc.App.suppress == false)
            {
                // remove those facings present in an updated fitting that has decreased the number of shelves
                positionModels.Clear();
                // Only the first model with yIndex 1 is kept. Its sorting depth is set to the
                // fitting's front edge, and its visual is taken out of the planogram container.
                if (threeDModels.Any(td => td.yIndex == 1))
                {
                    ThreeDModelObj td = threeDModels.First(td => td.yIndex == 1);
                    td.sortingZ = encapsulate.Z2;
                    if (Planogram.Doc.App.Main.ContainerUIElement3D_Planogram.Children.Contains(td.ui3D))
                        Planogram.Doc.App.Main.ContainerUIElement3D_Planogram.Children.Remove(td.ui3D);
                    positionModels.Add(td);
                }

                // Layout, model sorting and the 3D refresh run only when the fitting holds
                // positions.
                if (Positions.Count > 0 && !Planogram.Doc.App.suppress)
                {
                    // A FittingType not listed here gets no layout, but the sorting and refresh
                    // below still run.
                    switch (FittingType)
                    {
                        case "Curved Shelf":
                            MerchandiseCurvedShelf();
                            break;
                        case "Shelf":
                            MerchandiseShelf();
                            break;
                        case "Bar":
                            MerchandiseBar();
                            break;
                        case "Chest":
                            if (flow == "Manual") MerchandiseManualChest();
                            else MerchandiseFlowingChest();
                            break;
                        case "Pegboard":
                            if (flow == "Manual") MerchandiseManualPegboard();
                            else MerchandiseFlowingPegboard();
                            break;
                        case "Pegboard Multi":
                            MerchandiseManualPegboard();
                            break;
                        case "Table":
                            MerchandiseTable();
                            break;
                        case "Pallet":
                            MerchandisePallet();
                            break;
                    }

                    // Models with facingType -1 go after all others. Inside each group they are
                    // ordered by ascending sortingZ.
                    positionModels = positionModels
                        .OrderBy(fn => fn.facingType == -1 ? 1 : 0)
                        .ThenBy(fn => fn.sortingZ).ToList();
                    // The scene is refreshed only for the selected planogram once its 3D is
                    // initialised. Chest fittings are removed around InsertMissing3D and added
                    // back afterwards.
                    if (Planogram != null && Planogram.Doc.App.SelectedDocument != null &&
                        Planogram.Doc.App.SelectedDocument.SelectedPlanogram != null &&
                        Planogram == Planogram.Doc.App.SelectedDocument.SelectedPlanogram &&
                        Planogram.Is3DInitialised)
                    {
                        if (FittingType == "Chest") Planogram.Doc.App.Remove3D(this);
                        Planogram.Doc.App.InsertMissing3D(Planogram);
                        if (FittingType == "Chest") Planogram.Doc.App.AddExisting3D(this);
                    }

                    if (updatePositionHighlight && Planogram.Doc.Highlight.TypeGroup == "Position")
                        Planogram.Doc.Highlight.UpdateHighlight(Planogram.Doc);
                }

                // Clashes are updated even when the fitting has no positions.
                if (updatePositionHighlight)
                    Planogram.UpdateClashes();
                foreach (var position in Positions)
                {
                    position.Calculate();
                    position.SetLabel();
                }

                SetUnitsStock(true);
            }

            // AvailableSpace is announced even when suppress skipped all the work above.
            NotifyPropertyChanged("AvailableSpace");
        }
        catch (Exception ex)
        {
            // Errors go to the shared handler, and the details list is still returned.
            MainWindow.SharedApp.ProcessError(ex);
        }

        return changeList;
    }

    public void MerchandisePallet()
    {
        // A fitting with no positions is left as it is.
        if (Positions.Count <= 0) return;
        //Sets default stacked pallet calculations    
        foreach (var position in Positions)
        {
            position.SqueezeFacing = 1;
            position.SqueezeCap = 1;
            position.SqueezeSideCap = 1;
            // Unless flow is Block, a side cap orientation that is not among the allowed pallet
            // orientations is reset to the first allowed one.
            if (flow != "Block" && !position.PalletOrientations2.Contains(position.SideCapOrientation)) 
                position.SideCapOrientation = position.PalletOrientations2[0];
            position.PalletFacings();
            position.Width = position.CalcPalletWidth();
            position.Depth = position.CalcPalletDepth();
            // The back of each pallet sits at Depth minus zOffset, and its base sits on top of the
            // fitting plus yOffset.
            position.Z = Depth - zOffset - position.Depth;
            position.Y = TopOfFitting + yOffset;
        }

        var totalWidth = Positions.Sum(psn => psn.Width);
        // Possible obstructions are the other fittings, their positions and the points of sale
        // that obstruct. Only those inside this fitting's X range, with a top above Height and
        // starting before Depth, are kept.
        var objectsInitial =
            Planogram.Fittings.Where(ft => ft != this).Select(ft => (PhysicalObj)ft).ToList();
        objectsInitial.AddRange(Planogram.Fittings.Where(ft => ft != this).SelectMany(ft => ft.Positions)
            .Select(psn => (PhysicalObj)psn));
        objectsInitial.AddRange(Planogram.PointsOfSale.Where(ps => ps.Obstructs).Select(ps => (PhysicalObj)ps));
        var objects = objectsInitial.Where(obj =>
            obj.encapsulate != null && obj.encapsulate.X2 > X && obj.encapsulate.X < X2 &&
            obj.encapsulate.Y2 > Height && obj.encapsulate.Z < Depth).ToList();

        // adjust spacing between products
        long objOffsetLR = X + (Width - totalWidth) / 2;
        // With one position, or when the pallets fill the width, the row is centred with no gap.
        // Otherwise the spare width is split equally, with half a gap at each end. For example,
        // Width 1200 with pallets of 300 and 500 gives a gap of 200: pallets start at X+100 and
        // X+600.
        if (totalWidth >= Width || Positions.Count == 1)
            spreadEvenGapBetweenPositions = 0;
        else
        {
            spreadEvenGapBetweenPositions = (Width - totalWidth) / Positions.Count;
            objOffsetLR = X + spreadEvenGapBetweenPositions / 2;
        }

        foreach (var position in Positions)
        {
            position.X = objOffsetLR;
            objOffsetLR += position.Width + spreadEvenGapBetweenPositions;
            // Vertical facings come from the maximum merchandising height. With h 300,
            // maxMerchHeight 1000 and edgeSeparation 20, (1000+20)/(300+20) gives 3. Block flow
            // with no separation adds the nest amount instead, so layers can touch.
            long h = position.FacingHeight(0);
            int vertFacings;
            if (maxMerchHeight <= h)
                vertFacings = 1;
            else if (flow == "Block" && edgeSeparation <= 0)
                //special case of block, product can be 1mm apart 
                vertFacings = Math.Max(1, Convert.ToInt32((maxMerchHeight + position.FacingTypeNest(0)) / h));
            else
                vertFacings = Math.Max(1, Convert.ToInt32((maxMerchHeight + edgeSeparation) / (h + edgeSeparation)));

            // A positive stack limit on the product, and then on the position, caps the count.
            if (position.Product.MaxStack > 0 && position.Product.MaxStack < vertFacings)
                vertFacings = position.Product.MaxStack;
            if (position.MaxStack > 0 && position.MaxStack < vertFacings)
                vertFacings = position.MaxStack;
            // Stacking above one layer is checked against obstructions that overlap this pallet in
            // X and Z.
            if (vertFacings == 0 || vertFacings > 1)
            {
                List<PhysicalObj>
                    intersectedObjects = objects.Where(obj =>
                        obj.encapsulate.X2 > position.X && obj.encapsulate.X < position.X2 &&
                        obj.Z < position.encapsulate.Z2 && obj.encapsulate.Z2 > position.Z).ToList();
                if (intersectedObjects.Count > 0)
                {
                    // The space runs from the pallet's base to the lowest bottom among the
                    // overlapping objects. The space count can only lower the height-based count.
                    long singleVertAvailable = intersectedObjects.Min(obj => obj.encapsulate.Y) -
                                               position.Y;
                    if (singleVertAvailable <= h)
                        position.VerticalFacings = 1;
                    else if (flow == "Block" && edgeSeparation <= 0)
                        //because there are potentially blocking objects, we need facing nesting considerations here
                        position.VerticalFacings = Math.Min(vertFacings,
                            Convert.ToInt32((singleVertAvailable + position.FacingTypeNest(0)) / h));
                    else
                        position.VerticalFacings = Math.Min(vertFacings,
                            Convert.ToInt32((singleVertAvailable + edgeSeparation) / (h + edgeSeparation)));
                }
                else
                    position.VerticalFacings = vertFacings;
            }
            else
                position.VerticalFacings = 1;

            // Side caps use the same stack height, and the pallet height is recalculated from the
            // final facings.
            position.SideCapVerticalFacings = position.VerticalFacings;
            position.Height = position.CalcPalletHeight();
            position.UpdateDrawingsMerch();
            // These notifications refresh anything bound to the layer patterns and summaries.
            position.CallPropertyChanged("Layer1Pattern");
            position.CallPropertyChanged("Layer2Pattern");
            position.CallPropertyChanged("Layer1Summary");
            position.CallPropertyChanged("Layer2Summary");
        }
    }

    public void MerchandiseTable()
    {
        // Nothing changes while suppressed or when the table has no positions.
        if (Planogram.Doc.App.suppress) return;
        if (Positions.Count <= 0) return;
        //Sets default stacked calculations
        foreach (var position in Positions)
        {
            position.SqueezeFacing = 1;
            position.SqueezeCap = 1;
            position.SqueezeSideCap = 1;
        }

        //arrange positions into columns
        var orderedPositions = new List<PositionObj>();
        // Each pass takes the remaining position with the smallest X+Z, then appends every
        // remaining position that overlaps it in X and lies within backSeparation in Z, ordered by
        // Z. Those neighbours stay in Positions and are taken again later, so the list holds
        // repeats.
        while (Positions.Count > 0)
        {
            var frontLeftPosition = Positions.OrderBy(ftc => ftc.X + ftc.Z).First();
            Positions.Remove(frontLeftPosition);
            orderedPositions.Add(frontLeftPosition);
            Positions.Where(psn =>
                    psn.X < frontLeftPosition.X2 && psn.X2 > frontLeftPosition.X &&
                    psn.Z < frontLeftPosition.Z2 + backSeparation &&
                    psn.Z2 > frontLeftPosition.Z - backSeparation)
                .OrderBy(psn => psn.Z)
                .ToList().ForEach(ovpsn => orderedPositions.Add(ovpsn));
        }

        orderedPositions.ForEach(pos => 
        {
            // Writes the product IDs in column order to the debug output.
            System.Diagnostics.Debug.WriteLine(pos.Product.ID);
        });

        // Positions is empty at this point. Distinct keeps the first occurrence of each position,
        // so the column order is what refills it.
        foreach (var position in orderedPositions.Distinct())
            Positions.Add(position);

        // Calculate positions now we have the columns in order
        for (int c = 0; c < Positions.Count; c++)
        {
            //adjust position spacing from other positions, taking into account preferred gap
            PositionObj position = Positions[c];
            // Each position is set on the table top and resized before it pushes its neighbours.
            position.Y =  TopOfFitting + yOffset;
            position.Height = position.CalcHeight();
            position.Width = position.CalcWidth();
            position.Depth = position.CalcDepth();

            if (c < Positions.Count - 1)
            {
                // Only later positions that touch or overlap this one are moved, so earlier ones
                // are never shifted again.
                foreach (PositionObj posNext in Enumerable.Range(c + 1, Positions.Count - c - 1).Select(i => Positions[i])
                             .Where(lsn =>
                                 lsn.X <= position.X2 && lsn.X2 >= position.X && lsn.Z <= position.Z2 &&
                                 lsn.Z2 >= position.Z - backSeparation).ToList())
                {
                    // The move follows the axis with the larger centre distance. Centres 100 apart
                    // in X and 40 apart in Z push the neighbour to the right, minimumSeparation
                    // past X2. Otherwise it goes to smaller Z, backSeparation away.
                    if (Math.Abs(position.MidX - posNext.MidX) >= Math.Abs(position.Z + position.Depth / 2 - posNext.Z - posNext.Depth / 2))
                        posNext.X = position.X2 + minimumSeparation;
                    else
                        posNext.Z = position.Z - backSeparation - posNext.Depth;
                }
            }

            // now calculate cap facings if product is allowed, using altered depth and width
            if (position.SideCapLinearFacings > 0)
            {
                // The first side cap layer is always counted, and extra layers fill the remaining
                // height. With Height 500, cap height 100 and no nesting, 400/100 gives 4 extra,
                // so 5 in all.
                long facings = (position.Height - position.FacingHeight(2) + position.FacingTypeNest(2)) /
                               position.FacingHeight(2);
                if (facings > 0)
                    position.SideCapVerticalFacings = 1 + Convert.ToInt32(facings);
                else
                    position.SideCapVerticalFacings = 1;
                position.Height = position.CalcHeight();
                // Rear side caps work the same way along the depth, leaving backSeparation between
                // rows. The depth is recalculated afterwards.
                facings = (position.Depth - position.FacingDepth(2)) / (position.FacingDepth(2) + backSeparation);
                if (facings > 0)
                    position.SideCapRearFacings = 1 + Convert.ToInt32(facings);
                else
                    position.SideCapRearFacings = 1;
                position.Depth = position.CalcDepth();
            }
            else
            {
                position.SideCapVerticalFacings = 0;
                position.SideCapRearFacings = 0;
            }

            // When caps are not allowed, MaxCaps and all cap counts are zeroed.
            if (position.MaxCaps > 0 && position.FacingDepth(1) <= position.Width / 2)
            //double depth cannot have caps 
            {
                position.CapVerticalFacings = position.MaxCaps;
                // Linear caps fill the width in the same way, with minimumSeparation between them.
                // The width is recalculated before the rear count uses the depth.
                long facings = (position.Width - position.FacingWidth(1)) / (position.FacingWidth(1) + minimumSeparation);
                if (facings > 0)
                    position.CapLinearFacings = 1 + Convert.ToInt32(facings);
                else
                    position.CapLinearFacings = 1;
                position.Width = position.CalcWidth();
                facings = (position.Depth - position.FacingDepth(1)) / (position.FacingDepth(1) + backSeparation);
                if (facings > 0)
                    position.CapRearFacings = 1 + Convert.ToInt32(facings);
                else
                    position.CapRearFacings = 1;
                position.Depth = position.CalcDepth();
            }
            else
            {
                position.MaxCaps = 0;
                position.CapVerticalFacings = 0;
                position.CapLinearFacings = 0;
                position.CapRearFacings = 0;
            }
        }

        // Each position's facings and drawings are finalised once every position has been placed
        // and sized.
        foreach (var position in Positions)
        {
            position.CalculateCurvedShelfFacings();
            position.UpdateDrawingsMerch();
        }
    }
}
