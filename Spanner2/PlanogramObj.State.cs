using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media.Media3D;

namespace Spanner2
{
    // The stored state of a planogram: its details, outlet and channel, bounds, camera and the
    // 3-D working objects that the other pieces of PlanogramObj read.
    public partial class PlanogramObj
    {
        public int id;
        private string name;
        public string editting;
        private string group;
        private string department;
        private string category;
        private string subCategory;
        private string cluster;
        private string region;
        private string status;
        private string comments;
        private int stores;
        private double weighted;
        private int selectedOutletIndex;
        private int selectedChannelIndex;
        public string gltfExport;
        public double predictedSales;
        public bool updateClashes;
        public SubstitutionMeasuresResult substitutionMeasures;
        public PhysicalObj previousSelectedObject;
        private int zoomCoefficient;
        private double caseRule;
        private double desiredDaysCover;
        private double minimumDaysCover;

        // Bounds of the layout in Spanner units (micrometres), set by ReSize.
        private long left64;
        private long top64;
        private long bottom64;
        private long front64;

        // Camera of the 3-D view.
        private bool is3DInitialised;
        private long viewPointX;
        private long viewPointY;
        private long viewPointZ;
        private double lookX;
        private double lookY;
        private double lookZ;
        private double fieldOfView;
        private double angleX;
        private double angleY;

        // 3-D working objects: the block that follows a drag, the insert highlight and models
        // whose adding waits for the view.
        public bool movingBlockInserted;
        public List<ThreeDFaceObj> movingBlockFaces;
        public ModelUIElement3D movingBlockModel;
        public bool insertInserted;
        public ModelUIElement3D insertModel;
        public ThreeDFaceObj outerInsertFace;
        public ThreeDFaceObj innerInsertFace;
        public List<Tuple<ThreeDModelObj, Model3DCollection>> postponedModels;
        public bool addingPostponed;

        /// <summary>
        /// Writes this planogram, with the products it holds, as a PSA file.
        /// </summary>
        public void ExportPSA(string fileName)
        {
            doc.WritePSA(fileName, new List<PlanogramObj> { this });
        }
        public DocumentObj Doc
        {
            get { return doc; }
            set { doc = value; }
        }
        public string Group { get { return group; } set { group = value; NotifyPropertyChanged(); } }
        public string Department { get { return department; } set { department = value; NotifyPropertyChanged(); } }
        public string Category { get { return category; } set { category = value; NotifyPropertyChanged(); } }
        public string SubCategory { get { return subCategory; } set { subCategory = value; NotifyPropertyChanged(); } }
        public string Cluster { get { return cluster; } set { cluster = value; NotifyPropertyChanged(); } }
        public string Region { get { return region; } set { region = value; NotifyPropertyChanged(); } }
        public string Comments { get { return comments; } set { comments = value; NotifyPropertyChanged(); } }
        public int Stores { get { return stores; } set { stores = value; NotifyPropertyChanged(); } }
        public double Weighted { get { return weighted; } set { weighted = value; NotifyPropertyChanged(); } }
        public string Status
        {
            get { return status; }
            set { status = value; NotifyPropertyChanged(); NotifyPropertyChanged("StatusDisplay"); }
        }
        public string StatusDisplay
        {
            get { return string.IsNullOrEmpty(status) || doc == null ? status ?? string.Empty : doc.App.LanguageSubstitution(status); }
        }
        /// <summary>
        /// A planogram detail by its heading, for filters and groupings.
        /// </summary>
        public string Classification(string heading)
        {
            switch ((heading ?? string.Empty).Replace(" ", string.Empty).ToLowerInvariant())
            {
                case "name": return Name;
                case "group": return group;
                case "department": return department;
                case "category": return category;
                case "subcategory": return subCategory;
                case "cluster": return cluster;
                case "region": return region;
                case "status": return status;
                case "comments": return comments;
                case "outlet": return SelectedOutlet;
                case "channel": return SelectedChannel;
                case "stores": return stores.ToString(CultureInfo.InvariantCulture);
                default: return string.Empty;
            }
        }
        /// <summary>
        /// The text a planogram is listed and sorted by in reports.
        /// </summary>
        public string DescriptorValue { get { return Name ?? string.Empty; } }
        /// <summary>
        /// The name made safe for a file name.
        /// </summary>
        public string ExportName
        {
            get { return string.Concat((Name ?? string.Empty).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)); }
        }

