/*
 * Models one product placed on a fitting and manages that placement's life. The constructor ties
 * the position to its fitting, planogram and product. It then picks starting orientations and
 * merchandising styles from the dimensions the product has. Remove and PutBack take the position
 * out of, and restore it to, both the fitting's and the product's Positions lists. Orientation
 * changes are not applied here: they are wrapped in a DoingObj and handed to the document's
 * AddAndDo. CalculateCurvedShelfFacings uses FacingShelfCover and MissingUnderFacingFragment to
 * measure how much of each facing rests on a shelf with rounded corners. Ids come from the shared
 * counter MainWindow.SharedApp.positionID, which the constructor and Clone both advance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml.Linq;

namespace Spanner2
{
    public partial class PositionObj : PhysicalObj, INotifyPropertyChanged
    {
        /// <summary>
        /// The order here matters: product must be assigned before the colours are copied from it,
        /// the drawing collections must exist before MakeSideBrushes runs, and encapsulate is built
        /// last.
        /// </summary>
        public PositionObj(FittingObj fit, ProductObj prod)
        {
            // The shared counter is read and then incremented, so each new or cloned position
            // takes the next number.
            id = MainWindow.SharedApp.positionID++;
            fitting = fit; // Parent
            Planogram = fit.Planogram;
            product = prod; // Parent
            highlight = new HighlightValueObj(this);
            sideCapToRight = true; // Left to right

            frontOnDrawings = [];
            threeDFaces = [];
            threeDModels = [];
            SideBrushes = [];
            SideGeometries = [];

            squeezeFacing = 1;
            squeezeCap = 1;
            squeezeSideCap = 1;

            // Hardcoded
            typeIndex = TypeIndexPosition;

            // The position starts with the product's colour, border colour and border thickness.
            Colour = product.Colour;
            BorderColour = product.BorderColour;
            BorderThickness = product.BorderThickness;

            MakeSideBrushes();

            // Initial Orientation, Merch Styles in each case, Drawing Values
            // Default merch style dependent on availability and preference
            orientation = 4;
            capOrientation = 12;
            sideCapOrientation = 20;
            // A recognised preferred style is used if the product has dimensions for it; otherwise
            // the fallback order is Unit, Tray, Case, Other. All three style fields always get the
            // same value. For example, preferred "Case" with only tray and unit dimensions gives
            // "Unit". If the product has no dimensions of any kind, none of the three style fields
            // is assigned here.
            if (!string.IsNullOrEmpty(product.DefaultMerchandisingStyle))
            {
                switch (product.DefaultMerchandisingStyle)
                {
                    case "Tray":
                        if (product.HasTrayDimensions) { merchStyle = "Tray"; capMerchStyle = "Tray"; sideCapMerchStyle = "Tray"; }
                        else if (product.HasUnitDimensions) { merchStyle = "Unit"; capMerchStyle = "Unit"; sideCapMerchStyle = "Unit"; }
                        else if (product.HasCaseDimensions) { merchStyle = "Case"; capMerchStyle = "Case"; sideCapMerchStyle = "Case"; }
                        else if (product.HasOtherDimensions) { merchStyle = "Other"; capMerchStyle = "Other"; sideCapMerchStyle = "Other"; }
                        break;
                    case "Case":
                        if (product.HasCaseDimensions) { merchStyle = "Case"; capMerchStyle = "Case"; sideCapMerchStyle = "Case"; }
                        else if (product.HasUnitDimensions) { merchStyle = "Unit"; capMerchStyle = "Unit"; sideCapMerchStyle = "Unit"; }
                        else if (product.HasTrayDimensions) { merchStyle = "Tray"; capMerchStyle = "Tray"; sideCapMerchStyle = "Tray"; }
                        else if (product.HasOtherDimensions) { merchStyle = "Other"; capMerchStyle = "Other"; sideCapMerchStyle = "Other"; }
                        break;
                    case "Other":
                        if (product.HasOtherDimensions) { merchStyle = "Other"; capMerchStyle = "Other"; sideCapMerchStyle = "Other"; }
                        else if (product.HasUnitDimensions) { merchStyle = "Unit"; capMerchStyle = "Unit"; sideCapMerchStyle = "Unit"; }
                        else if (product.HasTrayDimensions) { merchStyle = "Tray"; capMerchStyle = "Tray"; sideCapMerchStyle = "Tray"; }
                        else if (product.HasCaseDimensions) { merchStyle = "Case"; capMerchStyle = "Case"; sideCapMerchStyle = "Case"; }
                        break;
                    // Covers "Unit" and any unrecognised preference, and uses the plain Unit,
                    // Tray, Case, Other order.
                    default:
                        if (product.HasUnitDimensions) { merchStyle = "Unit"; capMerchStyle = "Unit"; sideCapMerchStyle = "Unit"; }
                        else if (product.HasTrayDimensions) { merchStyle = "Tray"; capMerchStyle = "Tray"; sideCapMerchStyle = "Tray"; }
                        else if (product.HasCaseDimensions) { merchStyle = "Case"; capMerchStyle = "Case"; sideCapMerchStyle = "Case"; }
                        else if (product.HasOtherDimensions) { merchStyle = "Other"; capMerchStyle = "Other"; sideCapMerchStyle = "Other"; }
                        break;
                }
            }
            else if (product.HasUnitDimensions) { merchStyle = "Unit"; capMerchStyle = "Unit"; sideCapMerchStyle = "Unit"; }
            else if (product.HasTrayDimensions) { merchStyle = "Tray"; capMerchStyle = "Tray"; sideCapMerchStyle = "Tray"; }
            else if (product.HasCaseDimensions) { merchStyle = "Case"; capMerchStyle = "Case"; sideCapMerchStyle = "Case"; }
            else if (product.HasOtherDimensions) { merchStyle = "Other"; capMerchStyle = "Other"; sideCapMerchStyle = "Other"; }

            // Worked example: a fitting AngleDown of 1500 and a MerchandiseAngle of 500 give 1500
            // - 500 + 9000 = 10000.
            AngleDown = fit.AngleDown - fit.MerchandiseAngle + 9000;

            // Check Label
            SetLabel();

            // Encapsulate objects are dependent on all other properties, do them last.
            encapsulate = new EncapsulateObj(this);
        }

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so the copy would otherwise share its drawing
        /// lists, highlight and encapsulate objects with the source. Those are rebuilt so they
        /// point at the copy. The fitting and product references stay shared. The copy is not added
        /// to either Positions list here.
        /// </summary>
        public PositionObj Clone()
        {
            var that = (PositionObj)MemberwiseClone();
            that.id = MainWindow.SharedApp.positionID++;

            that.frontOnDrawings = [];
            that.threeDFaces = [];
            that.threeDModels = [];
            that.SideBrushes = [];
            that.SideGeometries = [];
            that.encapsulate = new EncapsulateObj(that);
            that.MakeSideBrushes();
            that.SetLabel(); // Defaults based on class model
            that.highlight = new HighlightValueObj(that); // Needs unique reference
            return that;
        }

        /// <summary>
        /// Calculated measures whose Type starts with "Position" are evaluated against this
        /// position; every other measure is evaluated against the product.
        /// </summary>
        public void Calculate()
        {
            foreach (CalculatedMeasureObj cmo in Planogram.Doc.CalculatedMeasures)
            {
                cmo.Calculate(cmo.Type.StartsWith("Position") ? this : product);
            }
        }

        /// <summary>
        /// The index is captured before removal so that PutBack can reinsert at the same place.
        /// IndexOf yields -1 if the position was not in the fitting's list.
        /// </summary>
        public int Remove()
        {
            int indx = fitting.Positions.IndexOf(this);

            // Drawings are removed before the position leaves the fitting's list.
            RemoveDrawings();

            // The Contains guards make a repeated Remove harmless.
            if (fitting.Positions.Contains(this)) { fitting.Positions.Remove(this); }
            if (product.Positions.Contains(this)) { product.Positions.Remove(this); }

            // Update the UI
            Product.CallPropertyChanged("OnSelectedPlanogram");

            // A removed position is also dropped from the planogram's selection.
            if (Planogram.SelectedObjects.Contains(this))
            {
                Planogram.DeSelectObject(this, false);
            }

            return indx;
        }

        /// <summary>
        /// Reverses Remove. Each list gets the position only if it is missing, so calling this
        /// again adds no duplicates.
        /// </summary>
        public void PutBack(int indx)
        {
            if (!fitting.Positions.Contains(this))
            {
                // An index no larger than Count is inserted in place; a larger one appends. For
                // example, with 3 positions, index 3 inserts at the end and index 5 falls through
                // to Add.
                if (fitting.Positions.Count >= indx)
                {
                    fitting.Positions.Insert(indx, this);
                }
                else
                {
                    fitting.Positions.Add(this);
                }
            }
            // Only the fitting's order is restored; in the product's list the position is
            // appended.
            if (!product.Positions.Contains(this)) { product.Positions.Add(this); }

            // Need specific handling from data loss handler to correct z-order
            AddDrawings();
            // Raises the same notification as Remove so that bound views refresh after the
            // restore.
            Product.CallPropertyChanged("OnSelectedPlanogram");
        }

        /// <summary>
        /// Reads the current value of the named slot ("Orientation", "Cap Orientation" or "Side Cap
        /// Orientation"). Any other name leaves the old value at 4.
        /// </summary>
        public void ChangeOrientation(int newOrientation, string whichOrientation)
        {
            int oldOrientation = 4;
            switch (whichOrientation)
            {
                case "Orientation":
                    oldOrientation = orientation;
                    break;
                case "Cap Orientation":
                    oldOrientation = capOrientation;
                    break;
                case "Side Cap Orientation":
                    oldOrientation = sideCapOrientation;
                    break;
            }
            // Nothing is recorded when the value is unchanged. Otherwise the old value goes in
            // index1 and the new value in index2, and AddAndDo performs the change.
            if (newOrientation != oldOrientation)
            {
                var doing = new DoingObj(Planogram.Doc) { doingAction = "Change Orientation", targetObject = this, index1 = oldOrientation, index2 = newOrientation, doingReference = whichOrientation };
                Planogram.Doc.AddAndDo(doing);
            }
        }

        /// <summary>
        /// Only the main orientation is rotated. An unrecognised change string leaves the target at
        /// 4.
        /// </summary>
        public void ChangeOrientation(string orientationChange)
        {
            int newOrientation = 4;
            // orientation % 4 gives the step within a group of four. Z+ and Z- cycle within that
            // group. For example, 7 has step 3, so Z+ gives 4; and 4 has step 0, so Z- gives 7.
            int verticalDirection = orientation % 4;
            switch (orientationChange)
            {
                case "Z+":
                    if (verticalDirection == 3) { newOrientation = orientation - 3; }
                    else { newOrientation = orientation + 1; }
                    break;
                case "Z-":
                    if (verticalDirection == 0) { newOrientation = orientation + 3; }
                    else { newOrientation = orientation - 1; }
                    break;
                case "YLeftToRight":
                    // The tables are indexed by the current orientation, which therefore must be
                    // at least 4. Indices 0 to 3 hold -1. The Y tables undo each other:
                    // YLeftToRight maps 4 to 20, and YRightToLeft maps 20 back to 4.
                    newOrientation = new int[] { -1, -1, -1, -1, 20, 17, 10, 15, 4, 16, 26, 12, 21, 5, 9, 25, 23, 27, 11, 7, 24, 18, 6, 14, 8, 19, 22, 13 }[orientation];
                    break;
                case "YRightToLeft":
                    newOrientation = new int[] { -1, -1, -1, -1, 8, 13, 22, 19, 24, 14, 6, 18, 11, 27, 23, 7, 9, 5, 21, 25, 4, 12, 26, 16, 20, 15, 10, 17 }[orientation];
                    break;
                case "XBottomToTop":
                    // The X tables are also paired: XBottomToTop maps 4 to 16, and XTopToBottom
                    // maps 16 back to 4.
                    newOrientation = new int[] { -1, -1, -1, -1, 16, 9, 14, 23, 19, 25, 15, 7, 4, 8, 24, 20, 26, 10, 6, 22, 17, 5, 13, 27, 18, 21, 12, 11 }[orientation];
                    break;
                case "XTopToBottom":
                    newOrientation = new int[] { -1, -1, -1, -1, 12, 21, 18, 11, 13, 5, 17, 27, 26, 22, 6, 10, 4, 20, 24, 8, 15, 25, 19, 7, 14, 9, 16, 23 }[orientation];
                    break;
            }

            ChangeOrientation(newOrientation, "Orientation");
        }

        public bool MerchStyleHasDimensions()
        {
            return MerchStyleHasDimensions(merchStyle);
        }

        public bool CapMerchStyleHasDimensions()
        {
            return MerchStyleHasDimensions(capMerchStyle);
        }

        public bool SideCapMerchStyleHasDimensions()
        {
            return MerchStyleHasDimensions(sideCapMerchStyle);
        }

        /// <summary>
        /// Any style string other than the four known ones reports false.
        /// </summary>
        public bool MerchStyleHasDimensions(string merch)
        {
            return merch switch
            {
                "Unit" => product.HasUnitDimensions,
                "Tray" => product.HasTrayDimensions,
                "Case" => product.HasCaseDimensions,
                "Other" => product.HasOtherDimensions,
                _ => false,
            };
        }

        /// <summary>
        /// Assigns through the MerchStyle property, unlike the constructor, which sets the field.
        /// Unit is chosen whenever the product has unit dimensions, even if the current style
        /// already has dimensions. With no dimensions of any kind, the style is left unchanged.
        /// </summary>
        public void ChangeMerchStyleToWithDimensions()
        {
            if (product.HasUnitDimensions) { MerchStyle = "Unit"; }
            else if (product.HasTrayDimensions) { MerchStyle = "Tray"; }
            else if (product.HasCaseDimensions) { MerchStyle = "Case"; }
            else if (product.HasOtherDimensions) { MerchStyle = "Other"; }
        }

        public void ChangeCapMerchStyleToWithDimensions()
        {
            if (product.HasUnitDimensions) { CapMerchStyle = "Unit"; }
            else if (product.HasTrayDimensions) { CapMerchStyle = "Tray"; }
            else if (product.HasCaseDimensions) { CapMerchStyle = "Case"; }
            else if (product.HasOtherDimensions) { CapMerchStyle = "Other"; }
        }

        public void ChangeSideCapMerchStyleToWithDimensions()
        {
            if (product.HasUnitDimensions) { SideCapMerchStyle = "Unit"; }
            else if (product.HasTrayDimensions) { SideCapMerchStyle = "Tray"; }
            else if (product.HasCaseDimensions) { SideCapMerchStyle = "Case"; }
            else if (product.HasOtherDimensions) { SideCapMerchStyle = "Other"; }
        }

        /// <summary>
        /// Builds one (skipped, included) pair of rear-facing counts per linear facing column.
        /// Main-block columns are added first, then side-cap columns, all in the same list. Cap
        /// facings get no entries.
        /// </summary>
        public void CalculateCurvedShelfFacings()
        {
            // The list is reused when it already exists, so earlier results are cleared rather
            // than appended to.
            if (curvedShelfFacings == null) { curvedShelfFacings = []; }
            else { curvedShelfFacings.Clear(); }

            // Main
            for (int i = 1; i <= linearFacings; i++)
            {
                // Facing index 0 is the main block and index 2 is the side cap. Main depths use
                // TableFacingZ on "Table" fittings and ShelfFacingZ otherwise.
                long x = ShelfFacingX(0, i), x2 = x + FacingWidth(0);
                var rearPercents = new List<Tuple<int, double>>();
                for (int j = 1; j <= rearFacings; j++)
                {
                    long z = fitting.FittingType == "Table" ? TableFacingZ(0, j) : ShelfFacingZ(0, 1, j),
                        z2 = z + FacingDepth(0);
                    rearPercents.Add(new Tuple<int, double>(j, FacingShelfCover(x, x2, z, z2)));
                }
                // If rearFacings is 0, rearPercents is empty, All returns true and the entry is
                // (0, 0). If every rear facing reaches PositionCoverPercent, none is skipped.
                if (rearPercents.All(tpl => tpl.Item2 >= fitting.PositionCoverPercent))
                {
                    // All included
                    curvedShelfFacings.Add(new Tuple<int, int>(0, rearFacings));
                }
                else if (rearPercents.All(tpl => tpl.Item2 < fitting.PositionCoverPercent))
                {
                    // None included
                    var nearest = rearPercents.OrderByDescending(tpl => tpl.Item2).First();
                    // If none reaches the threshold, only the best-covered facing is kept, and all
                    // facings before it are skipped. Ties go to the lowest j because the sort is
                    // stable. For example, covers 0.2, 0.4, 0.3 against 0.5 give (1, 1).
                    curvedShelfFacings.Add(new Tuple<int, int>(nearest.Item1 - 1, 1));
                }
                else
                {
                    // Includes some based on position cover
                    int some = 0, incl = 0;
                    for (int j = 0; j < rearFacings; j++) // = rearPercents.Count()
                    {
                        if (rearPercents[j].Item2 < fitting.PositionCoverPercent)
                        {
                            if (incl > 0) { break; } // We only have adaptive below for now
                            some++;
                        }
                        else
                        {
                            incl++;
                        }
                    }
                    // Counts leading facings below the threshold as skipped, then counts included
                    // facings until the first shortfall after them. For example, covers 0.1, 0.6,
                    // 0.8, 0.2 against 0.5 give (1, 2).
                    curvedShelfFacings.Add(new Tuple<int, int>(some, incl));
                }
            }

            // Side Caps
            for (int i = 1; i <= sideCapLinearFacings; i++)
            {
                // Side caps repeat the main rules using facing index 2. They always take their
                // depth from ShelfFacingZ.
                long x = ShelfFacingX(2, i), x2 = x + FacingWidth(2);
                var rearPercents = new List<Tuple<int, double>>();
                for (int j = 1; j <= sideCapRearFacings; j++)
                {
                    long z = ShelfFacingZ(2, 1, j), z2 = z + FacingDepth(2);
                    rearPercents.Add(new Tuple<int, double>(j, FacingShelfCover(x, x2, z, z2)));
                }
                if (rearPercents.All(tpl => tpl.Item2 >= fitting.PositionCoverPercent))
                {
                    // All included
                    curvedShelfFacings.Add(new Tuple<int, int>(0, sideCapRearFacings));
                }
                else if (rearPercents.All(tpl => tpl.Item2 < fitting.PositionCoverPercent))
                {
                    // None included
                    var nearest = rearPercents.OrderByDescending(tpl => tpl.Item2).First();
                    // Same best-covered choice as for the main block, measured over the side cap's
                    // rear facings.
                    curvedShelfFacings.Add(new Tuple<int, int>(nearest.Item1 - 1, 1));
                }
                else
                {
                    // Includes some based on position cover
                    int some = 0, incl = 0;
                    for (int j = 0; j < sideCapRearFacings; j++) // = rearPercents.Count()
                    {
                        if (rearPercents[j].Item2 < fitting.PositionCoverPercent)
                        {
                            if (incl > 0) { break; } // We only have adaptive below for now
                            some++;
                        }
                        else
                        {
                            incl++;
                        }
                    }
                    // Same leading-skip and run count as for the main block.
                    curvedShelfFacings.Add(new Tuple<int, int>(some, incl));
                }
            }
        }

        // For Shelf Cover calculations
        public double FacingShelfCover(long x, long x2, long z, long z2)
        {
            // No cover if outside Shelf
            if (x >= fitting.X2 || x2 < fitting.X || z >= fitting.Depth || z2 < 0)
            {
                // Returns the fraction, from 0 to 1, of the facing's footprint that lies on the
                // shelf. X runs from fitting.X to fitting.X2. Z runs from 0 at the back corners to
                // Depth at the front. A facing entirely beyond any edge has no cover.
                return 0;
            }

            // Full cover if within Shelf and not under Shelf Corners
            if (z2 <= fitting.Depth - Math.Max(fitting.FrontLeftRadius, fitting.FrontRightRadius) &&
                z >= Math.Max(fitting.BackLeftRadius, fitting.BackRightRadius) &&
                x >= fitting.X && x2 <= fitting.X2)
            {
                // Fully covered when the facing spans the shelf width and stays in the depth band
                // clear of every corner radius.
                return 1;
            }
            if (x >= fitting.X + Math.Max(fitting.FrontLeftRadius, fitting.BackLeftRadius) &&
                x2 <= fitting.X2 - Math.Max(fitting.FrontRightRadius, fitting.BackRightRadius) &&
                z >= 0 && z2 <= fitting.Depth)
            {
                // Also fully covered when it stays in the width band clear of every corner radius.
                // Only footprints that reach into a corner square get past this point.
                return 1;
            }

            // Full area
            double fullArea = (double)(z2 - z) * (x2 - x);

            // Area outside Shelf for each corner (front left, front right, back left, back right)
            double flArea = x >= fitting.X + fitting.FrontLeftRadius || z2 <= fitting.Depth - fitting.FrontLeftRadius ?
                0 : MissingUnderFacingFragment(fitting.X + fitting.FrontLeftRadius - Math.Min(x2, fitting.X + fitting.FrontLeftRadius),
                fitting.X + fitting.FrontLeftRadius - x,
                Math.Max(z, fitting.Depth - fitting.FrontLeftRadius) - (fitting.Depth - fitting.FrontLeftRadius),
                z2 - (fitting.Depth - fitting.FrontLeftRadius), fitting.FrontLeftRadius);
            // Each corner term is zero unless the facing reaches that corner's radius square.
            // Otherwise its extent is rewritten as distances outward from that corner's circle
            // centre, so one routine serves all four corners. Parts beyond the shelf edge give
            // distances above the radius and count as missing.
            double frArea = x2 <= fitting.X2 - fitting.FrontRightRadius || z2 <= fitting.Depth - fitting.FrontRightRadius ?
                0 : MissingUnderFacingFragment(Math.Max(x, fitting.X2 - fitting.FrontRightRadius) - (fitting.X2 - fitting.FrontRightRadius),
                x2 - (fitting.X2 - fitting.FrontRightRadius),
                Math.Max(z, fitting.Depth - fitting.FrontRightRadius) - (fitting.Depth - fitting.FrontRightRadius),
                z2 - (fitting.Depth - fitting.FrontRightRadius), fitting.FrontRightRadius);
            double blArea = x >= fitting.X + fitting.BackLeftRadius || z >= fitting.BackLeftRadius ?
                0 : MissingUnderFacingFragment(fitting.X + fitting.BackLeftRadius - Math.Min(x2, fitting.X + fitting.BackLeftRadius),
                fitting.X + fitting.BackLeftRadius - x,
                fitting.BackLeftRadius - Math.Min(z2, fitting.BackLeftRadius),
                fitting.BackLeftRadius - z, fitting.BackLeftRadius);
            double brArea = x2 <= fitting.X2 - fitting.BackRightRadius || z >= fitting.BackRightRadius ?
                0 : MissingUnderFacingFragment(Math.Max(x, fitting.X2 - fitting.BackRightRadius) - (fitting.X2 - fitting.BackRightRadius),
                x2 - (fitting.X2 - fitting.BackRightRadius),
                fitting.BackRightRadius - Math.Min(z2, fitting.BackRightRadius),
                fitting.BackRightRadius - z, fitting.BackRightRadius);

            // Cover is the full area minus what overhangs the four corners, divided by the full
            // area.
            return (fullArea - flArea - frArea - blArea - brArea) / fullArea;
        }

        // Area of position outside rounded corner
        private double MissingUnderFacingFragment(long x, long x2, long z, long z2, long radius)
        {
            // Convert.ToInt64 rounds, so a radius of 100 gives 71.
            long land = Convert.ToInt64(radius / Math.Sqrt(2));
            // A fragment no farther than land along both axes is treated as lying inside the arc.
            if (x2 <= land && z2 <= land) { return 0; } // We're inside the non-circular fragment

            // Are we inside the main circle
            if (Math.Sqrt((double)x2 * x2 + (double)z2 * z2) / radius < 1.0001) { return 0; } // End this

            // Were out outside the main circle
            if (Math.Sqrt((double)x * x + (double)z * z) >= radius) { return (double)(x2 - x) * (z2 - z); } // End this

            double missing = 0;
            // x2InBlank means the corner (x, z2) lies outside the circle; z2InBlank means the
            // corner (x2, z) does. These two flags choose which edge crossings set the two angles.
            bool x2InBlank = Math.Sqrt((double)x * x + (double)z2 * z2) > radius, z2InBlank = Math.Sqrt((double)x2 * x2 + (double)z * z) > radius;
            double zAngle, xAngle;
            if (!x2InBlank && !z2InBlank)
            {
                // Normal third quard
                zAngle = Math.Acos((double)z2 / radius); xAngle = Math.Acos((double)x2 / radius);
            }
            else if (x2InBlank && z2InBlank)
            {
                // Hard first quad
                zAngle = Math.Asin((double)x / radius); xAngle = Math.Asin((double)z / radius);
            }
            else if (x2InBlank)
            {
                // Hard second quard
                zAngle = Math.Asin((double)x / radius); xAngle = Math.Acos((double)x2 / radius);
            }
            else
            {
                // Hard forth quad
                zAngle = Math.Acos((double)z2 / radius); xAngle = Math.Asin((double)z / radius);
            }
            // This is the circular-sector area r²θ/2, with θ = π/2 - zAngle - xAngle. For example,
            // radius 100 with both angles at 0.5 gives about 2854.
            double fBlank = ((Math.PI / 2) - zAngle - xAngle) * radius * radius / 2;
            double bx = radius * Math.Sin(zAngle), bz = radius * Math.Sin(xAngle);
            double fx = radius * Math.Cos(xAngle), fz = radius * Math.Cos(zAngle);
            // The triangle areas bBlank and fBlank2 are taken from the sector, and the remainder
            // is taken from the rectangle spanned by the b and f points. The result is that
            // rectangle's part beyond the arc.
            double bBlank = (bx * (fz - bz)) / 2, fBlank2 = (bz * (fx - bx)) / 2;
            double quad = (fz - bz) * (fx - bx);
            double blank = fBlank - bBlank - fBlank2;
            double got = quad - blank;
            missing += got;
            // When a far corner lies outside the circle, the facing's strips beyond fz or fx are
            // wholly missing and are added on.
            if (x2InBlank && z2InBlank)
            {
                missing += (z2 - fz) * (fx - bx);
                missing += (x2 - fx) * (fz - bz);
                missing += (z2 - fz) * (x2 - fx);
            }
            else if (x2InBlank)
            {
                missing += (z2 - fz) * (fx - bx);
            }
            else if (z2InBlank)
            {
                missing += (x2 - fx) * (fz - bz);
            }
            return missing;
        }

        /// <summary>
        /// The join keeps the order of the name list and silently drops names with no matching
        /// public property. Each kept property is paired with its current value, forming a snapshot
        /// that SetPositionDetails can reapply.
        /// </summary>
        public List<Tuple<System.Reflection.PropertyInfo, object>> PositionDetails()
        {
            var positionProperties = (new List<string>() { "X", "Y", "Z", "Height", "Width", "Depth",
                "RowX", "RowY", "LinearFacings", "VerticalFacings", "RearFacings", "Orientation",
                "CapLinearFacings", "CapVerticalFacings", "CapRearFacings", "CapOrientation",
                "SideCapLinearFacings", "SideCapVerticalFacings", "SideCapRearFacings", "SideCapOrientation",
                "MerchStyle", "CapMerchStyle", "SideCapMerchStyle"}).Join(typeof(PositionObj).GetProperties(), nm => nm, prp => prp.Name, (nm, prp) => prp);

            return positionProperties.Where(prp => prp != null).Select(prp => new Tuple<System.Reflection.PropertyInfo, object>(prp, prp.GetValue(this))).ToList();
        }

        /// <summary>
        /// Values are set in list order through each property's setter.
        /// </summary>
        public void SetPositionDetails(List<Tuple<System.Reflection.PropertyInfo, object>> positionDetails)
        {
            // try catch because not vital
            try
            {
                // The first exception ends the loop and is swallowed, so earlier assignments stay
                // applied and later ones are skipped.
                positionDetails.ForEach(tpl => tpl.Item1.SetValue(this, tpl.Item2));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The label is refreshed before any drawing. The 3D models are updated only once the
        /// planogram's 3D view is initialised.
        /// </summary>
        public void UpdateDrawings()
        {
            SetLabel();
            UpdateFrontOnDrawings();
            if (Planogram != null && Planogram.Is3DInitialised)
            {
                Update3DModels(true, true);
            }
        }

        /// <summary>
        /// Differs from UpdateDrawings only in passing false rather than true as the first argument
        /// to Update3DModels.
        /// </summary>
        public void UpdateDrawingsMerch()
        {
            SetLabel();
            UpdateFrontOnDrawings();
            if (Planogram != null && Planogram.Is3DInitialised)
            {
                Update3DModels(false, true);
            }
        }
    }
}
