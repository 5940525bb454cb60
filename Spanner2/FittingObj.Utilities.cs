/*
 * Adds layout, geometry and exchange helpers to a fitting, all driven by its own dimensions,
 * angles and its Positions collection. The chest compression builds a DoingObj that records each
 * position's old and new X and hands it to Planogram.Doc.AddAndDo. The box builders return new
 * PhysicalObj volumes (front of bar or shelf, vertical facings, merchandisable space) from the
 * fitting's Y, Height, Depth, offsets and the cached sine and cosine of its arm or shelf angle.
 * The next-Y helpers scan the planogram's fittings and snap to the bay's notch pitch. Fields are
 * written out as a 159-entry comma-joined record and read back from name/value pairs scaled by
 * 100.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Spanner2
{
    public partial class FittingObj : PhysicalObj, INotifyPropertyChanged
    {
        /// <summary>
        /// Nothing is recorded when the doing comes back null, which happens when no position would
        /// change.
        /// </summary>
        public void CompressManualChest(string compress)
        {
            DoingObj doObj = CompressManualChestDoing(compress);
            if (doObj != null)
                Planogram.Doc.AddAndDo(doObj);
        }

        /// <summary>
        /// Groups positions into columns by RowX and makes each column as wide as its widest
        /// position, but never narrower than minimumFacingWidth. Columns are then laid out from the
        /// left wall, from the right wall or spread evenly, with each position centred in its
        /// column. The result holds (position, old X, new X) tuples. Null comes back when there are
        /// no positions, when the compress string matches no case, or when every position is
        /// already in place.
        /// </summary>
        public DoingObj CompressManualChestDoing(string compress)
        {
            if (Positions.Count > 0)
            {
                // For example, positions 300 and 500 wide sharing one RowX give a column width of
                // max(minimumFacingWidth, 500).
                var FacingsAndWidths = (from psn in Positions group psn by psn.RowX into g select new { rowX = g.Key, positions = g.ToList(), width = Math.Max(minimumFacingWidth, g.Max(psn => psn.Width)) }).ToList();
                List<Tuple<PositionObj, long, long>> positionsToMove = new List<Tuple<PositionObj, long, long>>();
                switch (compress)
                {
                    case "Left":
                        // With X=0, leftWall=100 and edgeSeparation=50 the first column starts at
                        // 150. A 500-wide column centres a 300-wide position at 150+250-150=250,
                        // and the next column starts at 650 plus minimumSeparation.
                        long pos = X + leftWall + edgeSeparation;
                        foreach (var fw in FacingsAndWidths.OrderBy(fn => fn.rowX))
                        {
                            foreach (var psn in fw.positions)
                                positionsToMove.Add(new Tuple<PositionObj, long, long>(psn, psn.X, pos + fw.width / 2 - psn.Width / 2));
                            pos += fw.width + minimumSeparation;
                        }
                        break;
                    case "Right":
                        // Starts at the inner right edge and walks leftward in descending RowX, so
                        // the highest RowX ends up rightmost; each position is centred on the
                        // column's midpoint left of posr.
                        long posr = X + Width - rightWall - edgeSeparation;
                        foreach (var fw in FacingsAndWidths.OrderByDescending(fn => fn.rowX))
                        {
                            foreach (var psn in fw.positions)
                                positionsToMove.Add(new Tuple<PositionObj, long, long>(psn, psn.X, posr - fw.width / 2 - psn.Width / 2));
                            posr -= fw.width + minimumSeparation;
                        }
                        break;
                    case "Even":
                        // Spare interior width is split into Count+1 equal gaps around the
                        // columns. With X=0, Width=2000, walls 100, edgeSeparation 0, two 400-wide
                        // columns and minimumSeparation 100: totalWidth=900, emptyWidth=900,
                        // middle=1000-450-450=100, gap=300. The columns then start at 400 and
                        // 1200, and the second ends 300 short of the inner wall at 1900.
                        long totalWidth = FacingsAndWidths.Sum(fn => fn.width) + (FacingsAndWidths.Count - 1) * minimumSeparation;
                        // Clamped at zero so an overfull chest packs the columns with no extra
                        // gaps instead of overlapping them.
                        long emptyWidth = Math.Max(0, Width - leftWall - rightWall - totalWidth - 2 * edgeSeparation);
                        long middle = X + Width / 2 - emptyWidth / 2 - totalWidth / 2;
                        emptyWidth /= FacingsAndWidths.Count + 1;
                        middle += emptyWidth;
                        foreach (var fw in FacingsAndWidths.OrderBy(fn => fn.rowX))
                        {
                            foreach (var psn in fw.positions)
                                positionsToMove.Add(new Tuple<PositionObj, long, long>(psn, psn.X, middle + fw.width / 2 - psn.Width / 2));
                            middle += fw.width + minimumSeparation + emptyWidth;
                        }
                        break;
                }
                // Compares each old X with its new X; a doing is only built when at least one
                // position actually moves.
                if (positionsToMove.Any(fn => fn.Item2 != fn.Item3))
                    return new DoingObj(Planogram.Doc) { doingAction = "Move Positions " + compress, doingReference = compress, targetObject = this, referenceObject1 = positionsToMove };

            }
            return null;
        }

        /// <summary>
        /// Returns a box for the zone where facings hang at the bar's front, as tall and deep as
        /// the largest facing, or 1 by 1 when there are no positions. The box sits below the bar by
        /// its own Height, adjusted by YOffset. For an angled arm, the arm length less ZOffset is
        /// resolved into vertical and horizontal parts with sinArmAngle and cosArmAngle.
        /// </summary>
        public PhysicalObj FrontOfBarObject()
        {
            PhysicalObj po = new PhysicalObj() { X = X, Width = Width };
            po.Height = Positions.Count == 0 ? 1 : Positions.Max(psn => psn.FacingHeight());
            po.Depth = Positions.Count == 0 ? 1 : Positions.Max(psn => psn.FacingDepth());
            if (ArmAngle == 0)
            {
                po.Y = Y - Height + YOffset;
                // With a flat arm, the box's front face sits at Depth + ArmDepth - ZOffset, so the
                // box extends back from there by its own depth.
                po.Z = Depth + ArmDepth - ZOffset - po.Depth;
            }
            else if (ArmAngle > 0)
            {
                po.Y = Y + (long)(sinArmAngle * (ArmDepth - ZOffset)) - Height + YOffset;
                po.Z = Depth + (long)(cosArmAngle * (ArmDepth - ZOffset)) - po.Depth;
            }
            else
            {
                po.Y = Y - Height + YOffset + (long)(sinArmAngle * (ArmDepth - ZOffset));
                po.Z = Depth + (long)(cosArmAngle * (ArmDepth - ZOffset)) - po.Depth;
            }
            return po;
        }

        /// <summary>
        /// Returns a box resting on the shelf top at its front edge, sized to the largest facing,
        /// or 1 by 1 when empty. For a non-zero AngleDown, the front point (depth Depth - ZOffset -
        /// po.Depth, height Height) is projected through cosAngleDown and sinAngleDown.
        /// </summary>
        public PhysicalObj FrontOfShelfObject()
        {
            PhysicalObj po = new PhysicalObj() { AngleDown = AngleDown, X = X, Width = Width };
            po.Height = Positions.Count == 0 ? 1 : Positions.Max(psn => psn.FacingHeight());
            po.Depth = Positions.Count == 0 ? 1 : Positions.Max(psn => psn.FacingDepth());
            if (AngleDown == 0)
            {
                po.Y = Y + Height + YOffset;
                po.Z = Depth - ZOffset - po.Depth;
            }
            else if (AngleDown > 0)
            {
                po.Y = Y + (long)(cosAngleDown * Height + sinAngleDown * (Depth - ZOffset - po.Depth));
                po.Z = (long)(cosAngleDown * (Depth - ZOffset - po.Depth) + sinAngleDown * Height);
            }
            else
            {
                po.Y = Y + Height + (long)(sinAngleDown * (Depth - ZOffset - po.Depth));
                po.Z = (long)(cosAngleDown * (Depth - ZOffset - po.Depth));
            }
            return po;
        }

        /// <summary>
        /// Builds a fitting-sized box that starts at the lowest of encapsulate.Y and the positions'
        /// Y values. It is grown upward until it covers every facing, using FacingHeight(2) for
        /// positions with side-cap linear facings. On a sloped fitting, each position's height
        /// above the sloping surface is measured along the slope instead of straight up.
        /// </summary>
        public PhysicalObj MinimumVerticalFacingsObject()
        {
            long objY = encapsulate.Y;
            long objH = Height;
            if (Positions.Count > 0)
            {
                if (AngleDown == 0)
                {
                    if (Positions.Any(fn => fn.Y < objY))
                        objY = Positions.Min(psn => psn.Y);
                    if (Positions.Any(fn => fn.Y + fn.FacingHeight() > objY + objH))
                        objH = Positions.Max(psn => psn.Y + psn.FacingHeight()) - objY;
                    if (Positions.Any(fn => fn.SideCapLinearFacings > 0 && fn.Y + fn.FacingHeight(2) > objY + objH))
                        objH = Positions.Where(psn => psn.SideCapLinearFacings > 0).Max(psn => psn.Y + psn.FacingHeight(2)) - objY;
                }
                else if (AngleDown < 0)
                {
                    if (Positions.Any(fn => fn.Y < objY))
                        objY = Positions.Min(psn => psn.Y);
                    foreach (PositionObj psn in Positions)
                    {
                        // y0obj is the surface height at the position's depth, and d0 turns the
                        // vertical gap into a distance along the slope. For example, with
                        // sinAngleDown=-0.6, cosAngleDown=0.8, encapsulate.Y=1000, psn.Z=400 and
                        // psn.Y=1500: y0obj=1300 and d0=200/0.8=250.
                        double y0obj = encapsulate.Y - sinAngleDown * psn.Z / cosAngleDown;
                        double d0 = (psn.Y - y0obj) / cosAngleDown;
                        if (psn.FacingHeight() + d0 > objH)
                            objH = (long)(psn.FacingHeight() + d0);
                        if (psn.SideCapLinearFacings > 0 && psn.FacingHeight(2) + d0 > objH)
                            objH = (long)(psn.FacingHeight(2) + d0);
                    }
                }
                else
                {
                    // For a positive angle, the lowest point is taken from each position's
                    // encapsulate.Y rather than its Y, and the surface is measured from the
                    // fitting's own Y.
                    if (Positions.Any(fn => fn.encapsulate.Y < objY))
                        objY = Positions.Min(psn => psn.encapsulate.Y);
                    foreach (PositionObj psn in Positions)
                    {
                        double y0obj = Y - sinAngleDown * psn.Z / cosAngleDown;
                        double d0 = (psn.Y - y0obj) / cosAngleDown;
                        if (psn.FacingHeight() + d0 > objH)
                            objH = (long)(psn.FacingHeight() + d0);
                        if (psn.SideCapLinearFacings > 0 && psn.FacingHeight(2) + d0 > objH)
                            objH = (long)(psn.FacingHeight(2) + d0);
                    }
                }
            }

            PhysicalObj po = new PhysicalObj() { AngleDown = AngleDown, X = X, Width = Width, Height = objH, typeIndex = TypeIndexFitting, Depth = Depth, Y = objY };

            // A downward-sloped fitting's box is pushed forward by the horizontal reach of its
            // tilted height; flat and upward ones start at depth zero.
            if (AngleDown <= 0)
                po.Z = 0;
            else
                po.Z = (long)(sinAngleDown * Height);

            // The encapsulate is rebuilt only after every dimension is set, so it reflects the
            // final box.
            po.encapsulate = new EncapsulateObj(po);
            return po;
        }

        /// <summary>
        /// Requires at least one position, because Max throws on an empty sequence. The space is as
        /// tall as the tallest position and reaches forward by the arm's horizontal extent. For an
        /// angled arm, with Y=1000, Height=100, armDepth=300, sinArmAngle=0.5 and maxHeight=400:
        /// tip=950, topY=1100, po.Y=min(1000,550)=550 and Height=550.
        /// </summary>
        public PhysicalObj MerchandisableBarSpaceObject()
        {
            long maxHeight = Positions.Max(psn => psn.Height);
            PhysicalObj po = new PhysicalObj() { X = X, Width = Width, typeIndex = TypeIndexFitting, Z = 0, Depth = Depth + (long)(cosArmAngle * armDepth) };
            if(armAngle== 0)
            {
                po.Height = maxHeight;
                po.Y = Y - maxHeight + YOffset;
            }
            else
            {
                long topY = Math.Max(Y + Height, Y + Height - (long)(armDepth * sinArmAngle));
                po.Y = Math.Min(Y, Y + Height - (long)(armDepth * sinArmAngle) - maxHeight);
                po.Height = topY - po.Y;
            }
            po.encapsulate = new EncapsulateObj(po);
            return po;
        }

        /// <summary>
        /// Height starts at MaxMerchHeight and rises to the tallest position if any exceeds it. A
        /// maxMerchDepth of zero means the whole depth up to Depth - ZOffset is usable. Otherwise
        /// only a strip maxMerchDepth deep at the front is usable, projected through the shelf
        /// angle the same way as FrontOfShelfObject.
        /// </summary>
        public PhysicalObj MerchandisableShelfSpaceObject()
        {
            PhysicalObj po = new PhysicalObj() { AngleDown = AngleDown, X = X, Width = Width, Height = MaxMerchHeight, typeIndex = TypeIndexFitting };
            if (Positions.Any(psn => psn.Height > po.Height))
                po.Height = Positions.Max(psn => psn.Height);
            if (AngleDown == 0)
            {
                po.Y = Y + Height;
                if (maxMerchDepth == 0)
                {
                    po.Z = 0;
                    po.Depth = Depth - ZOffset;
                }
                else
                {
                    po.Z = Depth - ZOffset - maxMerchDepth;
                    po.Depth = maxMerchDepth;
                }
            }
            else if (AngleDown > 0)
            {
                po.Y = Y + (long)(cosAngleDown * Height + sinAngleDown * (Depth - ZOffset - maxMerchDepth));
                if (maxMerchDepth == 0)
                {
                    po.Z = (long)(sinAngleDown * Height);
                    po.Depth = Depth - ZOffset;
                }
                else
                {
                    po.Z = (long)(cosAngleDown * (Depth - ZOffset - maxMerchDepth) + sinAngleDown * Height);
                    po.Depth = maxMerchDepth;
                }
            }
            else
            {
                po.Y = Y + Height + (long)(sinAngleDown * (Depth - ZOffset - maxMerchDepth));
                if (maxMerchDepth == 0)
                {
                    po.Z = 0;
                    po.Depth = Depth - ZOffset;
                }
                else
                {
                    po.Z = (long)(cosAngleDown * (Depth - ZOffset - maxMerchDepth));
                    po.Depth = maxMerchDepth;
                }
            }
            po.encapsulate = new EncapsulateObj(po);
            return po;
        }

        /// <summary>
        /// Same as Clone(true), so the copy gets its drawings initialised.
        /// </summary>
        public FittingObj Clone()
        {
            return Clone(true);
        }

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so every reference-typed collection and the
        /// encapsulate are replaced here. Without that, the clone would share positions, 3D models
        /// and drawings with the original. The clone takes a fresh id from the shared counter and
        /// starts with no positions and four empty front-on drawing slots.
        /// </summary>
        public FittingObj Clone(bool initialiseDrawings)
        {
            FittingObj clone = (FittingObj)this.MemberwiseClone();
            clone.id = MainWindow.SharedApp.fittingID++;
            clone.frontOnDrawings = new List<FrontOnDrawingObj>() { null, null, null, null };
            clone.threeDFaces = new List<List<ThreeDFaceObj>>();
            clone.threeDModels = new List<ThreeDModelObj>();
            clone.Positions = new ObservableCollection<PositionObj>();
            clone.positionModels = new List<ThreeDModelObj>();
            clone.encapsulate = new EncapsulateObj(clone);
            if (initialiseDrawings)
                clone.InitialiseDrawings();
            return clone;
        }

        /// <summary>
        /// Returns a Y above the planogram's existing fittings. A horizontally overlapping shelf
        /// whose merch top lies above the running value raises it to that top, where merch height
        /// is the larger of MaxMerchHeight and the tallest position. Any other fitting raises it to
        /// at least its top plus 10000. Every fitting also raises it to at least its encapsulate's
        /// Y2 plus 10000.
        /// </summary>
        public long NextY()
        {
            long y = TopOfFitting;
            foreach (var ftg in Planogram.Fittings)
            {
                if (ftg.FittingType == "Shelf" && ftg.TopOfFitting + Math.Max(ftg.MaxMerchHeight, ftg.Positions.Count > 0 ? ftg.Positions.Max(psn => psn.Height) : 0) > y && ftg.X2 > X && ftg.X < X2)
                {
                    y = ftg.TopOfFitting + Math.Max(ftg.MaxMerchHeight, ftg.Positions.Count > 0 ? ftg.Positions.Max(psn => psn.Height) : 0);
                }
                else
                {
                    if (ftg.TopOfFitting + 10000 > y)
                        y = ftg.TopOfFitting + 10000;
                }
                if (ftg.encapsulate.Y2 + 10000 > y)
                    y = ftg.encapsulate.Y2 + 10000;
            }
            if (Bay() != null)
            {
                BayObj bay = Bay();
                // Moves y up so the fitting's top lands on the next bay notch. With NotchOffset 0,
                // NotchSeparation 2500, Height 300 and y=5000, the top at 5300 is off-notch, so y
                // becomes 3*2500-300=7200 and the top sits at 7500.
                if ((y + Height - bay.NotchOffset) % bay.NotchSeparation != 0)
                    y = ((y + Height - bay.NotchOffset) / bay.NotchSeparation + 1) * bay.NotchSeparation + bay.NotchOffset - Height;
            }
            return y;
        }

        /// <summary>
        /// Returns the notch line below the fitting's top, not a Y with Height removed. A top
        /// exactly on a notch drops a full notch. With offset 0 and separation 2500, a top of 7500
        /// gives 5000 and a top of 7600 gives 7500. Without a bay it falls back to Y - Height.
        /// </summary>
        public long NextNotchDownY()
        {
            BayObj bay = Bay();
            if (bay == null)
                return Y - Height;
            if ((Y + Height - bay.NotchOffset) % bay.NotchSeparation == 0)
                return ((Y + Height - bay.NotchOffset) / bay.NotchSeparation - 1) * bay.NotchSeparation + bay.NotchOffset;
            else
                return (Y + Height - bay.NotchOffset) / bay.NotchSeparation * bay.NotchSeparation + bay.NotchOffset;
        }

        /// <summary>
        /// Returns the notch line above the fitting's top, a full notch higher when the top is
        /// already on one. With separation 2500, tops of 7500 and 7600 both give 10000.
        /// </summary>
        public long NextNotchUpY()
        {
            BayObj bay = Bay();
            if (bay == null)
                return TopOfFitting;
            return ((Y + Height - bay.NotchOffset) / bay.NotchSeparation + 1) * bay.NotchSeparation + bay.NotchOffset;
        }

        /// <summary>
        /// Produces one comma-joined record of 159 fields, with field 1 holding a type code chosen
        /// by FittingType. Any unmatched type is written as a shelf. Dimension fields go through
        /// SpannerFunctions.PSADimension, and fields left unset stay empty strings.
        /// </summary>
        public string PSAString()
        {
            List<string> psaStrings = Enumerable.Repeat(String.Empty, 159).ToList();
            psaStrings[0] = "Fixture";
            switch (FittingType)
            {
                case "Pegboard":
                    psaStrings[1] = "7";
                    psaStrings[15] = SpannerFunctions.PSADimension(xHoleSeparation);
                    psaStrings[16] = SpannerFunctions.PSADimension(yHoleSeparation);
                    psaStrings[17] = SpannerFunctions.PSADimension(xHoleOffset);
                    psaStrings[18] = SpannerFunctions.PSADimension(yHoleOffset);
                    psaStrings[23] = SpannerFunctions.PSADimension(MaxMerchDepth);
                    psaStrings[43] = SpannerFunctions.PSADimension(minimumSeparation);
                    psaStrings[44] = SpannerFunctions.PSADimension(minimumSeparation);
                    break;
                case "Pegboard Multi":
                    psaStrings[1] = "8";
                    psaStrings[15] = SpannerFunctions.PSADimension(xHoleSeparation);
                    // The vertical hole separation is halved with integer division before it is
                    // written.
                    psaStrings[16] = SpannerFunctions.PSADimension(yHoleSeparation / 2);
                    psaStrings[17] = SpannerFunctions.PSADimension(xHoleOffset);
                    psaStrings[18] = SpannerFunctions.PSADimension(yHoleOffset);
                    psaStrings[40] = SpannerFunctions.PSADimension(x2HoleSeparation);
                    psaStrings[41] = SpannerFunctions.PSADimension(x2HoleOffset);
                    psaStrings[23] = SpannerFunctions.PSADimension(MaxMerchDepth);
                    break;
                case "Bar":
                    psaStrings[1] = "6";
                    psaStrings[23] = SpannerFunctions.PSADimension(MaxMerchDepth);
                    break;
                case "Chest":
                    psaStrings[1] = "1";
                    // Both wall averages use integer division; for example, walls of 100 and 150
                    // are written as 125.
                    psaStrings[19] = SpannerFunctions.PSADimension((leftWall + rightWall) / 2);
                    psaStrings[20] = SpannerFunctions.PSADimension(Height - floorHeight);
                    psaStrings[21] = SpannerFunctions.PSADimension((frontWall + backWall) / 2);
                    break;
                default: //Shelf
                    psaStrings[1] = "0";
                    psaStrings[23] = SpannerFunctions.PSADimension(MaxMerchHeight);
                    break;
            }
            psaStrings[4] = SpannerFunctions.PSADimension(X);
            psaStrings[5] = SpannerFunctions.PSADimension(Width);
            psaStrings[6] = SpannerFunctions.PSADimension(Y);
            psaStrings[7] = FittingType == "Chest" ? SpannerFunctions.PSADimension(floorHeight) : SpannerFunctions.PSADimension(Height);
            psaStrings[8] = "0";
            psaStrings[9] = SpannerFunctions.PSADimension(Depth);
            // AngleDown is negated and divided by 100, so 1500 becomes -15. The invariant culture
            // keeps '.' as the decimal separator whatever the machine's locale.
            psaStrings[10] = ((double)-AngleDown / 100).ToString(CultureInfo.InvariantCulture);
            psaStrings[13] = SpannerFunctions.PSAColour(Colour);
            psaStrings[59] = "0";
            psaStrings[63] = "0";
            // A Flow value matching no case leaves field 53 empty, and field 56 then becomes -1
            // below.
            switch (Flow)
            {
                case "Manual":
                    psaStrings[53] = "1";
                    break;
                case "Right to Left":
                    psaStrings[53] = "3";
                    psaStrings[56] = "1";
                    break;
                case "Spread Even":
                case "Facings":
                    psaStrings[53] = "4";
                    break;
                case "Left to Right":
                    psaStrings[53] = "3";
                    psaStrings[56] = "0";
                    break;
            }
            // These fields are written as -1 unless set above, as the flow direction flag in field
            // 56 is for Right to Left and Left to Right.
            List<int> psaNegative1s = new List<int> { 33, 49, 50, 51, 52, 56, 57, 58, 60, 61, 65, 66, 67, 68, 69, 70, 74, 75 };
            // Only still-empty entries are replaced, so the 0 or 1 already written to field 56 by
            // the flow switch survives.
            psaNegative1s.ForEach(i => { if (psaStrings[i] == String.Empty) psaStrings[i] = "-1"; });
            return string.Join(",", psaStrings);
        }

        /// <summary>
        /// Applies one named value from a string. Numeric fields are parsed as whole numbers and
        /// multiplied by 100. Text that fails to parse leaves the current value untouched, and
        /// names with no case are ignored. merchDepth only applies to a Bar fitting.
        /// </summary>
        public void UpdateSpanner1Value(string fieldName, string fieldValue)
        {
            switch (fieldName)
            {
                case "X":
                    if (long.TryParse(fieldValue, out long outX))
                        X = outX * 100;
                    break;
                case "width":
                    if (long.TryParse(fieldValue, out long outW))
                        Width = outW * 100;
                    break;
                case "Y":
                    if (long.TryParse(fieldValue, out long outY))
                        Y = outY * 100;
                    break;
                case "height":
                    if (long.TryParse(fieldValue, out long outH))
                        Height = outH * 100;
                    break;
                case "depth":
                    if (long.TryParse(fieldValue, out long outD))
                        Depth = outD * 100;
                    break;
                case "edgeSeparation":
                    if (long.TryParse(fieldValue, out long outES))
                        edgeSeparation = outES * 100;
                    break;
                case "maxMerchHeight":
                    if (long.TryParse(fieldValue, out long outMMH))
                        maxMerchHeight = outMMH * 100;
                    break;
                case "merchDepth":
                    if (FittingType == "Bar")
                        if (long.TryParse(fieldValue, out long outMD))
                            MaxMerchDepth = outMD * 100;
                    break;
                case "fittingColour":
                    Colour = fieldValue;
                    break;
                case "fittingImage":
                    break;
                case "fittingStroke":
                    BorderColour = fieldValue;
                    break;
                case "flowDirection":
                    flow = fieldValue;
                    break;
                case "minSeparation":
                    if (long.TryParse(fieldValue, out long outMinSep))
                        minimumSeparation = outMinSep * 100;
                    break;
                case "merchStyle":
                    break;
                case "xHoleOffset":
                    if (long.TryParse(fieldValue, out long outxHO))
                        xHoleOffset = outxHO * 100;
                    break;
                case "yHoleOffset":
                    // On a shelf, a negative offset smaller in magnitude than Height is turned
                    // into a riser instead of a hole offset. For example, -5 against a Height of
                    // 2000 gives Height 1500 and riser 500.
                    if (long.TryParse(fieldValue, out long outyHO))
                        if (FittingType == "Shelf" && outyHO < 0 && -outyHO * 100 < Height)
                        {
                            Height += outyHO * 100;
                            riser = -outyHO * 100;
                        }
                        else
                            yHoleOffset = outyHO * 100;
                    break;
                case "x2HoleOffset":
                    if (long.TryParse(fieldValue, out long outxHO2))
                        x2HoleOffset = outxHO2 * 100;
                    break;
                case "y2HoleOffset":
                    if (long.TryParse(fieldValue, out long outyHO2))
                        y2HoleOffset = outyHO2 * 100;
                    break;
                case "xHoleSeparation":
                    if (long.TryParse(fieldValue, out long outxHS))
                        xHoleSeparation = outxHS * 100;
                    break;
                case "yHoleSeparation":
                    if (long.TryParse(fieldValue, out long outyHS))
                        yHoleSeparation = outyHS * 100;
                    break;
                case "x2HoleSeparation":
                    if (long.TryParse(fieldValue, out long outxHS2))
                        x2HoleSeparation = outxHS2 * 100;
                    break;
                case "y2HoleSeparation":
                    if (long.TryParse(fieldValue, out long outyHS2))
                        y2HoleSeparation = outyHS2 * 100;
                    break;
            }
        }

        /// <summary>
        /// Sort key is the position's distance from the fitting's left edge plus half the gap
        /// between the fitting's front and the position's front. With X=1000, psn.X=1300, Z=0,
        /// Depth=500, psn.Z=100 and psn.Depth=300, the key is 300+100/2=350.
        /// </summary>
        private double PositionSortValue(PositionObj psn)
        {
            return psn.X - X + Math.Abs(Z + Depth - psn.Z - psn.Depth) / 2d;
        }

        /// <summary>
        /// Adding through the ObservableCollection raises its collection-changed event for any
        /// listeners.
        /// </summary>
        private void AddPosition(PositionObj psn)
        {
            Positions.Add(psn);
        }

        /// <summary>
        /// An index outside 0..Count-1 throws ArgumentOutOfRangeException from the collection
        /// indexer.
        /// </summary>
        private PositionObj PositionAt(int index)
        {
            return Positions[index];
        }
    }
}
