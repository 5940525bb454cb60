using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    /// <summary>
    /// One rectangle of the front-on (2-D) view of a planogram. X, Y, Width and Height are in
    /// screen pixels at scale 1 (96 to the inch), with Y the bottom edge measured upwards, so the
    /// plan canvas places a drawing at CanvasLeft from its left and CanvasBottom from its
    /// bottom. side tells which face of the object it shows: 0 the bottom (a bay's base, a
    /// table's left leg), 1 the front (a bay's backboard), 2 the top (a table's right leg), 3 a
    /// fitting's riser, 5 the label over the object; -1 to -8 are the handles round a selected
    /// object. facingType is -1 for labels and, on positions, the facing type drawn (0
    /// facings, 1 caps, 2 side caps).
    /// </summary>
    public class FrontOnDrawingObj : INotifyPropertyChanged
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

        public PhysicalObj obj;
        public int side;
        public int facingType;
        private double x;
        private double y;
        private int z;
        private double width;
        private double height;
        private string colour;
        private string borderColour;
        private double borderThickness;
        private BitmapSource fillImageSource;
        private ImageBrush fillImage;
        private Brush fillBrush;
        private bool showImage;
        private string visibility = "Visible";
        private int positionRotation;

        public FrontOnDrawingObj(PhysicalObj physicalObj, int sideIndex)
        {
            obj = physicalObj;
            side = sideIndex;
            facingType = 0;
            Initialise();
        }
        /// <summary>
        /// The label drawn over an object's front.
        /// </summary>
        public FrontOnDrawingObj(PhysicalObj physicalObj)
        {
            obj = physicalObj;
            side = 5;
            facingType = -1;
            Initialise();
        }
        /// <summary>
        /// One facing type's block of a position.
        /// </summary>
        public FrontOnDrawingObj(PositionObj position, int sideIndex, int facingTypeIndex)
        {
            obj = position;
            side = sideIndex;
            facingType = facingTypeIndex;
            Initialise();
        }
        private void Initialise()
        {
            colour = SideColour();
            borderColour = SideBorderColour();
            showImage = obj.Planogram != null && obj.Planogram.Doc != null && obj.Planogram.Doc.ShowImages;
            UpdateHeightWidthXY();
            UpdateBorderThickness();
            UpdateZ();
            UpdateFill();
        }

        public PhysicalObj ObjectOf => obj;

        private static double Px(double spannerUnits) => 96.0 * spannerUnits / 25400.0;

        public double X { get { return x; } set { x = value; NotifyPropertyChanged(); NotifyPropertyChanged("CanvasLeft"); } }
        public double Y { get { return y; } set { y = value; NotifyPropertyChanged(); NotifyPropertyChanged("CanvasBottom"); } }
        // Where the plan canvas places the drawing: from its left and bottom edges, which stand
        // at the planogram's Left64 and Bottom64.
        public double CanvasLeft => x - (obj.Planogram == null ? 0 : Px(obj.Planogram.Left64));
        public double CanvasBottom => y - (obj.Planogram == null ? 0 : Px(obj.Planogram.Bottom64));
        public int Z { get { return z; } set { z = value; NotifyPropertyChanged(); } }
        public double Width { get { return width; } set { width = Math.Max(0, value); NotifyPropertyChanged(); NotifyPropertyChanged("LabelWidth"); } }
        public double Height { get { return height; } set { height = Math.Max(0, value); NotifyPropertyChanged(); } }
        public double BorderThickness { get { return borderThickness; } set { borderThickness = value; NotifyPropertyChanged(); } }

        public string Colour
        {
            get { return colour; }
            set { colour = value; NotifyPropertyChanged(); NotifyPropertyChanged("ColourColor"); NotifyPropertyChanged("SVGColour"); UpdateFill(); }
        }
        public string BorderColour
        {
            get { return borderColour; }
            set { borderColour = value; NotifyPropertyChanged(); NotifyPropertyChanged("BorderColourColor"); NotifyPropertyChanged("SVGBorderColour"); }
        }
        private static Color ToColor(string c, Color fallback)
        {
            try { return string.IsNullOrEmpty(c) ? fallback : (Color)ColorConverter.ConvertFromString(c); }
            catch (FormatException) { return fallback; }
        }
        public Color ColourColor => ToColor(colour, Colors.SlateGray);
        public Color BorderColourColor => ToColor(borderColour, Colors.Black);
        // SVG takes #RRGGBB; the alpha is dropped.
        public string SVGColour { get { Color c = ColourColor; return $"#{c.R:X2}{c.G:X2}{c.B:X2}"; } }
        public string SVGBorderColour { get { Color c = BorderColourColor; return $"#{c.R:X2}{c.G:X2}{c.B:X2}"; } }

        private string label;
        public string Label { get { return label ?? obj.Label; } set { label = value; NotifyPropertyChanged(); NotifyPropertyChanged("LabelVisibility"); NotifyPropertyChanged("LabelColour"); } }
        /// <summary>
        /// The width a label is wrapped to when laid out at font size 240, chosen so the wrapped
        /// block has about the drawing's proportions (each character taken as 120 wide and each
        /// line 320 high), and never narrower than its longest word.
        /// </summary>
        public double LabelWidth
        {
            get
            {
                string label = Label ?? string.Empty;
                if (label.Length == 0 || Width <= 0 || Height <= 0) { return 240; }
                double textLength = 120.0 * label.Length;
                double longestWord = 120.0 * label.Split(' ', '\n').Max(w => w.Length);
                return Math.Max(Math.Max(240, longestWord), Math.Min(textLength, Math.Sqrt(320.0 * textLength * Width / Height)));
            }
        }
        public string LabelColour
        {
            get
            {
                if (obj is PositionObj position && position.highlight != null) { return position.highlight.LabelColour; }
                return obj.LabelColour == "White" ? "White" : "Black";
            }
        }
        // A position's label also follows the app's position label visibility, as its 3D label face does (PositionObj.UpdateFaceBrush).
        public string LabelVisibility => facingType == -1 && side >= 0 && !string.IsNullOrEmpty(Label) && Visibility == "Visible"
            && !(obj is PositionObj psn && (psn.Planogram.Doc.App.PositionLabelVisibilityIndex == -1 || (psn.Planogram.Doc.App.PositionLabelVisibilityIndex == 0 && psn.Planogram.Doc.ShowImages && psn.FrontImageAvailable()))) ? "Visible" : "Collapsed";
        public string Visibility
        {
            get { return visibility; }
            set { visibility = value; NotifyPropertyChanged(); NotifyPropertyChanged("LabelVisibility"); }
        }

        public BitmapSource FillImageSource
        {
            get { return fillImageSource; }
            set { fillImageSource = value; NotifyPropertyChanged(); UpdatePositionImage(false); }
        }
        /// <summary>
        /// The image laid over the drawing: a position's facing image repeated once per facing
        /// and turned by PositionRotation quarter turns.
        /// </summary>
        public ImageBrush FillImage
        {
            get { return fillImage; }
            set { fillImage = value; NotifyPropertyChanged(); UpdateFill(); }
        }
        /// <summary>
        /// What the drawing is filled with: its image when images are shown, a pegboard's holes,
        /// else its colour.
        /// </summary>
        public Brush FillBrush
        {
            get { return fillBrush; }
            set { fillBrush = value; NotifyPropertyChanged(); }
        }
        public bool ShowImage
        {
            get { return showImage; }
            set { showImage = value; NotifyPropertyChanged(); UpdateFill(); }
        }
        public int PositionRotation
        {
            get { return positionRotation; }
            set { positionRotation = value; NotifyPropertyChanged(); UpdatePositionImage(true); }
        }
        private void UpdateFill()
        {
            if (facingType == -1 && side >= 0) { FillBrush = Brushes.Transparent; return; }
            if (showImage && fillImage != null) { FillBrush = fillImage; }
            else if (obj is FittingObj fitting && side == 1 && fitting.pegboardImage != null && !string.IsNullOrEmpty(fitting.FittingType) && fitting.FittingType.StartsWith("Pegboard"))
            {
                FillBrush = new ImageBrush(fitting.pegboardImage);
            }
            else { FillBrush = new SolidColorBrush(ColourColor); }
        }

        // The colour of the face this drawing shows.
        private string SideColour()
        {
            if (side < 0) { return side == -1 ? "#C0FFD700" : "#D0000080"; }
            if (facingType == -1) { return "Transparent"; }
            if (obj is BayObj bay && side == 0) { return bay.BaseColour; }
            if (obj is FittingObj fitting && side == 3) { return fitting.RiserColour; }
            if (obj is PositionObj position && position.highlight != null) { return position.highlight.ColourString; }
            return obj.Colour;
        }
        private string SideBorderColour()
        {
            if (side < 0) { return "Transparent"; }
            if (obj is BayObj bay && side == 0) { return bay.BaseBorderColour; }
            if (obj is FittingObj fitting && side == 3) { return fitting.RiserBorderColour; }
            return obj.BorderColour;
        }

        public void AddToPlanogram()
        {
            if (obj.Planogram != null && !obj.Planogram.FrontOnDrawings.Contains(this))
            {
                UpdateHeightWidthXY();
                obj.Planogram.FrontOnDrawings.Add(this);
            }
        }
        public void RemoveFromPlanogram()
        {
            if (obj.Planogram != null)
            {
                obj.Planogram.FrontOnDrawings.Remove(this);
            }
        }

        public void UpdateX() { UpdateHeightWidthXY(); }
        public void UpdateY() { UpdateHeightWidthXY(); }
        public void UpdateWidth() { UpdateHeightWidthXY(); }
        public void UpdateHeight() { UpdateHeightWidthXY(); }
        public void UpdateBorderThickness()
        {
            BorderThickness = side < 0 || facingType == -1 ? 0 : Px(obj.BorderThickness);
        }
        /// <summary>
        /// Stacking order: bays at the back, then fittings, positions, points of sale, labels and
        /// selection handles in front.
        /// </summary>
        public void UpdateZ()
        {
            int layer;
            switch (obj.typeIndex)
            {
                case PhysicalObj.TypeIndexBay: layer = side == 0 ? 1 : 0; break;
                case PhysicalObj.TypeIndexFitting: layer = 2; break;
                case PhysicalObj.TypeIndexPosition: layer = 3; break;
                case 4: layer = 4; break;
                default: layer = 4; break;
            }
            if (side < 0) { layer = 6; }
            else if (facingType == -1) { layer = 5; }
            Z = layer;
        }
        /// <summary>
        /// Handles stay the same size on screen whatever the zoom.
        /// </summary>
        public void UpdateSelector()
        {
            if (side < 0) { UpdateHeightWidthXY(); }
        }

        public void UpdateHeightWidthXY()
        {
            double ox = obj.X, oy = obj.Y, ow = obj.Width, oh = obj.Height;
            double cosDown = Math.Abs(Math.Cos(obj.AngleDown * Math.PI / 18000.0));
            double sinDown = Math.Abs(Math.Sin(obj.AngleDown * Math.PI / 18000.0));
            if (side < 0)
            {
                // Handles: corners -1 top left, -2 top right, -3 bottom right, -4 bottom left;
                // edge middles -5 top, -6 right, -7 bottom, -8 left.
                EncapsulateObj box = obj.encapsulate ?? new EncapsulateObj(obj);
                double scale = obj.Planogram != null && obj.Planogram.PlanScale > 0 ? obj.Planogram.PlanScale : 1;
                double handle = 8 / scale;
                double left = Px(box.X), right = Px(box.X2), bottom = Px(box.Y), top = Px(box.Y2);
                double hx = side == -1 || side == -4 || side == -8 ? left : side == -2 || side == -3 || side == -6 ? right : (left + right) / 2;
                double hy = side == -1 || side == -2 || side == -5 ? top : side == -3 || side == -4 || side == -7 ? bottom : (top + bottom) / 2;
                X = hx - handle / 2;
                Y = hy - handle / 2;
                Width = handle;
                Height = handle;
                return;
            }
            if (obj is PositionObj position && facingType >= 0)
            {
                SetPositionBlock(position);
                return;
            }
            if (obj is BayObj bay)
            {
                X = Px(ox); Width = Px(ow);
                Y = Px(oy);
                Height = Px(side == 0 ? bay.BaseHeight : oh);
                return;
            }
            if (obj is FittingObj fitting)
            {
                switch (side)
                {
                    case 0:
                        if (fitting.FittingType == "Table")
                        {
                            double leg = Math.Min(ow / 10, 50000);
                            X = Px(ox + fitting.LegOffset); Width = Px(leg); Y = 0; Height = Px(oy);
                        }
                        else if (fitting.FittingType == "Chest")
                        {
                            X = Px(ox); Width = Px(fitting.LeftWall); Y = Px(oy); Height = Px(oh);
                        }
                        else
                        {
                            // The underside shows below a fitting tilted up.
                            X = Px(ox); Width = Px(ow); Y = Px(oy - fitting.Depth * sinDown); Height = Px(fitting.Depth * sinDown);
                        }
                        return;
                    case 2:
                        if (fitting.FittingType == "Table")
                        {
                            double leg = Math.Min(ow / 10, 50000);
                            X = Px(ox + ow - fitting.LegOffset - leg); Width = Px(leg); Y = 0; Height = Px(oy);
                        }
                        else if (fitting.FittingType == "Chest")
                        {
                            X = Px(ox + ow - fitting.RightWall); Width = Px(fitting.RightWall); Y = Px(oy); Height = Px(oh);
                        }
                        else
                        {
                            // The top shows above a fitting tilted down.
                            X = Px(ox); Width = Px(ow); Y = Px(oy + oh * cosDown); Height = Px(fitting.Depth * sinDown);
                        }
                        return;
                    case 3:
                        if (fitting.FittingType == "Chest")
                        {
                            X = Px(ox + fitting.LeftWall); Width = Px(ow - fitting.LeftWall - fitting.RightWall); Y = Px(oy + fitting.FloorHeight); Height = Px(oh - fitting.FloorHeight);
                        }
                        else
                        {
                            X = Px(ox); Width = Px(ow); Y = Px(fitting.TopOfFitting); Height = Px(fitting.Riser);
                        }
                        return;
                    default:
                        X = Px(ox); Width = Px(ow);
                        Y = Px(Math.Min(oy, fitting.TopOfFitting - oh * cosDown));
                        Height = Px(Math.Max(1000, oh * cosDown));
                        return;
                }
            }
            // Points of sale and labels. A block turned about its left-back edge shows its front
            // Width × cos wide and, beside it, side 4 (turned right) or side 3 (turned left)
            // Depth × sin wide, as EncapsulateObj bounds it.
            double sinRight = Math.Sin(obj.AngleRight * Math.PI / 18000.0), cosRight = Math.Abs(Math.Cos(obj.AngleRight * Math.PI / 18000.0));
            double frontLeft = ox - obj.Depth * sinRight;
            if (side == 4) { X = Px(frontLeft + ow * cosRight); Width = Px(obj.Depth * sinRight); }
            else if (side == 3) { X = Px(ox); Width = Px(-obj.Depth * sinRight); }
            else { X = Px(frontLeft); Width = Px(ow * cosRight); }
            if (side == 2) { Y = Px(oy + oh * cosDown); Height = Px(obj.Depth * sinDown); }
            else if (side == 0) { Y = Px(oy - obj.Depth * sinDown); Height = Px(obj.Depth * sinDown); }
            else { Y = Px(oy); Height = Px(Math.Max(1000, oh * cosDown)); }
        }
        // The block of one facing type of a position: facings at the position's place, caps
        // above them, side caps beside them.
        private void SetPositionBlock(PositionObj position)
        {
            long facingsWidth = position.FacingWidth(0) * position.LinearFacings;
            long facingsHeight = position.FacingHeight(0) * position.VerticalFacings - (position.VerticalFacings > 1 ? position.FacingTypeNest(0) * (position.VerticalFacings - 1) : 0);
            long sideWidth = position.FacingWidth(2) * position.SideCapLinearFacings;
            long left = position.X + (position.SideCapToRight ? 0 : sideWidth);
            switch (facingType)
            {
                case 1:
                    X = Px(left); Width = Px(position.FacingWidth(1) * position.CapLinearFacings);
                    Y = Px(position.Y + facingsHeight); Height = Px(position.FacingHeight(1) * position.CapVerticalFacings);
                    break;
                case 2:
                    X = Px(position.SideCapToRight ? position.X + facingsWidth : position.X); Width = Px(sideWidth);
                    Y = Px(position.Y); Height = Px(position.FacingHeight(2) * position.SideCapVerticalFacings);
                    break;
                default:
                    X = Px(left); Width = Px(facingsWidth);
                    Y = Px(position.Y); Height = Px(facingsHeight);
                    break;
            }
            if (side == 2)
            {
                // The tops of the units, seen on a fitting angled down, sit above the block.
                double sinDown = Math.Abs(Math.Sin(position.AngleDown * Math.PI / 18000.0));
                Y += Height;
                Height = Px(position.FacingDepth(facingType) * sinDown);
            }
        }

        /// <summary>
        /// Brings the drawing's image and colour up to date with its object.
        /// </summary>
        public void UpdateImage()
        {
            if (obj is PositionObj)
            {
                UpdatePositionImage(true);
            }
            else
            {
                obj.UpdateFrontOnImageSources();
                Colour = SideColour();
            }
        }
        /// <summary>
        /// Rebuilds the tiled image brush of a position's block from FillImageSource: one tile
        /// per facing across and up. recolour also takes the position's current colour.
        /// </summary>
        public void UpdatePositionImage(bool recolour)
        {
            if (recolour) { colour = SideColour(); NotifyPropertyChanged("Colour"); NotifyPropertyChanged("ColourColor"); }
            if (obj.Planogram != null && obj.Planogram.Doc != null) { showImage = obj.Planogram.Doc.ShowImages; }
            if (fillImageSource == null)
            {
                fillImage = null;
            }
            else
            {
                ImageBrush brush = new ImageBrush(fillImageSource) { Stretch = Stretch.Fill };
                if (obj is PositionObj position && facingType >= 0)
                {
                    int across = Math.Max(1, facingType == 1 ? position.CapLinearFacings : facingType == 2 ? position.SideCapLinearFacings : position.LinearFacings);
                    int up = Math.Max(1, facingType == 1 ? position.CapVerticalFacings : facingType == 2 ? position.SideCapVerticalFacings : position.VerticalFacings);
                    brush.TileMode = TileMode.Tile;
                    brush.ViewportUnits = BrushMappingMode.RelativeToBoundingBox;
                    brush.Viewport = new System.Windows.Rect(0, 0, 1.0 / across, 1.0 / up);
                }
                if (positionRotation > 0)
                {
                    brush.RelativeTransform = new RotateTransform(90 * positionRotation, 0.5, 0.5);
                }
                fillImage = brush;
            }
            NotifyPropertyChanged("FillImage");
            NotifyPropertyChanged("ShowImage");
            UpdateFill();
        }
    }
}
