using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    /// <summary>
    /// A bay of a planogram: an upright backboard (Height by Width, Thickness deep, behind Z 0)
    /// standing on a base (BaseHeight high, Depth deep, in front of Z 0). Bays stand side by side
    /// from X 0 in the order of the planogram's Bays. Fittings hang on its notches, which start
    /// NotchOffset above the floor and repeat every NotchSeparation. Front-on drawing slot 1 and
    /// 3-D yIndex 1 are the upright; slot 0 and yIndex 0 are the base.
    /// </summary>
    public class BayObj : PhysicalObj, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        public int id;
        // Field names follow the properties so ChangeDimensionAddUndo finds them.
        private long notchSeparation;
        private long notchOffset;
        private long baseHeight;
        private long thickness;
        private string baseColour;
        private string baseBorderColour;
        public Dictionary<int, BitmapSource> Images { get; set; }

        public BayObj(PlanogramObj planogram)
        {
            id = MainWindow.SharedApp.bayID++;
            typeIndex = TypeIndexBay;
            // Slot 0 is the base and slot 1 is the upright; the other slots stay null here.
            frontOnDrawings = new List<FrontOnDrawingObj> { null, null, null, null, null };
            threeDFaces = new List<List<ThreeDFaceObj>>();
            threeDModels = new List<ThreeDModelObj>();
            Images = new Dictionary<int, BitmapSource>();
            Planogram = planogram;
            Colour = "LightGray";
            BorderColour = "DimGray";
            baseColour = "Gray";
            baseBorderColour = "DimGray";
            BorderThickness = 5000;
            thickness = 20000;
            baseHeight = 150000;
            notchOffset = 200000;
            notchSeparation = 25000;
            Set_height(2000000);
            Set_width(1000000);
            Set_depth(500000);
            encapsulate = new EncapsulateObj(this);
            // A new bay goes to the right of the last bay.
            Set_x(planogram != null && planogram.Bays.Count > 0 ? planogram.Bays.Last().X2 : 0);
            SetLabel();
        }

        public new string ID => "B" + id.ToString(CultureInfo.InvariantCulture);
        public string Name => SpannerLanguage.Bay + " " + BayIndex.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// 1-based place of the bay from the left; 0 when it is not on a planogram.
        /// </summary>
        public int BayIndex => Planogram == null ? 0 : Planogram.Bays.IndexOf(this) + 1;

        public long NotchSeparation
        {
            get { return notchSeparation; }
            // Rejected values still notify, so bindings show the value that was kept.
            set { if (value > 0) { notchSeparation = value; } NotifyPropertyChanged(); }
        }
        public long NotchOffset
        {
            get { return notchOffset; }
            set { if (value >= 0) { notchOffset = value; } NotifyPropertyChanged(); }
        }
        public long BaseHeight
        {
            get { return baseHeight; }
            set
            {
                // The base may not be taller than the bay. An equal value skips the redraw.
                if (value >= 0 && value <= Height && value != baseHeight)
                {
                    baseHeight = value;
                    UpdateDrawings(0, "Height");
                    UpdateFacePoints(0);
                    UpdateFaceBrushes(0);
                    // The icon height depends on BaseHeight, so it is refreshed here.
                    NotifyPropertyChanged("BaseIconHeight");
                }
                // This is raised even for rejected values, so bound controls fall back to the kept
                // value.
                NotifyPropertyChanged();
            }
        }
        public long Thickness
        {
            get { return thickness; }
            set
            {
                if (value >= 0 && value != thickness)
                {
                    thickness = value;
                    UpdateFacePoints(1);
                    UpdateFaceBrushes(1);
                }
                NotifyPropertyChanged();
            }
        }
        public string BaseColour
        {
            get { return baseColour; }
            set
            {
                string oldVal = baseColour;
                baseColour = value;
                // The field is set before the check, and oldVal is kept for the undo record.
                if (value != oldVal)
                {
                    // Side 0 drawings are the base.
                    foreach (FrontOnDrawingObj fd in NonNullDrawings.Where(fn => fn.side == 0)) { fd.Colour = value; }
                    UpdateFaceBrushes(0);
                    AddColourUndo(oldVal, value, "Base Colour");
                }
                NotifyPropertyChanged();
            }
        }
        public string BaseBorderColour
        {
            get { return baseBorderColour; }
            set
            {
                string oldVal = baseBorderColour;
                baseBorderColour = value;
                if (value != oldVal)
                {
                    foreach (FrontOnDrawingObj fd in NonNullDrawings.Where(fn => fn.side == 0)) { fd.BorderColour = value; }
                    UpdateFaceBrushes(0);
                    AddColourUndo(oldVal, value, "Base Border Colour");
                }
                NotifyPropertyChanged();
            }
        }
        // A change made in the colour picker is recorded for undo, as fittings' riser colours are.
        private void AddColourUndo(string oldVal, string newVal, string reference)
        {
            // Only picker edits are recorded, and the flag is cleared so one picker change makes
            // one undo entry.
            if (Planogram != null && Planogram.editting == "ColourPicker")
            {
                Planogram.Doc.AddUndo(new DoingObj(Planogram.Doc) { doingAction = "Change Colour", referenceObject1 = oldVal, referenceObject2 = newVal, targetObject = this, doingReference = reference });
                Planogram.editting = string.Empty;
            }
        }

        // Sizes of the bay icon in the bay lists, in pixels, scaled so the tallest bay is 60.
        public double BayIconHeight => Planogram == null || Planogram.Bays.Count == 0 ? 60 : 60.0 * Height / Math.Max(1, Planogram.Bays.Max(b => b.Height));
        /// <summary>
        /// Default bay: 60 × 150000 / 2000000 = 4.5 pixels.
        /// </summary>
        public double BaseIconHeight => Height == 0 ? 0 : BayIconHeight * BaseHeight / Height;
        public double BayIconWidth => Height == 0 ? 0 : BayIconHeight * Width / Height;

        /// <summary>
        /// Puts the bay straight after the bay to its left, or at 0 when it is the first.
        /// </summary>
        public void ResetX()
        {
            if (Planogram == null) { return; }
            int index = Planogram.Bays.IndexOf(this);
            // Bays are kept edge to edge with no gaps.
            long newX = index > 0 ? Planogram.Bays[index - 1].X2 : 0;
            // X is only set when it differs, so an unchanged bay raises no change handling.
            if (X != newX) { X = newX; }
        }
        /// <summary>
        /// Fittings that belong to this bay (their Bay() is this one).
        /// </summary>
        public List<FittingObj> EnclosedFittings()
        {
            if (Planogram == null) { return new List<FittingObj>(); }
            return Planogram.Fittings.Where(ft => ft.Bay() == this).ToList();
        }
        public int EnclosedFittingsCount => EnclosedFittings().Count;
        /// <summary>
        /// Fittings that reach over any part of the bay's width.
        /// </summary>
        public List<FittingObj> OverlappingFittings()
        {
            if (Planogram == null) { return new List<FittingObj>(); }
            // Strict comparisons mean a fitting that only touches the bay's edge does not overlap
            // it.
            return Planogram.Fittings.Where(ft => ft.X < X2 && ft.X2 > X).ToList();
        }
        /// <summary>
        /// The 1-based notch nearest a height; notch i is at NotchOffset + (i - 1) ×
        /// NotchSeparation.
        /// </summary>
        public int NearestNotch(long y)
        {
            // This keeps the division off zero, since the field can be reached without going
            // through the setter.
            if (notchSeparation <= 0) { return 1; }
            // Example with the defaults (offset 200000, separation 25000): y 260000 gives 60000 /
            // 25000 = 2.4, which rounds to 2, so notch 3. Heights below the offset clamp to notch
            // 1. Math.Round sends midpoints to the even number, so 2.5 becomes 2.
            return Math.Max(1, Convert.ToInt32(Math.Round((double)(y - notchOffset) / notchSeparation)) + 1);
        }

        public BayObj Clone()
        {
            // MemberwiseClone shares every reference, so the lists, event, images and encapsulate
            // below are replaced to stop the clone changing the original.
            BayObj clone = (BayObj)MemberwiseClone();
            clone.id = MainWindow.SharedApp.bayID++;
            // Without this, the original's subscribers would hear the clone's changes.
            clone.PropertyChanged = null;
            clone.threeDFaces = new List<List<ThreeDFaceObj>>();
            clone.threeDModels = new List<ThreeDModelObj>();
            // A new dictionary with the same bitmaps, so adding or removing an image affects only
            // one bay.
            clone.Images = new Dictionary<int, BitmapSource>(Images);
            clone.encapsulate = new EncapsulateObj(clone);
            // The clone brings its own upright (slot 1) and base (slot 0), which the cloning
            // planogram and its undo add to and take from the plan.
            clone.frontOnDrawings = new List<FrontOnDrawingObj> { clone.BaseHeight > 0 ? new FrontOnDrawingObj(clone, 0) : null, new FrontOnDrawingObj(clone, 1), null, null, null };
            return clone;
        }

        public object LogicalFixtureData()
        {
            return new
            {
                bayid = ID,
                bayindex = BayIndex,
                x = (X / 1000.0).ToString(CultureInfo.InvariantCulture),
                width = (Width / 1000.0).ToString(CultureInfo.InvariantCulture),
                height = (Height / 1000.0).ToString(CultureInfo.InvariantCulture),
                depth = (Depth / 1000.0).ToString(CultureInfo.InvariantCulture),
                baseheight = (BaseHeight / 1000.0).ToString(CultureInfo.InvariantCulture),
                notchoffset = (NotchOffset / 1000.0).ToString(CultureInfo.InvariantCulture),
                notchseparation = (NotchSeparation / 1000.0).ToString(CultureInfo.InvariantCulture),
                fittings_count = EnclosedFittingsCount
            };
        }

        #region Clash outlines
        // Side view: X holds z and Y holds y. The upright runs from -Thickness to 0 over the full
        // height; the base from 0 to Depth up to BaseHeight.
        private static List<LineObj> Rectangle(double x1, double y1, double x2, double y2)
        {
            Point a = new Point(x1, y1), b = new Point(x2, y1), c = new Point(x2, y2), d = new Point(x1, y2);
            return new List<LineObj> { new LineObj(a, b), new LineObj(b, c), new LineObj(c, d), new LineObj(d, a) };
        }
        public List<LineObj> BaySideViewLines()
        {
            List<LineObj> lines = Rectangle(-Thickness, Y, 0, Y + Height);
            lines.AddRange(Rectangle(0, Y, Depth, Y + BaseHeight));
            return lines;
        }
        // Plan view: Y holds -z.
        public List<LineObj> BayPlanBayLines()
        {
            // With Y as -z, the upright's z range of -Thickness to 0 becomes 0 to Thickness.
            return Rectangle(X, 0, X2, Thickness);
        }
        public List<LineObj> BayPlanBaseLines()
        {
            // The base's z range of 0 to Depth becomes -Depth to 0, so this rectangle covers both
            // base and upright.
            return Rectangle(X, -Depth, X2, Thickness);
        }
        public bool SideViewEnclosedInBay(PhysicalObj obj)
        {
            // Each point must lie in the upright or in the base, with edges counting as inside.
            return obj.SideViewLines().All(ln => ln.LinePoints().All(p =>
                (p.X >= -Thickness && p.X <= 0 && p.Y >= Y && p.Y <= Y + Height) ||
                (p.X >= 0 && p.X <= Depth && p.Y >= Y && p.Y <= Y + BaseHeight)));
        }
        public bool PlanViewEnclosedInBay(PhysicalObj obj)
        {
            // Only the upright's footprint counts here, not the base.
            return obj.PlanViewLines().All(ln => ln.LinePoints().All(p => p.X >= X && p.X <= X2 && p.Y >= 0 && p.Y <= Thickness));
        }
        public bool PlanViewEnclosedInBase(PhysicalObj obj)
        {
            return obj.PlanViewLines().All(ln => ln.LinePoints().All(p => p.X >= X && p.X <= X2 && p.Y >= -Depth && p.Y <= Thickness));
        }
        #endregion

        #region Drawings
        public void InitialiseDrawings()
        {
            InitialiseFrontOnDrawings();
            Initialise3DDrawings();
        }
        public void InitialiseFrontOnDrawings()
        {
            // Pads shorter lists out to the five slots that the indexes rely on.
            while (frontOnDrawings.Count < 5) { frontOnDrawings.Add(null); }
            if (frontOnDrawings[1] == null) { frontOnDrawings[1] = new FrontOnDrawingObj(this, 1); }
            frontOnDrawings[1].AddToPlanogram();
            // A bay with zero BaseHeight gets no base drawing.
            if (BaseHeight > 0)
            {
                if (frontOnDrawings[0] == null) { frontOnDrawings[0] = new FrontOnDrawingObj(this, 0); }
                frontOnDrawings[0].AddToPlanogram();
            }
        }
        public void Initialise3DDrawings()
        {
            // No 3-D faces are built until the planogram's 3-D view exists.
            if (Planogram != null && Planogram.Is3DInitialised)
            {
                // Faces are only added for a yIndex that has none, so repeated calls don't
                // duplicate them.
                if (!threeDFaces.Any(fcs => fcs.Any(fc => fc.yIndex == 1)))
                {
                    threeDFaces.Add(ThreeDCube.ShelfFaces(this, 1));
                }
                if (BaseHeight > 0 && !threeDFaces.Any(fcs => fcs.Any(fc => fc.yIndex == 0)))
                {
                    threeDFaces.Add(ThreeDCube.ShelfFaces(this, 0));
                }
                Planogram.Doc.App.Make3D(this);
            }
        }
        public new void UpdateFacePoints(ThreeDFaceObj face)
        {
            if (face.side < 0)
            {
                UpdateSelectorFacePoints(face);
                return;
            }
            Point3DCollection p3c = new Point3DCollection();
            foreach (Point3D pp in face.proportions)
            {
                if (face.yIndex == 1)
                {
                    // The upright sits behind Z 0: proportion Z 0 maps to -Thickness and Z 1 maps
                    // to 0. With the default Thickness of 20000, the upright spans z -20 to 0
                    // after dividing by 1000.
                    p3c.Add(new Point3D(X / 1000.0 + pp.X * Width / 1000.0, Y / 1000.0 + pp.Y * Height / 1000.0, (pp.Z - 1) * Thickness / 1000.0));
                }
                else
                {
                    // The base sits in front of Z 0, from 0 to Depth, and is only BaseHeight tall.
                    p3c.Add(new Point3D(X / 1000.0 + pp.X * Width / 1000.0, Y / 1000.0 + pp.Y * BaseHeight / 1000.0, pp.Z * Depth / 1000.0));
                }
            }
            ((MeshGeometry3D)face.faceGeometry.Geometry).Positions = p3c;
        }
        public void UpdateFacePoints(int yIndex)
        {
            foreach (List<ThreeDFaceObj> faces in threeDFaces)
            {
                foreach (ThreeDFaceObj face in faces.Where(fc => fc.yIndex == yIndex && fc.side >= 0))
                {
                    UpdateFacePoints(face);
                }
            }
        }
        public new void UpdateFaceImageSource(ThreeDFaceObj face)
        {
            // The upright's front shows image 0 (the backboard); the base's sides show the image
            // of their side.
            int imageIndex = face.yIndex == 1 ? (face.side == 1 ? 0 : -1) : face.side;
            face.FaceImageSource = Images.ContainsKey(imageIndex) ? Images[imageIndex] : null;
            face.ShowImage = Planogram.Doc.ShowImages;
        }
        public new void UpdateFaceImageSources()
        {
            foreach (List<ThreeDFaceObj> faces in threeDFaces)
            {
                foreach (ThreeDFaceObj face in faces.Where(fc => fc.side >= 0))
                {
                    UpdateFaceImageSource(face);
                }
            }
        }
        public void UpdateFaceBrushes(int yIndex)
        {
            foreach (List<ThreeDFaceObj> faces in threeDFaces.Where(fcs => fcs.Any(fc => fc.yIndex == yIndex)))
            {
                foreach (ThreeDFaceObj face in faces)
                {
                    UpdateFaceBrush(face);
                }
            }
        }
        public new void UpdateFaceBrush(ThreeDFaceObj face)
        {
            // Negative sides are selector faces, and only sides 1 to 6 get a colour brush.
            if (face.side < 1 || face.side > 6) { return; }
            Color faceColour = (Color)ColorConverter.ConvertFromString(face.yIndex == 1 ? Colour : BaseColour);
            Color borderColour = (Color)ColorConverter.ConvertFromString(face.yIndex == 1 ? BorderColour : BaseBorderColour);
            // The Min caps the value before the int cast. The default 5000 gives a 5-pixel border.
            int faceBorderThickness = (int)Math.Min(int.MaxValue, BorderThickness / 1000L);
            long h = face.yIndex == 1 ? Height : BaseHeight;
            long d = face.yIndex == 1 ? Thickness : Depth;
            int bmpWidth, bmpHeight;
            // Sides 2 and 5 are depth by height, sides 3 and 4 are width by depth, and the rest
            // are width by height. For a default base front: 1000000 / 1000 by 150000 / 1000 gives
            // a 1000 by 150 bitmap.
            switch (face.side)
            {
                case 2:
                case 5:
                    bmpWidth = (int)Math.Min(int.MaxValue, d / 1000L);
                    bmpHeight = (int)Math.Min(int.MaxValue, h / 1000L);
                    break;
                case 3:
                case 4:
                    bmpWidth = (int)Math.Min(int.MaxValue, Width / 1000L);
                    bmpHeight = (int)Math.Min(int.MaxValue, d / 1000L);
                    break;
                default:
                    bmpWidth = (int)Math.Min(int.MaxValue, Width / 1000L);
                    bmpHeight = (int)Math.Min(int.MaxValue, h / 1000L);
                    break;
            }
            // A zero BaseHeight, Thickness or Width would give a zero-sized bitmap, so each side
            // is at least 1.
            face.FaceBrush = new ImageBrush(FaceBrusher.FaceBitmapSource(faceColour, borderColour, faceBorderThickness, Math.Max(1, bmpWidth), Math.Max(1, bmpHeight)));
            // A frozen brush is read-only and can be used from other threads.
            face.FaceBrush.Freeze();
        }
        public new void ImageContextPropertyChanged(string imageContext)
        {
            ImageContextPropertyChanged(ImagesDictionaryIndex(imageContext));
        }
        public new void ImageContextPropertyChanged(int indx)
        {
            NotifyPropertyChanged("Images");
            UpdateFrontOnImageSources();
            // Faces are skipped when no planogram is set, because UpdateFaceImageSource reads
            // Planogram.Doc.
            if (threeDFaces != null && Planogram != null) { UpdateFaceImageSources(); }
        }
        #endregion
    }
}
