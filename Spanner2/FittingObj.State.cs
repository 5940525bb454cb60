/*
 * Keeps a fitting's settings and turns each edit into a layout or drawing update. Most setters
 * ignore out-of-range input, store the value and then call Merchandise(true) to lay the positions
 * out again, or UpdateDrawings when only the look changes; every setter raises its change notice
 * whether or not the value was taken. The AddUndo methods either hand a DoingObj to AddAndDo, or
 * apply the setter first and record the undo only if the value took. The read-only figures (bay
 * and fitting index, notch, free height above) scan Planogram.Fittings and the bay, and fall back
 * to 0, -1 or empty text when the fitting has no planogram or bay.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    // The stored state of a fitting: its type, walls, hole grids, merchandising limits and the
    // values derived from them that the other pieces of FittingObj read. ChangeDimensionAddUndo
    // finds these fields by name (lower-case first letter of the property).
    public partial class FittingObj
    {
        public int id;
        /// <summary>
        /// The setter compares this text with "Pegboard" and "Pegboard Multi" to decide whether to
        /// build the pegboard image.
        /// </summary>
        private string fittingType = "Shelf";
        public ObservableCollection<PositionObj> Positions { get; set; }
        public List<ThreeDModelObj> positionModels;
        public BitmapSource pegboardImage;
        private string makingFullPegboardImage;
        private int unitsStock;

        public long edgeSeparation;
        public long minimumSeparation;
        public long minimumFacingWidth;
        public long backSeparation;
        public long zOffset;
        public long yOffset;
        public long xHoleOffset;
        public long xHoleSeparation;
        public long yHoleOffset;
        public long yHoleSeparation;
        public long x2HoleOffset;
        public long x2HoleSeparation;
        public long y2HoleOffset;
        public long y2HoleSeparation;
        public long maxMerchDepth;
        public long maxMerchHeight;
        public long floorHeight;
        public long leftWall;
        public long rightWall;
        public long frontWall;
        public long backWall;
        public long armDepth;
        public long riser;
        public long frontLeftRadius;
        public long frontRightRadius;
        public long backLeftRadius;
        public long backRightRadius;
        public long legOffset;
        public long spreadFacingsGap;
        public long spreadEvenGapBetweenPositions;
        /// <summary>
        /// Starts at the top of PositionCover's range, so PositionCoverPercent reads 100 until it
        /// is changed.
        /// </summary>
        private int positionCover = 10000;

        public string flow;
        public string zFlow;
        public string riserColour;
        public string riserBorderColour;
        public string legDisplay;
        public bool excludeProductReport;

        // Angles in hundredths of a degree; a merchandise angle of 9000 stands products upright.
        public int merchandiseAngle;
        /// <summary>
        /// Measured from upright: (9000 - angle). An angle of 9000 gives 0 radians (sin 0, cos 1);
        /// an angle of 0 gives π/2.
        /// </summary>
        public double merchandiseAngleRadians;
        public double sinMerchandiseAngle;
        public double cosMerchandiseAngle;
        public int armAngle;
        public double sinArmAngle;
        /// <summary>
        /// Starts at 1 so that, with sinArmAngle's default of 0, the pair matches armAngle 0 before
        /// ArmAngle is ever assigned.
        /// </summary>
        public double cosArmAngle = 1;

        public string FittingType
        {
            get { return fittingType; }
            set
            {
                // There is no same-value check, so assigning the current type still renotifies,
                // relabels and rebuilds any pegboard image.
                fittingType = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged("Description");
                SetLabel();
                if ((value == "Pegboard" || value == "Pegboard Multi") && Planogram != null)
                {
                    CreateFullPegboardImage();
                }
            }
        }
        /// <summary>
        /// The height of the fitting's top surface, where its products stand. A fitting angled
        /// downward reaches up from Y by the cosine of the angle times its height.
        /// </summary>
        public long TopOfFitting
        {
            get
            {
                // A zero angle skips the trigonometry. Otherwise, with AngleDown 4500 (45°) and
                // Height 100, cos gives 70.71, which Convert.ToInt64 rounds to 71, so the top is Y
                // + 71.
                if (AngleDown == 0) { return Y + Height; }
                return Y + Convert.ToInt64(Math.Cos(AngleDown * Math.PI / 18000.0) * Height);
            }
            set
            {
                // Moves Y by the difference, so the top lands on the new value while height and
                // angle stay. Example: Y 1000, Height 300, flat: the top is 1300; setting 1500
                // adds 200, giving Y 1200.
                Y += value - TopOfFitting;
                NotifyPropertyChanged();
            }
        }
        public void ChangeTopOfFittingAddUndo(long newValue)
        {
            // Nothing happens without a planogram. AddAndDo both makes the change and records it,
            // with long1 the old top and long2 the new one.
            if (TopOfFitting != newValue && Planogram != null)
            {
                Planogram.Doc.AddAndDo(new DoingObj(Planogram.Doc) { doingAction = "Change Position", doingReference = "TopOfFitting", long1 = TopOfFitting, long2 = newValue, targetObject = this });
            }
        }
        public long MaxMerchHeight
        {
            get { return maxMerchHeight; }
            set
            {
                // Negative or unchanged values are ignored. The notice is still raised, so
                // bindings read back the value that was kept.
                if (value >= 0 && maxMerchHeight != value)
                {
                    maxMerchHeight = value;
                    Merchandise(true);
                }
                NotifyPropertyChanged();
            }
        }
        public long MaxMerchDepth
        {
            get { return maxMerchDepth; }
            set
            {
                if (value >= 0 && maxMerchDepth != value)
                {
                    maxMerchDepth = value;
                    Merchandise(true);
                }
                NotifyPropertyChanged();
            }
        }
        public long FloorHeight
        {
            get { return floorHeight; }
            set
            {
                if (value >= 0 && floorHeight != value)
                {
                    floorHeight = value;
                    Merchandise(true);
                }
                NotifyPropertyChanged();
            }
        }
        public long LeftWall
        {
            get { return leftWall; }
            // The walls and ArmDepth follow the MaxMerchHeight rule: only a changed, non-negative
            // value is stored and re-merchandised.
            set { if (value >= 0 && leftWall != value) { leftWall = value; Merchandise(true); } NotifyPropertyChanged(); }
        }
        public long RightWall
        {
            get { return rightWall; }
            set { if (value >= 0 && rightWall != value) { rightWall = value; Merchandise(true); } NotifyPropertyChanged(); }
        }
        public long FrontWall
        {
            get { return frontWall; }
            set { if (value >= 0 && frontWall != value) { frontWall = value; Merchandise(true); } NotifyPropertyChanged(); }
        }
        public long BackWall
        {
            get { return backWall; }
            set { if (value >= 0 && backWall != value) { backWall = value; Merchandise(true); } NotifyPropertyChanged(); }
        }
        public long ArmDepth
        {
            get { return armDepth; }
            set { if (value >= 0 && armDepth != value) { armDepth = value; Merchandise(true); } NotifyPropertyChanged(); }
        }
        public long Riser
        {
            get { return riser; }
            // A riser changes only how the fitting is drawn, so it redraws and does not lay
            // positions out again.
            set { if (value >= 0 && riser != value) { riser = value; UpdateDrawings(); } NotifyPropertyChanged(); }
        }
        public long FrontLeftRadius
        {
            get { return frontLeftRadius; }
            set
            {
                // The radius may not exceed either side. With Width 1200 and Depth 400, only 0 to
                // 400 is taken. An equal value still redraws.
                if (value >= 0 && value <= Depth && value <= Width)
                {
                    frontLeftRadius = value;
                    UpdateDrawings();
                }
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// The share of a display table's top that positions may cover, in ten-thousandths
        /// (5000 to 10000).
        /// </summary>
        public int PositionCover
        {
            get { return positionCover; }
            set
            {
                // Out-of-range or unchanged values are dropped. For example, 7500 lets positions
                // cover three quarters of the top.
                if (value >= 5000 && value <= 10000 && positionCover != value)
                {
                    positionCover = value;
                    Merchandise(true);
                }
                NotifyPropertyChanged();
            }
        }
        public int MerchandiseAngle
        {
            get { return merchandiseAngle; }
            set
            {
                // Both ends are inclusive and there is no same-value check, so re-assigning an
                // angle lays the fitting out again. Example: 4500 gives (9000 - 4500)·π/18000 =
                // π/4.
                if (value >= 0 && value <= 18000)
                {
                    merchandiseAngle = value;
                    merchandiseAngleRadians = (9000 - value) * Math.PI / 18000.0;
                    sinMerchandiseAngle = Math.Sin(merchandiseAngleRadians);
                    cosMerchandiseAngle = Math.Cos(merchandiseAngleRadians);
                    Merchandise(true);
                }
                NotifyPropertyChanged();
            }
        }
        public double PositionCoverPercent
        {
            get { return positionCover / 100.0; }
            // Example: 75.5 becomes 7550. A value below 50 or above 100 gives a number that
            // PositionCover rejects, so the cover stays as it was.
            set { PositionCover = Convert.ToInt32(value * 100); NotifyPropertyChanged(); }
        }
        public long SpreadFacingsGap { get { return spreadFacingsGap; } }
        public void ChangeMerchandiseAngleAddUndo(int newValue)
        {
            if (Planogram != null && merchandiseAngle != newValue)
            {
                // The old value is captured before the setter runs. Because the setter has already
                // made the change, AddUndo only records it, and does so only when the setter
                // accepted newValue. AngleRight goes into referenceObject3.
                DoingObj doingObj = new DoingObj(Planogram.Doc) { doingAction = "Change Angle", referenceObject1 = merchandiseAngle, referenceObject2 = newValue, referenceObject3 = AngleRight, targetObject = this, doingReference = "Merchandising Angle" };
                MerchandiseAngle = newValue;
                if (merchandiseAngle == newValue) { Planogram.Doc.AddUndo(doingObj); }
            }
        }
        public int ArmAngle
        {
            get { return armAngle; }
            set
            {
                // The bounds are exclusive: -8999 to 8999 is accepted, and ±9000 is ignored.
                if (value > -9000 && value < 9000)
                {
                    armAngle = value;
                    sinArmAngle = Math.Sin(value * Math.PI / 18000.0);
                    cosArmAngle = Math.Cos(value * Math.PI / 18000.0);
                    Merchandise(true);
                }
                NotifyPropertyChanged();
            }
        }
        public void ChangeArmAngleAddUndo(int newValue)
        {
            if (Planogram != null && armAngle != newValue)
            {
                DoingObj doingObj = new DoingObj(Planogram.Doc) { doingAction = "Change Angle", referenceObject1 = armAngle, referenceObject2 = newValue, referenceObject3 = AngleRight, targetObject = this, doingReference = "Arm Angle" };
                ArmAngle = newValue;
                if (armAngle == newValue) { Planogram.Doc.AddUndo(doingObj); }
            }
        }
        /// <summary>
        /// The fitting's slope in degrees.
        /// </summary>
        public double Angle { get { return AngleDown / 100.0; } }
        public string Name { get { return Description; } }
        public int BayIndex
        {
            get
            {
                if (Planogram == null || Planogram.Bays.Count == 0) { return 0; }
                // 1-based. If Bay() is not in Bays, IndexOf gives -1, so the result is 0.
                return Planogram.Bays.IndexOf(Bay()) + 1;
            }
        }
        /// <summary>
        /// 1-based number of the fitting in its bay, counted from the top.
        /// </summary>
        public int FittingIndex
        {
            get
            {
                BayObj bay = Planogram == null ? null : Bay();
                if (bay == null) { return 0; }
                // The highest top comes first and equal tops are taken left to right. A fitting
                // missing from EnclosedFittings gets 0.
                return bay.EnclosedFittings().OrderByDescending(ft => ft.TopOfFitting).ThenBy(ft => ft.X).ToList().IndexOf(this) + 1;
            }
        }
        /// <summary>
        /// The bay notch the fitting's top sits on, or -1 when it sits between notches or has
        /// no bay.
        /// </summary>
        public int NotchIndex
        {
            get
            {
                BayObj bay = Planogram == null ? null : Bay();
                if (bay == null || bay.NotchSeparation <= 0) { return -1; }
                // The check treats notch i as lying at NotchOffset + (i-1)·NotchSeparation.
                // Example: offset 50, separation 25 and a top of 150 give 5 if NearestNotch
                // returns 5. A top of 160 gives -1.
                int i = bay.NearestNotch(TopOfFitting);
                return bay.NotchOffset + Convert.ToInt64(i - 1) * bay.NotchSeparation == TopOfFitting ? i : -1;
            }
        }
        // Heights of the fitting's front as the front-on view draws it.
        public long FrontBottomOfFittingY { get { return Math.Min(Y, TopOfFitting); } }
        /// <summary>
        /// Min and Max keep the bottom no higher than the top, whichever side of Y the angle puts
        /// TopOfFitting.
        /// </summary>
        public long FrontTopOfFittingY { get { return Math.Max(Y, TopOfFitting); } }
        public long FrontTopMerchOfFittingY { get { return FrontTopOfFittingY + FrontMerchandisableHeight; } }
        /// <summary>
        /// The height products may take above the fitting: its maximum merchandising height,
        /// else the free space up to the next fitting above, else up to the bay's top.
        /// </summary>
        public long FrontMerchandisableHeight
        {
            get
            {
                if (maxMerchHeight > 0) { return maxMerchHeight; }
                long top = TopOfFitting;
                long limit = long.MaxValue;
                if (Planogram != null)
                {
                    // A fitting counts as above when it overlaps this one's width strictly and
                    // starts at or above the top. The lowest such start is the limit. Example: top
                    // 1300 and a shelf above at Y 1650 give 350. With no such fitting and no bay,
                    // the result is 0.
                    var above = Planogram.Fittings.Where(ft => ft != this && ft.X < X2 && ft.X2 > X && ft.Y >= top);
                    if (above.Any()) { limit = above.Min(ft => ft.Y); }
                    else if (Bay() is BayObj bay) { limit = bay.Y + bay.Height; }
                }
                return limit == long.MaxValue ? 0 : Math.Max(0, limit - top);
            }
        }
        /// <summary>
        /// The free height above the fitting up to the next fitting above it, as text; empty
        /// when nothing lies above.
        /// </summary>
        public string GapAbove
        {
            get
            {
                if (Planogram == null) { return string.Empty; }
                long top = TopOfFitting;
                // Uses the same overlap test as FrontMerchandisableHeight but ignores
                // maxMerchHeight and the bay's top, so it stays empty when nothing lies above.
                var above = Planogram.Fittings.Where(ft => ft != this && ft.X < X2 && ft.X2 > X && ft.Y >= top).ToList();
                if (above.Count == 0) { return string.Empty; }
                return Planogram.Doc.App.SpannerMeasurementToPhysicalMeasurement(above.Min(ft => ft.Y) - top);
            }
        }
        /// <summary>
        /// A code that matches the same fitting across two planograms: type, place and size.
        /// </summary>
        public string MatchCode()
        {
            // Uses TopOfFitting rather than Y and formats in the invariant culture, so the code
            // does not depend on the machine's number format.
            return string.Join("|", fittingType, X.ToString(CultureInfo.InvariantCulture), TopOfFitting.ToString(CultureInfo.InvariantCulture),
                Width.ToString(CultureInfo.InvariantCulture), Depth.ToString(CultureInfo.InvariantCulture));
        }
        public DoingObj ChangePegboardTypeDoing(string newType)
        {
            // Returns null without a planogram or when the type is unchanged, and
            // ChangePegboardType then does nothing.
            if (Planogram == null || newType == fittingType) { return null; }
            // The undo record names the current type first and the new type second, as
            // DoingObj.ChangePegboardType reads them.
            return new DoingObj(Planogram.Doc) { doingAction = "Change Pegboard Type", referenceObject1 = fittingType, referenceObject2 = newType, targetObject = this };
        }
        public void ChangePegboardType(string newType)
        {
            DoingObj doing = ChangePegboardTypeDoing(newType);
            if (doing != null) { Planogram.Doc.AddAndDo(doing); }
        }
            public new void ImageContextPropertyChanged(string imageContext)
        {
            // Turns the context name into an image index and hands it to the int overload.
            ImageContextPropertyChanged(ImagesDictionaryIndex(imageContext));
        }
        public new void ImageContextPropertyChanged(int indx)
        {
            // Index 0 is the riser side, then front, right, top, bottom, left and back. An index
            // outside these still raises the Images notice and refreshes the front-on image
            // sources.
            string[] names = { "RiserSideImage", "FrontSideImage", "RightSideImage", "TopSideImage", "BottomSideImage", "LeftSideImage", "BackSideImage" };
            NotifyPropertyChanged("Images");
            if (indx >= 0 && indx < names.Length) { NotifyPropertyChanged(names[indx]); }
            UpdateFrontOnImageSources();
            // The face image sources are refreshed only when the fitting belongs to a planogram.
            if (Planogram != null) { UpdateFaceImageSources(); }
        }
        /// <summary>
        /// Lays the fitting's positions out again.
        /// </summary>
        public void ReMerch()
        {
            Merchandise(true);
        }
    }
}