        public int SelectedOutletIndex
        {
            get { return selectedOutletIndex; }
            set { selectedOutletIndex = value; NotifyPropertyChanged(); NotifyPropertyChanged("SelectedOutlet"); }
        }
        public int SelectedChannelIndex
        {
            get { return selectedChannelIndex; }
            set { selectedChannelIndex = value; NotifyPropertyChanged(); NotifyPropertyChanged("SelectedChannel"); }
        }
        public string SelectedOutlet
        {
            get { return doc != null && selectedOutletIndex > -1 && selectedOutletIndex < doc.Outlets.Count ? doc.Outlets[selectedOutletIndex] : string.Empty; }
        }
        public string SelectedChannel
        {
            get { return doc != null && selectedChannelIndex > -1 && selectedChannelIndex < doc.Outlets.Count ? doc.Outlets[selectedChannelIndex] : string.Empty; }
        }
        public int UnitsStock
        {
            get { return Fittings.Sum(ft => ft.Positions.Sum(psn => psn.UnitsStock)); }
        }

        public long Left64 { get { return left64; } set { left64 = value; NotifyPropertyChanged(); NotifyPropertyChanged("PlanWidth"); CanvasMoved("CanvasLeft"); } }
        public long Right64 { get { return right64; } set { right64 = value; NotifyPropertyChanged(); NotifyPropertyChanged("PlanWidth"); } }
        public long Top64 { get { return top64; } set { top64 = value; NotifyPropertyChanged(); NotifyPropertyChanged("PlanHeight"); } }
        public long Bottom64 { get { return bottom64; } set { bottom64 = value; NotifyPropertyChanged(); NotifyPropertyChanged("PlanHeight"); CanvasMoved("CanvasBottom"); } }
        // The plan canvas starts at Left64 and Bottom64, so every drawing moves on it when they
        // change.
        private void CanvasMoved(string propertyName)
        {
            if (FrontOnDrawings == null) { return; }
            foreach (FrontOnDrawingObj drawing in FrontOnDrawings.Where(fn => fn != null).ToList()) { drawing.CallPropertyChanged(propertyName); }
        }
        public long Front64 { get { return front64; } set { front64 = value; NotifyPropertyChanged(); } }
        public long Width64 { get { return right64 - left64; } }
        public long Height64 { get { return top64 - bottom64; } }
        private long width64 { get { return Width64; } }
        private long height64 { get { return Height64; } }
        // The plan's size in screen pixels at scale 1 (96 pixels to the inch of 25400 units).
        public double PlanWidth { get { return 96.0 * Width64 / 25400; } }
        public double PlanHeight { get { return 96.0 * Height64 / 25400; } }
        private double planWidth { get { return PlanWidth; } }
        private double planHeight { get { return PlanHeight; } }
        // Offsets that take a front-on drawing's coordinates to the plan canvas.
        public double LeftOffset { get { return -96.0 * left64 / 25400; } }
        private double leftOffset { get { return LeftOffset; } }
        private double bottomOffset { get { return -96.0 * bottom64 / 25400; } }

