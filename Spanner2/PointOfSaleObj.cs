/*
 * Keeps one point-of-sale block's size, colours, text and per-side images, and turns them into
 * front-on drawings, 3-D cube faces and export records. Changes to a planogram block's
 * obstruction, disappearance and text go through the document's AddAndDo as DoingObj records, so
 * they can be undone; free-standing blocks have no document and flip obstruction directly. Remove
 * and PutBack work as a pair, sharing removedIndex so the block returns to the same slot in the
 * planogram's list. Initialise gives every block, and Clone every copy, the next number from the
 * application-wide pointOfSaleID counter.
 */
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
    /// A point-of-sale block on a planogram: a box with a colour, a text and an image on each
    /// side (keys 1 front, 2 right, 3 top, 4 bottom, 5 left, 6 back). When it obstructs, fittings
    /// merchandise around it; when it disappears, it is hidden from the 3-D view. Animations and
    /// facades also use blocks made with the second constructor, outside any planogram.
    /// </summary>
    public class PointOfSaleObj : PhysicalObj, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Lets code outside the class raise change notifications for this block's properties.
        /// </summary>
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        /// <summary>
        /// Taken from the shared counter in Initialise and Clone; ID shows it with an "S" prefix,
        /// so id 7 reads "S7".
        /// </summary>
        public int id;
        private bool obstructs = true;
        private bool disAppear;
        private string txt = string.Empty;
        public Dictionary<int, BitmapSource> Images { get; set; }
        // Texture atlas of the block's images for glTF export: each image and the offsets it
        // was placed at.
        public Dictionary<BitmapSource, List<Tuple<double, double>>> glbTextures { get; set; }
        /// <summary>
        /// -1 means no remembered slot, and PutBack then appends the block to the end of the list.
        /// </summary>
        private int removedIndex = -1;

        public PointOfSaleObj(PlanogramObj planogram)
        {
            // Initialise runs first so the id, drawing lists, image dictionary and encapsulate
            // exist before sizes and the label are set.
            Initialise();
            Planogram = planogram;
            Colour = "#F0E68C";
            BorderColour = "DimGray";
            // Sizes are held in thousandths: LogicalFixtureData writes 300000 as 300, and
            // UpdateFaceBrush draws a 5000 border as 5 pixels.
            BorderThickness = 5000;
            Set_height(300000);
            Set_width(300000);
            Set_depth(300000);
            SetLabel();
        }
        /// <summary>
        /// A free-standing block with its place, size and colours, as facades and animations
        /// build them.
        /// </summary>
        public PointOfSaleObj(long x, long y, long z, long height, long width, long depth, string colour, string borderColour, long borderThickness)
        {
            // Unlike the first constructor, this one sets no planogram and no label.
            Initialise();
            Set_x(x);
            Set_y(y);
            Set_z(z);
            Set_height(height);
            Set_width(width);
            Set_depth(depth);
            Colour = colour;
            BorderColour = borderColour;
            BorderThickness = borderThickness;
        }
        private void Initialise()
        {
            id = MainWindow.SharedApp.pointOfSaleID++;
            typeIndex = 4;
            // Five slots so InitialiseFrontOnDrawings can fill slots 0, 1 and 2 by index.
            frontOnDrawings = new List<FrontOnDrawingObj> { null, null, null, null, null };
            threeDFaces = new List<List<ThreeDFaceObj>>();
            threeDModels = new List<ThreeDModelObj>();
            Images = new Dictionary<int, BitmapSource>();
            encapsulate = new EncapsulateObj(this);
        }

        public new string ID => "S" + id.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Empty text falls back to the ID, so an unnamed block lists as "S7".
        /// </summary>
        public string Name => string.IsNullOrEmpty(txt) ? ID : txt;
        public override string ToString() => Name;

        public bool Obstructs
        {
            get { return obstructs; }
            set { obstructs = value; NotifyPropertyChanged(); }
        }
        public void Setobstructs(bool newObstructs)
        {
            // Acts only when the value changes, so asking for the current state adds no undo step.
            if (obstructs != newObstructs) { ChangeObstructusAddUndo(); }
        }
        /// <summary>
        /// Turns obstruction over as one undoable step, re-merchandising the fittings it meets.
        /// </summary>
        public void ChangeObstructusAddUndo()
        {
            // Without a planogram there is no document to record an undo step. Otherwise
            // doingReference names the state being moved to: "Unobstruct" while the block
            // obstructs.
            if (Planogram == null) { Obstructs = !obstructs; return; }
            Planogram.Doc.AddAndDo(new DoingObj(Planogram.Doc) { doingAction = "Change Obstructs", doingReference = obstructs ? "Unobstruct" : "Obstruct", targetObject = this });
        }
        public bool DisAppear
        {
            get { return disAppear; }
            set { disAppear = value; NotifyPropertyChanged(); }
        }
        public void SetDisAppearAddAndDo(bool newValue)
        {
            if (Planogram != null && disAppear != newValue)
            {
                // referenceObject1 holds the old value and referenceObject2 the new one. Blocks
                // without a planogram are never changed here and must set DisAppear directly.
                Planogram.Doc.AddAndDo(new DoingObj(Planogram.Doc) { doingAction = "Point_of_Sale Disappear", referenceObject1 = disAppear, referenceObject2 = newValue, targetObject = this });
            }
        }
        public string Txt
        {
            get { return txt; }
            // Null is stored as empty text; Name is notified too because it derives from the text.
            set { txt = value ?? string.Empty; NotifyPropertyChanged(); NotifyPropertyChanged("Name"); SetLabel(); }
        }
        public void ChangeTxtAddUndo(string newText)
        {
            if (Planogram != null && newText != txt)
            {
                Planogram.Doc.AddAndDo(new DoingObj(Planogram.Doc) { doingAction = "Change Point_of_Sale Text", referenceObject1 = txt, referenceObject2 = newText ?? string.Empty, targetObject = this });
            }
        }
        // Angles of the block in degrees about the X axis (tilt) and Y axis (turn).
        public double AngleX => AngleDown / 100.0;
        /// <summary>
        /// AngleDown and AngleRight are kept in hundredths of a degree, so 1500 reads as 15.0
        /// degrees.
        /// </summary>
        public double AngleY => AngleRight / 100.0;
        public bool HasGlbTextures => glbTextures != null && glbTextures.Count > 0;

        /// <summary>
        /// A side with no image gives null, and its face then shows no picture.
        /// </summary>
        private BitmapSource Image(int key) => Images != null && Images.ContainsKey(key) ? Images[key] : null;
        public BitmapSource PointOfSaleFrontImage => Image(1);
        public BitmapSource PointOfSaleRightImage => Image(2);
        public BitmapSource PointOfSaleTopImage => Image(3);
        public BitmapSource PointOfSaleBottomImage => Image(4);
        public BitmapSource PointOfSaleLeftImage => Image(5);
        public BitmapSource PointOfSaleBackImage => Image(6);

        /// <summary>
        /// Takes the block off its planogram; PutBack returns it to the same place in the list.
        /// </summary>
        public int Remove()
        {
            // The index is read before the block leaves the list, and its drawings and selection
            // are cleared first.
            removedIndex = Planogram.PointsOfSale.IndexOf(this);
            RemoveDrawings();
            if (Planogram.SelectedObjects.Contains(this)) { Planogram.DeSelectObject(this, false); }
            Planogram.PointsOfSale.Remove(this);
            return removedIndex;
        }
        public void PutBack()
        {
            // Returns at once if the block is already listed, so PutBack never adds it twice.
            if (Planogram.PointsOfSale.Contains(this)) { return; }
            // The slot is reused only if it still fits: removed at 3 from a list now holding 2
            // items, 3 > 2, so the block is appended.
            if (removedIndex >= 0 && removedIndex <= Planogram.PointsOfSale.Count) { Planogram.PointsOfSale.Insert(removedIndex, this); }
            else { Planogram.PointsOfSale.Add(this); }
            // Drawings kept from before Remove are reattached; a block without any gets new ones.
            if (NonNullDrawings.Any()) { AddDrawings(); }
            else { InitialiseDrawings(); }
        }
        public PointOfSaleObj Clone()
        {
            // MemberwiseClone copies fields shallowly. The lines that follow give the copy its own
            // id, listeners, drawing lists, image dictionary and encapsulate, so it shares none of
            // them with the original. The copy keeps the same planogram and the same bitmaps.
            PointOfSaleObj clone = (PointOfSaleObj)MemberwiseClone();
            clone.id = MainWindow.SharedApp.pointOfSaleID++;
            clone.PropertyChanged = null;
            clone.frontOnDrawings = new List<FrontOnDrawingObj> { null, null, null, null, null };
            clone.threeDFaces = new List<List<ThreeDFaceObj>>();
            clone.threeDModels = new List<ThreeDModelObj>();
            clone.Images = new Dictionary<int, BitmapSource>(Images);
            clone.glbTextures = null;
            clone.encapsulate = new EncapsulateObj(clone);
            clone.removedIndex = -1;
            return clone;
        }
        public object LogicalFixtureData()
        {
            // Sizes and places are divided by 1000 and written in the invariant culture, so
            // decimals always use a point.
            return new
            {
                pointofsaleid = ID,
                text = txt,
                x = (X / 1000.0).ToString(CultureInfo.InvariantCulture),
                y = (Y / 1000.0).ToString(CultureInfo.InvariantCulture),
                z = (Z / 1000.0).ToString(CultureInfo.InvariantCulture),
                width = (Width / 1000.0).ToString(CultureInfo.InvariantCulture),
                height = (Height / 1000.0).ToString(CultureInfo.InvariantCulture),
                depth = (Depth / 1000.0).ToString(CultureInfo.InvariantCulture),
                obstructs = obstructs
            };
        }
        /// <summary>
        /// The block as one facade record: x|y|z|height|width|depth|angle down|angle right|
        /// colour|border colour|border thickness, the order the animation reader takes.
        /// </summary>
        public string FacadeString()
        {
            // Writes raw stored values, not divided by 1000 as LogicalFixtureData does.
            return string.Join("|", X.ToString(CultureInfo.InvariantCulture), Y.ToString(CultureInfo.InvariantCulture), Z.ToString(CultureInfo.InvariantCulture),
                Height.ToString(CultureInfo.InvariantCulture), Width.ToString(CultureInfo.InvariantCulture), Depth.ToString(CultureInfo.InvariantCulture),
                AngleDown.ToString(CultureInfo.InvariantCulture), AngleRight.ToString(CultureInfo.InvariantCulture),
                Colour, BorderColour, BorderThickness.ToString(CultureInfo.InvariantCulture));
        }
        public void SetSortingZ()
        {
            threeDModels?.ForEach(mdl => mdl.SetSortingZ());
        }

        #region Drawings
        public void InitialiseDrawings()
        {
            InitialiseFrontOnDrawings();
            Initialise3DDrawings();
        }
        public void InitialiseFrontOnDrawings()
        {
            // Pads a shorter list to five slots so the indexes below stay valid.
            while (frontOnDrawings.Count < 5) { frontOnDrawings.Add(null); }
            if (frontOnDrawings[1] == null) { frontOnDrawings[1] = new FrontOnDrawingObj(this, 1); }
            // The front drawing is always shown; a block with AngleDown 0 shows only the front.
            frontOnDrawings[1].AddToPlanogram();
            // A tilted block also shows its top (tilted back) or bottom (tilted forward).
            if (AngleDown > 0)
            {
                if (frontOnDrawings[2] == null) { frontOnDrawings[2] = new FrontOnDrawingObj(this, 2); }
                frontOnDrawings[2].AddToPlanogram();
            }
            else if (AngleDown < 0)
            {
                if (frontOnDrawings[0] == null) { frontOnDrawings[0] = new FrontOnDrawingObj(this, 0); }
                frontOnDrawings[0].AddToPlanogram();
            }
        }
        public void Initialise3DDrawings()
        {
            // Free-standing blocks, and planograms whose 3-D view has not been built, get no 3-D
            // drawing here.
            if (Planogram != null && Planogram.Is3DInitialised)
            {
                // Cube faces are added only when no face with a positive side exists, so calling
                // this again does not add a second cube.
                if (!threeDFaces.Any(fcs => fcs.Any(fc => fc.side > 0)))
                {
                    threeDFaces.Add(ThreeDCube.CubeFaces(this));
                }
                Planogram.Doc.App.Make3D(this);
            }
        }
        public new void UpdateFacePoints(ThreeDFaceObj face)
        {
            // A negative side marks a selector face, which the base class places.
            if (face.side < 0)
            {
                UpdateSelectorFacePoints(face);
                return;
            }
            // Converts hundredths of a degree to radians: 9000 gives π/2.
            double down = AngleDown * Math.PI / 18000.0, right = AngleRight * Math.PI / 18000.0;
            double cd = Math.Cos(down), sd = Math.Sin(down), cr = Math.Cos(right), sr = Math.Sin(right);
            Point3DCollection p3c = new Point3DCollection();
            foreach (Point3D pp in face.proportions)
            {
                // Worked case: AngleDown 9000 and AngleRight 0 give cd 0 and sd 1. The point (0,
                // Height, 0) then maps to y 0 and z Height, so the top edge lies back along the
                // depth. The result is divided by 1000 into 3-D units.
                double px = pp.X * Width, py = pp.Y * Height, pz = pp.Z * Depth;
                // Tilted about the bottom-back edge, then turned about the left-back edge, as
                // EncapsulateObj bounds it.
                double y = py * cd - pz * sd;
                double z = pz * cd + py * sd;
                double x = px * cr - z * sr;
                z = z * cr + px * sr;
                p3c.Add(new Point3D((X + x) / 1000.0, (Y + y) / 1000.0, (Z + z) / 1000.0));
            }
            ((MeshGeometry3D)face.faceGeometry.Geometry).Positions = p3c;
        }
        public new void UpdateFaceImageSource(ThreeDFaceObj face)
        {
            // Face sides use the same keys as Images, so side 1 shows Images[1]. Images always
            // show on free-standing blocks and follow the document setting on a planogram.
            face.FaceImageSource = Image(face.side);
            face.ShowImage = Planogram == null || Planogram.Doc.ShowImages;
        }
        public new void UpdateFaceImageSources()
        {
            foreach (List<ThreeDFaceObj> faces in threeDFaces)
            {
                // Selector faces carry no image.
                foreach (ThreeDFaceObj face in faces.Where(fc => fc.side >= 0))
                {
                    UpdateFaceImageSource(face);
                }
            }
        }
        public new void UpdateFaceBrush(ThreeDFaceObj face)
        {
            // Only cube sides 1 to 6 get a coloured brush.
            if (face.side < 1 || face.side > 6) { return; }
            // ColorConverter accepts both the hex form and named colours, such as the
            // constructor's "#F0E68C" and "DimGray".
            Color faceColour = (Color)ColorConverter.ConvertFromString(Colour);
            Color borderColour = (Color)ColorConverter.ConvertFromString(BorderColour);
            int faceBorderThickness = (int)Math.Min(int.MaxValue, BorderThickness / 1000L);
            // The right and left faces (2 and 5) are as wide as the depth, and the top and bottom
            // faces (3 and 4) as tall as the depth.
            long w = face.side == 2 || face.side == 5 ? Depth : Width;
            long h = face.side == 3 || face.side == 4 ? Depth : Height;
            // Sizes become pixels at one per 1000 units, with at least 1: width 300000 gives 300
            // pixels, and width 500 gives 0, raised to 1.
            face.FaceBrush = new ImageBrush(FaceBrusher.FaceBitmapSource(faceColour, borderColour, faceBorderThickness,
                (int)Math.Max(1, Math.Min(int.MaxValue, w / 1000L)), (int)Math.Max(1, Math.Min(int.MaxValue, h / 1000L))));
            // Freezing makes the brush unchangeable, so it can be shared by the 3-D view.
            face.FaceBrush.Freeze();
        }
        public new void ImageContextPropertyChanged(string imageContext)
        {
            // ImagesDictionaryIndex turns the context name into the side key used by Images.
            ImageContextPropertyChanged(ImagesDictionaryIndex(imageContext));
        }
        public new void ImageContextPropertyChanged(int indx)
        {
            // Images is always notified; keys outside 1 to 6 only refresh the drawings.
            NotifyPropertyChanged("Images");
            switch (indx)
            {
                case 1: NotifyPropertyChanged("PointOfSaleFrontImage"); break;
                case 2: NotifyPropertyChanged("PointOfSaleRightImage"); break;
                case 3: NotifyPropertyChanged("PointOfSaleTopImage"); break;
                case 4: NotifyPropertyChanged("PointOfSaleBottomImage"); break;
                case 5: NotifyPropertyChanged("PointOfSaleLeftImage"); break;
                case 6: NotifyPropertyChanged("PointOfSaleBackImage"); break;
            }
            UpdateFrontOnImageSources();
            // 3-D faces are refreshed only for blocks on a planogram.
            if (Planogram != null) { UpdateFaceImageSources(); }
        }
        #endregion
    }
}
