using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    /// <summary>
    /// Facing types as the position code indexes them: -1 a front-on drawing, 0 the main
    /// facings, 1 the caps on top, 2 the side caps.
    /// </summary>
    public enum FacingTypes { FrontOn = -1, Facing = 0, Cap = 1, SideCap = 2 }

    /// <summary>
    /// Names for the facing type indices used by chests: the front block and the cap face that
    /// lies along the chest side.
    /// </summary>
    public static class Position
    {
        public static class FaceChestSide
        {
            public const int Front = 0;
            public const int CapFace = 2;
        }
    }

    // The stored state of a position: its parents, facings, orientations, merchandising styles
    // and the values the other pieces of PositionObj read.
    public partial class PositionObj
    {
        public int id;
        private FittingObj fitting;
        private ProductObj product;
        public HighlightValueObj highlight;
        public double tempDbl;
        public int clashIndex;

        private int linearFacings;
        private int verticalFacings;
        private int rearFacings;
        private int capLinearFacings;
        private int capVerticalFacings;
        private int capRearFacings;
        private int sideCapLinearFacings;
        private int sideCapVerticalFacings;
        private int sideCapRearFacings;
        private bool sideCapToRight;
        private int maxStack;
        private int maxCaps;
        private int maxBack;
        private string verticalFacingsLimit;

        // Orientation codes are side * 4 + quarter turns; sides follow the image keys:
        // 1 front, 2 right, 3 top, 4 bottom, 5 left, 6 back.
        private int orientation;
        private int capOrientation;
        private int sideCapOrientation;
        private string merchStyle;
        private string capMerchStyle;
        private string sideCapMerchStyle;
        private double squeezeFacing;
        private double squeezeCap;
        private double squeezeSideCap;

        // Item1 is the curve index of each facing along a curved shelf, Item2 its rear count.
        private List<Tuple<int, int>> curvedShelfFacings;

        private int rowX;
        private int rowY;
        private bool normalRow = true;

        public Dictionary<string, ImageBrush> SideBrushes;
        public Dictionary<string, MeshGeometry3D> SideGeometries;

        public FittingObj Fitting
        {
            get { return fitting; }
            set
            {
                fitting = value;
                if (value != null) { Planogram = value.Planogram; }
                NotifyPropertyChanged();
            }
        }
        public ProductObj Product
        {
            get { return product; }
            set { product = value; NotifyPropertyChanged(); }
        }
        public string MerchStyle
        {
            get { return merchStyle; }
            set
            {
                SetMerchStyle(value, true, "MerchStyle");
                NotifyPropertyChanged("MerchStyle");
            }
        }
        public int Orientation
        {
            get { return orientation; }
            set { orientation = value; NotifyPropertyChanged(); NotifyPropertyChanged("OrientationDescription"); NotifyPropertyChanged("TopFaceOrientation"); }
        }
        public int CapOrientation
        {
            get { return capOrientation; }
            set { capOrientation = value; NotifyPropertyChanged(); NotifyPropertyChanged("CapOrientationDescription"); }
        }
        public int SideCapOrientation
        {
            get { return sideCapOrientation; }
            set { sideCapOrientation = value; NotifyPropertyChanged(); NotifyPropertyChanged("SideCapOrientationDescription"); }
        }
        public string OrientationDescription { get { return DescribeOrientation(orientation); } }
        // The orientation seen from above, the index of the strip's top-face box.
        public int TopFaceOrientation { get { return TopOrientation(); } }
        public string CapOrientationDescription { get { return DescribeOrientation(capOrientation); } }
        public string SideCapOrientationDescription { get { return DescribeOrientation(sideCapOrientation); } }

        /// <summary>
        /// Pegboard hole column and row of the position, and whether it hangs on the primary
        /// hole grid (false: the second grid).
        /// </summary>
        public int RowX
        {
            get { return rowX; }
            set { rowX = value; NotifyPropertyChanged(); }
        }
        public int RowY
        {
            get { return rowY; }
            set { rowY = value; NotifyPropertyChanged(); }
        }
        public bool NormalRow
        {
            get { return normalRow; }
            set { normalRow = value; NotifyPropertyChanged(); }
        }

        public long Z2 { get { return Z + Depth; } }
        public long Y2 { get { return Y + Height; } }
        // The turn of a position standing on a display table, in degrees.
        public double Rotation { get { return AngleRight / 100.0; } }
        // The fitting's place, which pegboard ordering measures positions from.
        private long FittingY { get { return fitting.Y; } }
        private long FittingX { get { return fitting.X; } }
        /// <summary>
        /// In a chest, positions stand in tracks running across it, one track per depth; along
        /// a track they are ordered by X.
        /// </summary>
        public long LinearModeTrack { get { return Z; } }
        public long LinearModePosition { get { return X; } }
        /// <summary>
        /// Orientations a pallet's side caps may take: those that keep the same side up as the
        /// main facings, so the layers stay level.
        /// </summary>
        public List<int> PalletOrientations2
        {
            get
            {
                int top = TopSide(0);
                List<int> orientations = Enumerable.Range(4, 24).Where(o => TopSideOf(o) == top).ToList();
                return orientations.Count > 0 ? orientations : new List<int> { orientation };
            }
        }
        private static int TopSideOf(int o)
        {
            return sideNeighbours.TryGetValue(o / 4, out int[] n) ? n[(4 - o % 4) % 4] : 3;
        }
        public long SqueezedFacingWidth() { return SqueezedFacingWidth(0); }
        public long MaxSqueeze() { return MaxSqueeze(0); }
        public long FacingX(int facingTypeIndex) { return FacingX(facingTypeIndex, 0); }
        public long ChestFacingY(int facingTypeIndex) { return ChestFacingY(facingTypeIndex, 1); }
        public long FacingY(int facingTypeIndex, int yIndex, int zIndex) { return FacingY(facingTypeIndex, yIndex, zIndex, true); }

        /// <summary>
        /// The shape of the merchandised unit: the product's shape for the main facings' style.
        /// </summary>
        public string MerchandisedShapeID
        {
            get
            {
                if (product == null) { return string.Empty; }
                switch (merchStyle)
                {
                    case "Tray": return product.TrayShapeID;
                    case "Case": return product.CaseShapeID;
                    case "Other": return product.OtherShapeID;
                    default: return product.ShapeID;
                }
            }
        }

        /// <summary>
        /// Weekly unit movement of the product in this position's planogram, NaN when no sales
        /// are known. Days cover divides stock by this.
        /// </summary>
        public double Movement
        {
            get
            {
                if (product == null || Planogram == null) { return double.NaN; }
                return product.WeeklyMovement(Planogram);
            }
        }

        /// <summary>
        /// The linear space the facings take across the fitting, and the space one more facing
        /// needs.
        /// </summary>
        public double RequiredLinearSpace
        {
            get
            {
                long sep = fitting != null ? fitting.MinimumSeparation : 0;
                return FacingWidth((int)FacingTypes.Facing) * linearFacings + Math.Max(0, linearFacings - 1) * sep
                    + FacingWidth((int)FacingTypes.SideCap) * sideCapLinearFacings;
            }
        }
        public double MinimumLinearSpacePerFacing
        {
            get
            {
                long sep = fitting != null ? fitting.MinimumSeparation : 0;
                return FacingWidth((int)FacingTypes.Facing) + sep;
            }
        }

        /// <summary>
        /// Where the position stands: planogram, bay, fitting and index on the fitting.
        /// </summary>
        public string Location
        {
            get
            {
                string pln = Planogram != null ? Planogram.Name : string.Empty;
                return pln + " " + SpannerLanguage.Bay + " " + BayIndex.ToString(CultureInfo.InvariantCulture) + " "
                    + (fitting != null ? fitting.ID : string.Empty) + " " + ID;
            }
        }

        public int FacingTypeOrientation(int facingTypeIndex)
        {
            switch (facingTypeIndex)
            {
                case 1: return capOrientation;
                case 2: return sideCapOrientation;
                default: return orientation;
            }
        }
        public int FacingTypeOrientation(string propertyName)
        {
            switch (propertyName)
            {
                case "CapOrientation":
                case "Cap Orientation": return capOrientation;
                case "SideCapOrientation":
                case "Side Cap Orientation": return sideCapOrientation;
                default: return orientation;
            }
        }
        public string FacingTypeMerchStyle(int facingTypeIndex)
        {
            switch (facingTypeIndex)
            {
                case 1: return capMerchStyle;
                case 2: return sideCapMerchStyle;
                default: return merchStyle;
            }
        }
        public string ExistingMerchStyle(string whichMerchStyle)
        {
            switch (whichMerchStyle)
            {
                case "CapMerchStyle": return capMerchStyle;
                case "SideCapMerchStyle": return sideCapMerchStyle;
                default: return merchStyle;
            }
        }
        /// <summary>
        /// The nest (overlap) of stacked units of a facing type, from the product's nest value
        /// along the side that stands upright.
        /// </summary>
        public long FacingTypeNest(int facingTypeIndex)
        {
            if (product == null) { return 0; }
            int top = TopSide(facingTypeIndex);
            switch (top)
            {
                case 1:
                case 6: return product.NestDepth;
                case 2:
                case 5: return product.NestWidth;
                default: return product.NestHeight;
            }
        }
        public long FacingTypeNest()
        {
            return FacingTypeNest(0);
        }
        /// <summary>
        /// Index of a merchandising style: 0 unit, 1 tray, 2 case, 3 other.
        /// </summary>
        public int MerchStyleIndex(string style)
        {
            switch (style)
            {
                case "Tray": return 1;
                case "Case": return 2;
                case "Other": return 3;
                default: return 0;
            }
        }
        public bool NewStyleHasDimensions(string style)
        {
            if (product == null) { return false; }
            switch (style)
            {
                case "Unit": return product.HasUnitDimensions;
                case "Tray": return product.HasTrayDimensions;
                case "Case": return product.HasCaseDimensions;
                case "Other": return product.HasOtherDimensions;
                default: return false;
            }
        }
        public DoingObj MerchandisingStyleDoing(string newValue, string whichMerchStyle)
        {
            return new DoingObj(Planogram.Doc)
            {
                doingAction = "Change Merchandising Style",
                doingReference = whichMerchStyle,
                targetObject = this,
                referenceObject1 = ExistingMerchStyle(whichMerchStyle),
                referenceObject2 = newValue
            };
        }

        // Cube sides seen from each front side, in the order top, right, bottom, left, with no
        // turn.
        private static readonly Dictionary<int, int[]> sideNeighbours = new Dictionary<int, int[]>
        {
            { 1, new[] { 3, 2, 4, 5 } },
            { 2, new[] { 3, 6, 4, 1 } },
            { 3, new[] { 6, 2, 1, 5 } },
            { 4, new[] { 1, 2, 6, 5 } },
            { 5, new[] { 3, 1, 4, 6 } },
            { 6, new[] { 3, 5, 4, 2 } },
        };
        public int FrontSide(int facingTypeIndex)
        {
            return FacingTypeOrientation(facingTypeIndex) / 4;
        }
        public int TopSide(int facingTypeIndex)
        {
            int o = FacingTypeOrientation(facingTypeIndex);
            if (!sideNeighbours.TryGetValue(o / 4, out int[] n)) { return 3; }
            return n[(4 - o % 4) % 4];
        }
        public int LeftSide(int facingTypeIndex)
        {
            int o = FacingTypeOrientation(facingTypeIndex);
            if (!sideNeighbours.TryGetValue(o / 4, out int[] n)) { return 5; }
            return n[(7 - o % 4) % 4];
        }
        public string DescribeOrientation(int ori)
        {
            string side;
            switch (ori / 4)
            {
                case 1: side = SpannerLanguage.Front; break;
                case 2: side = SpannerLanguage.Right; break;
                case 3: side = SpannerLanguage.Top; break;
                case 4: side = SpannerLanguage.Bottom; break;
                case 5: side = SpannerLanguage.Left; break;
                case 6: side = SpannerLanguage.Back; break;
                default: side = string.Empty; break;
            }
            return side + " " + ((ori % 4) * 90).ToString(CultureInfo.InvariantCulture) + "°";
        }
        public DoingObj SetAnOrientation(string propertyName, int newIndex)
        {
            switch (propertyName)
            {
                case "CapOrientation":
                case "Cap Orientation": return SetCapOrientation(newIndex);
                case "SideCapOrientation":
                case "Side Cap Orientation": return SetSideCapOrientation(newIndex);
                default: return SetOrientation(newIndex);
            }
        }
        public DoingObj SetOrientation(int newIndex)
        {
            return OrientationDoing("Orientation", orientation, newIndex);
        }
        public DoingObj SetCapOrientation(int newIndex)
        {
            return OrientationDoing("Cap Orientation", capOrientation, newIndex);
        }
        public DoingObj SetSideCapOrientation(int newIndex)
        {
            return OrientationDoing("Side Cap Orientation", sideCapOrientation, newIndex);
        }
        private DoingObj OrientationDoing(string reference, int from, int to)
        {
            return new DoingObj(Planogram.Doc) { doingAction = "Change Orientation", doingReference = reference, index1 = from, index2 = to, targetObject = this };
        }
        public DoingObj XFromFittingLeftChange(long newValue)
        {
            return new DoingObj(Planogram.Doc) { doingAction = "Change Position", doingReference = "X", long1 = X, long2 = fitting.X + newValue, targetObject = this };
        }
        public DoingObj ZFromFittingFrontChange(long newValue)
        {
            return new DoingObj(Planogram.Doc) { doingAction = "Change Position", doingReference = "Z", long1 = Z, long2 = fitting.Z + newValue, targetObject = this };
        }
        /// <summary>
        /// Keeps one front-on drawing for each facing type that has facings, plus the label over
        /// the position, sized to the current layout and showing the product's images.
        /// </summary>
        public void UpdateFrontOnDrawings()
        {
            if (frontOnDrawings == null) { return; }
            bool added = false;
            int[][] blocks = { new[] { 0, linearFacings * verticalFacings }, new[] { 1, capLinearFacings * capVerticalFacings }, new[] { 2, sideCapLinearFacings * sideCapVerticalFacings } };
            foreach (int[] block in blocks)
            {
                FrontOnDrawingObj drawing = frontOnDrawings.FirstOrDefault(fn => fn != null && fn.facingType == block[0] && fn.side == 1);
                if (block[1] > 0 && drawing == null)
                {
                    frontOnDrawings.Add(new FrontOnDrawingObj(this, 1, block[0]));
                    added = true;
                }
                else if (block[1] <= 0 && drawing != null)
                {
                    drawing.RemoveFromPlanogram();
                    frontOnDrawings.Remove(drawing);
                }
            }
            if (!frontOnDrawings.Any(fn => fn != null && fn.facingType == -1 && fn.side >= 0))
            {
                frontOnDrawings.Add(new FrontOnDrawingObj(this));
                added = true;
            }
            if (added && product != null)
            {
                foreach (string imageKey in product.Images.Keys.ToList())
                {
                    ProductImageUpdated(imageKey);
                }
            }
            bool onPlan = fitting != null && Planogram != null && Planogram.Fittings.Contains(fitting) && fitting.Positions.Contains(this);
            foreach (FrontOnDrawingObj d in NonNullDrawings.ToList())
            {
                d.UpdateHeightWidthXY();
                d.UpdatePositionImage(true);
                if (onPlan) { d.AddToPlanogram(); }
            }
        }
        /// <summary>
        /// Sets the facings a PSA position record gives: main facings across, up and back; side
        /// caps with their orientation and side (left when sideCapLeft); caps on top with their
        /// orientation; and the most units stacked.
        /// </summary>
        public void SetFacingsFromPSA(int wide, int high, int deep, int sideCapWide, int sideCapOrientationValue, bool sideCapLeft, int capHigh, int capOrientationValue, int stack)
        {
            linearFacings = wide;
            verticalFacings = high;
            rearFacings = deep;
            sideCapLinearFacings = Math.Max(0, sideCapWide);
            sideCapVerticalFacings = sideCapLinearFacings > 0 ? high : 0;
            sideCapRearFacings = sideCapLinearFacings > 0 ? deep : 0;
            sideCapOrientation = sideCapOrientationValue;
            sideCapToRight = !sideCapLeft;
            capVerticalFacings = Math.Max(0, capHigh);
            capLinearFacings = capVerticalFacings > 0 ? wide : 0;
            capRearFacings = capVerticalFacings > 0 ? deep : 0;
            capOrientation = capOrientationValue;
            maxStack = Math.Max(0, stack);
        }
        #region Chest editor
        // Values the chest position editor shows: unit sizes in the user's units, the free space
        // around the position in its chest, and which controls apply (true shows them).
        private double UserUnits(long value)
        {
            double multiplier = Planogram?.Doc?.App != null ? Planogram.Doc.App.LinearMultiplier : 1000d;
            return value / multiplier;
        }
        private string Measurement(long value)
        {
            return Planogram?.Doc?.App != null ? Planogram.Doc.App.SpannerMeasurementToPhysicalMeasurement(value) : (value / 1000.0).ToString(CultureInfo.InvariantCulture);
        }
        public double ItemWidth => UserUnits(FacingWidth(0));
        public double ItemHeight => UserUnits(FacingHeight(0));
        public double ItemHorizLength => UserUnits(FacingDepth(0));
        public double ItemCapHeight => UserUnits(FacingHeight(2));
        public bool MaxStackHide => verticalFacings > 0;
        public bool MaxBackHide => rearFacings > 0;
        public bool MaxCapsHide => sideCapLinearFacings > 0;
        public bool CapOrientHide => sideCapLinearFacings > 0;
        public bool SideCapLinearFacingsHide => fitting != null && fitting.FittingType == "Chest";
        public bool MerchStyleHide => product != null && new[] { product.HasUnitDimensions, product.HasTrayDimensions, product.HasCaseDimensions, product.HasOtherDimensions }.Count(b => b) > 1;
        public bool OrientationHide => merchStyle == "Unit";
        public bool PackDepthHide => merchStyle != "Unit";
        public bool PackHeightHide => merchStyle != "Unit";
        public string StockCoverDays => DaysCover1DP;
        // A chest's inside runs from its back wall to its front wall (front at the chest's depth).
        public string GapToBack => fitting == null ? string.Empty : Measurement(Math.Max(0, Z - fitting.Z - fitting.BackWall));
        public string GapToFront => fitting == null ? string.Empty : Measurement(Math.Max(0, fitting.Z + fitting.Depth - fitting.FrontWall - (Z + Depth)));
        /// <summary>
        /// True when the positions in the same track leave width free between the chest's walls.
        /// </summary>
        public bool HasHorizontalGap
        {
            get
            {
                if (fitting == null) { return false; }
                long used = fitting.Positions.Where(p => p.Z < Z + Depth && p.Z + p.Depth > Z).Sum(p => p.Width);
                return fitting.Width - fitting.LeftWall - fitting.RightWall - used > 0;
            }
        }
        public bool HasVerticalGap => fitting != null && fitting.Height - fitting.FloorHeight > Height;
        #endregion

        public object LogicalFixtureData(List<int> classificationIndices)
        {
            return new
            {
                positionid = ID,
                productid = product?.ID,
                name = product?.Name,
                xfacing = (X / 1000.0).ToString(CultureInfo.InvariantCulture),
                yfacing = (Y / 1000.0).ToString(CultureInfo.InvariantCulture),
                width = (Width / 1000.0).ToString(CultureInfo.InvariantCulture),
                height = (Height / 1000.0).ToString(CultureInfo.InvariantCulture),
                depth = (Depth / 1000.0).ToString(CultureInfo.InvariantCulture),
                facings = linearFacings,
                vertical_facings = verticalFacings,
                rear_facings = rearFacings,
                merch_style = merchStyle,
                classifications = classificationIndices == null || product == null ? new List<string>()
                    : classificationIndices.Where(i => i >= 0 && i < product.Classifications.Count).Select(i => product.Classifications[i]).ToList()
            };
        }
    }
}