        public bool Is3DInitialised { get { return is3DInitialised; } set { is3DInitialised = value; NotifyPropertyChanged(); } }
        public long ViewPointX { get { return viewPointX; } set { viewPointX = value; NotifyPropertyChanged(); } }
        public long ViewPointY { get { return viewPointY; } set { viewPointY = value; NotifyPropertyChanged(); } }
        public long ViewPointZ { get { return viewPointZ; } set { viewPointZ = value; NotifyPropertyChanged(); } }
        public double LookX { get { return lookX; } set { lookX = value; NotifyPropertyChanged(); } }
        public double LookY { get { return lookY; } set { lookY = value; NotifyPropertyChanged(); } }
        public double LookZ { get { return lookZ; } set { lookZ = value; NotifyPropertyChanged(); } }
        public double FieldOfView
        {
            get { return fieldOfView; }
            set { fieldOfView = Math.Min(170, Math.Max(1, value)); NotifyPropertyChanged(); }
        }
        public double AngleX { get { return angleX; } set { angleX = value; NotifyPropertyChanged(); } }
        public double AngleY { get { return angleY; } set { angleY = value; NotifyPropertyChanged(); } }
        /// <summary>
        /// Builds every object's label again, as after a change of the label settings.
        /// </summary>
        public void ReLabel()
        {
            foreach (BayObj bay in Bays) { bay.SetLabel(); }
            foreach (FittingObj fitting in Fittings)
            {
                fitting.SetLabel();
                foreach (PositionObj position in fitting.Positions) { position.SetLabel(); }
            }
            foreach (PointOfSaleObj pointOfSale in PointsOfSale) { pointOfSale.SetLabel(); }
        }
        /// <summary>
        /// Moves the 3-D camera one step across the view ("Left", "Right") or up and down ("Up",
        /// "Down"), keeping the direction it looks in. A step is a twentieth of the distance to
        /// the planogram's front.
        /// </summary>
        public void Translate3D(string direction)
        {
            long step = Math.Max(10000, Math.Abs(viewPointZ - front64 / 2) / 20);
            // Across the view is at right angles to the look direction in plan.
            double length = Math.Sqrt(lookX * lookX + lookZ * lookZ);
            double acrossX = length > 0 ? -lookZ / length : 1, acrossZ = length > 0 ? lookX / length : 0;
            switch (direction)
            {
                case "Left": ViewPointX -= Convert.ToInt64(step * acrossX); ViewPointZ -= Convert.ToInt64(step * acrossZ); break;
                case "Right": ViewPointX += Convert.ToInt64(step * acrossX); ViewPointZ += Convert.ToInt64(step * acrossZ); break;
                case "Up": ViewPointY += step; break;
                case "Down": ViewPointY -= step; break;
            }
        }
        /// <summary>
        /// Asks where to save, then writes the planogram's layout for a store view as CSV: one
        /// line for each bay, fitting, point of sale and position with its kind, ID, product,
        /// place and size in millimetres and angles, in the order a store view builds them.
        /// </summary>
        public void ExportStoreScape()
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = "csv",
                FileName = ExportName,
                Title = SpannerLanguage.Export + " StoreScape",
                Filter = "CSV (*.csv)|*.csv"
            };
            if (dialog.ShowDialog() != true) { return; }
            string Mm(long v) => (v / 1000.0).ToString(CultureInfo.InvariantCulture);
            string Line(string kind, PhysicalObj obj, string product, string facings) => string.Join(",", kind, obj.ID, "\"" + (product ?? string.Empty).Replace("\"", "\"\"") + "\"",
                Mm(obj.X), Mm(obj.Y), Mm(obj.Z), Mm(obj.Width), Mm(obj.Height), Mm(obj.Depth),
                (obj.AngleDown / 100.0).ToString(CultureInfo.InvariantCulture), (obj.AngleRight / 100.0).ToString(CultureInfo.InvariantCulture), obj.Colour, facings);
            List<string> lines = new List<string> { "Kind,ID,Product,X,Y,Z,Width,Height,Depth,AngleDown,AngleRight,Colour,Facings" };
            lines.AddRange(Bays.Select(b => Line("Bay", b, string.Empty, string.Empty)));
            foreach (FittingObj fitting in Fittings)
            {
                lines.Add(Line(fitting.FittingType, fitting, string.Empty, string.Empty));
                lines.AddRange(fitting.Positions.Select(p => Line("Position", p, p.Product.ID + " " + p.Product.Name,
                    p.LinearFacings.ToString(CultureInfo.InvariantCulture) + "x" + p.VerticalFacings.ToString(CultureInfo.InvariantCulture) + "x" + p.RearFacings.ToString(CultureInfo.InvariantCulture))));
            }
            lines.AddRange(PointsOfSale.Select(ps => Line("PointOfSale", ps, ps.Txt, string.Empty)));
            File.WriteAllLines(dialog.FileName, lines);
        }
    }
}
