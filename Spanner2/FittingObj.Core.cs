/*
 * Renders a pegboard bitmap one pixel per 500 units, computes how much space a fitting has for
 * each fitting type, exposes per-face images, and records merchandising-flow changes, notch moves
 * and bay splits as undoable actions. Most members work over the shared Positions collection and
 * send edits through Planogram.Doc, either as undo entries or with AddAndDo. Flow changes must run
 * SetFlow before the flow field is overwritten, because SetFlow reads the old flow to build the
 * undo record and to decide whether Chest positions need their rows reset or reordered.
 */
using System.Collections.Generic;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Globalization;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using static System.Text.RegularExpressions.Regex;

namespace Spanner2
{
    public partial class FittingObj : PhysicalObj, INotifyPropertyChanged
    {
        /// <summary>
        /// Face images keyed by face number; the *SideImage properties below read keys 0 to 6.
        /// </summary>
        public Dictionary<int, BitmapSource> Images { get; set; }
        /// <summary>
        /// Builds a Bgr24 bitmap at one pixel per 500 units, so a Width of 60000 gives 120 pixels.
        /// The random token stored in makingFullPegboardImage lets only the most recent call
        /// publish its result.
        /// </summary>
        public void CreateFullPegboardImage()
        {
            string inst = SpannerFunctions.RandomUpperString(5);
            makingFullPegboardImage = inst;
            int w = (int)Math.Round(Width / 500.0);
            int h = (int)Math.Round(Height / 500.0);
            // Three bytes per pixel, so a width of 120 pixels gives a stride of 360 bytes.
            int stride = w * PixelFormats.Bgr24.BitsPerPixel / 8;
            List<byte> bgr;
            List<byte> bdrBgr;
            try
            {
                // Colour strings are parsed by the WPF converter; if either one fails to parse,
                // both fill and border fall back to fixed grey and near-black values.
                Color clr = (Color)ColorConverter.ConvertFromString(Colour);
                bgr = new List<byte> { clr.B, clr.G, clr.R };
                Color bclr = (Color)ColorConverter.ConvertFromString(BorderColour);
                bdrBgr = new List<byte> { bclr.B, bclr.G, bclr.R };
            }
            catch
            {
                bgr = new List<byte> { 184, 192, 200 };
                bdrBgr = new List<byte> { 16, 16, 16 };
            }
            // ln is one row of fill colour, padded with zeros up to the stride if it is shorter;
            // lns holds the byte offset where each row starts; pxls is h copies of that row.
            List<byte> ln = Enumerable.Repeat(0, w).SelectMany(fn => bgr).ToList();
            while(ln.Count < stride) { ln.Add(0); }
            List<int> lns = Enumerable.Range(0, h).Select(i => i * stride).ToList();
            byte[] pxls = Enumerable.Repeat(0, h).SelectMany(fn => ln).ToArray();
            // Border
            int bt = (int)Math.Min(Math.Round(BorderThickness / 500.0), Math.Floor(xHoleOffset / 500.0));
            List<int> i012 = new List<int> { 0, 1, 2 };
            for (int j = 0; j < bt; j++)
            {
                // Pass j paints column j and its mirror w-1-j across every row.
                int bx = j * 3;
                int be = (w - 1) * 3 - bx;
                lns.ForEach(i => i012.ForEach(n => pxls[i + bx + n] = bdrBgr[n]));
                lns.ForEach(i => i012.ForEach(n => pxls[i + be + n] = bdrBgr[n]));
            }
            // bln lists every byte index of one row and bLn is one full row of border colour. They
            // are used to paint whole rows j and h-1-j for the top and bottom border, capped by
            // yHoleOffset.
            List<int> bln = Enumerable.Range(0, w).SelectMany(i => i012.Select(n => i * 3 + n)).ToList();
            List<byte> bLn = Enumerable.Repeat(0, w).SelectMany(fn => bdrBgr).ToList();
            bt = (int)Math.Min(Math.Round(BorderThickness / 500.0), Math.Floor(yHoleOffset / 500.0));
            for (int j = 0; j < bt; j++)
            {
                int by = j * stride;
                int be = (h - 1) * stride - by;
                bln.ForEach(i => pxls[by + i] = bLn[i]);
                bln.ForEach(i => pxls[be + i] = bLn[i]);
            }
            // Holes
            int nx = (int)Math.Floor((Width - 1.0 * xHoleOffset) / xHoleSeparation);
            int ny = (int)Math.Floor((Height - 1.0 * yHoleOffset) / yHoleSeparation);
            // Each hole is drawn over an 11 by 11 pixel window centred on its rounded centre.
            List<int> d5 = new List<int> { -5, -4, -3, -2, -1, 0, 1, 2, 3, 4, 5 };
            if (xHoleSeparation > 0 && yHoleSeparation > 0)
            {
                for (int i = 0; i < nx; i++)
                {
                    // The hole centre is kept as a double for shading, and rounded to a pixel to
                    // anchor the window.
                    double xd = xHoleOffset / 500.0 + i * (xHoleSeparation / 500.0);
                    int xi = (int)Math.Round(xd);
                    int x3 = xi * 3;
                    for (int j = 0; j < ny; j++)
                    {
                        double yd = yHoleOffset / 500.0 + j * (yHoleSeparation / 500.0);
                        int yi = (int)Math.Round(yd);
                        int yss = yi * stride;
                        d5.ForEach(dx => d5.ForEach(dy => HoleBytes(xd, yd, xi + dx, yi + dy, bgr)
                            .ForEach(hb =>
                            {
                                // Writes are skipped for window pixels that fall outside the
                                // image.
                                if (yi + dy >= 0 && yi + dy < h && xi + dx >= 0 && xi + dx < w)
                                { pxls[yss + dy * stride + x3 + dx * 3 + hb.Item1] = hb.Item2; }
                            })));
                    }
                }
            }
            // The second hole grid is drawn only for Pegboard Multi when all four second-grid
            // values are at least 5000. That puts every hole centre at pixel 10 or more, so the ±5
            // window can never go below zero.
            if (FittingType == "Pegboard Multi" && 
                x2HoleOffset >= 5000 && x2HoleSeparation >= 5000 && 
                y2HoleOffset >= 5000 && y2HoleSeparation >= 5000)
            {
                nx = (int)Math.Floor((Width - 1.0 * x2HoleOffset) / x2HoleSeparation);
                ny = (int)Math.Floor((Height - 1.0 * y2HoleOffset) / y2HoleSeparation);
                if (x2HoleSeparation > 0 && y2HoleSeparation > 0)
                {
                    for (int i = 0; i < nx; i++)
                    {
                        double xd = x2HoleOffset / 500.0 + i * (x2HoleSeparation / 500.0);
                        int xi = (int)Math.Round(xd);
                        int x3 = xi * 3;
                        for (int j = 0; j < ny; j++)
                        {
                            double yd = y2HoleOffset / 500.0 + j * (y2HoleSeparation / 500.0);
                            int yi = (int)Math.Round(yd);
                            int yss = yi * stride;
                            d5.ForEach(dx => d5.ForEach(dy => 
                                HoleBytes(xd, yd, xi + dx, yi + dy, bgr)
                                    .ForEach(hb =>
                                    {
                                        if (yi + dy < h && xi + dx < w) { pxls[yss + dy * stride + x3 + dx * 3 + hb.Item1] = hb.Item2; }
                                    })));
                        }
                    }
                }
            }
            // If a later call has replaced the token, this result is discarded and the newer image
            // stands.
            if (makingFullPegboardImage == inst)
            {
                pegboardImage = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr24, null, pxls, stride);
                AssignPegboardImage();
            }
        }
        /// <summary>
        /// Shades one window pixel by its distance from the hole centre, divided by 7 and clamped
        /// to 0..1, then scales each channel by it. The centre is dark and pixels 7 or more away
        /// keep the fill colour: at distance 3.5 the factor is 0.5, so a channel value of 200
        /// becomes 100. Returns (channel offset, value) pairs.
        /// </summary>
        public List<Tuple<int, byte>> HoleBytes(double xd, double yd, int xi, int yi, List<byte> bgr)
        {
            double dbl = Math.Max(0, Math.Min(Math.Sqrt((xd - 0.5 - xi) * (xd - 0.5 - xi) + (yd - 0.5 - yi) * (yd - 0.5 - yi)) / 7, 1));
            return new List<Tuple<int, byte>> { new Tuple<int, byte>(0, Convert.ToByte(bgr[0] * dbl)), new Tuple<int, byte>(1, Convert.ToByte(bgr[1] * dbl)), new Tuple<int, byte>(2, Convert.ToByte(bgr[2] * dbl)) };
        }
        /// <summary>
        /// Space measure that depends on FittingType. Unlisted types give 0.
        /// </summary>
        public long AvailableSpace
        {
            get
            {
                switch(FittingType)
                {
                    case "Shelf":
                    case "Bar":
                    case "Curved Shelf":
                        // Worked example: Width 120000, edgeSeparation 1000, minimumSeparation
                        // 500, minimumFacingWidth 10000, widths 20000, 30000 and 5000 give
                        // 120000-2000-1000-(20000+30000+10000) = 57000. Narrow positions count as
                        // the minimum facing width.
                        if (Positions.Count == 0) { return Width - 2 * edgeSeparation; }
                        return Width - 2 * edgeSeparation - (Positions.Count - 1) * minimumSeparation - Positions.Sum(psn => Math.Max(psn.Width, minimumFacingWidth));
                    // Pallets have no edge separation or minimum facing width; only the gaps
                    // between positions and their actual widths are subtracted.
                    case "Pallet":
                        if (Positions.Count == 0) { return Width; }
                        return Width - (Positions.Count - 1) * minimumSeparation - Positions.Sum(psn => psn.Width);
                    case "Chest":
                        if(Positions.Count == 0) { return Width - 2 * edgeSeparation - leftWall - rightWall; }
                        if(Flow == "Manual")
                        {
                            // In Manual flow a chest counts one width per RowX group, the widest
                            // position in it but at least minimumFacingWidth, and one gap between
                            // each pair of rows.
                            List<long> rowWidths = Positions.GroupBy(psn => psn.RowX).Select(grp => Math.Max(minimumFacingWidth, grp.Max(psn => psn.Width))).ToList();
                            return Width - 2 * edgeSeparation - leftWall - rightWall - (rowWidths.Count - 1) * minimumSeparation - rowWidths.Sum();
                        }
                        return Width - 2 * edgeSeparation - leftWall - rightWall - (Positions.Count - 1) * minimumSeparation - Positions.Sum(psn => Math.Max(psn.Width, minimumFacingWidth));
                    case "Pegboard":
                    case "Pegboard Multi":
                        // Width scaled by the square root of the fraction of board area covered by
                        // positions. Positions covering a quarter of the board give Width/2.
                        return Convert.ToInt64(Width * Math.Sqrt(Positions.Sum(psn => (double)psn.Height * (double)psn.Width) / ((double)Height * (double)Width)));
                    case "Table":
                        // Each rounded corner of radius r takes away the square r² and adds back
                        // the quarter circle πr²/4.
                        double totalArea = Depth * Width;
                        if (FrontLeftRadius > 0)
                        {
                            totalArea += Math.PI * frontLeftRadius * frontLeftRadius / 4 - frontLeftRadius * frontLeftRadius;
                        }
                        if (FrontRightRadius > 0)
                        {
                            totalArea += Math.PI * FrontRightRadius * FrontRightRadius / 4 - FrontRightRadius * FrontRightRadius;
                        }
                        if (BackLeftRadius > 0)
                        {
                            totalArea += Math.PI * BackLeftRadius * BackLeftRadius / 4 - BackLeftRadius * BackLeftRadius;
                        }
                        if (BackRightRadius > 0)
                        {
                            totalArea += Math.PI * BackRightRadius * BackRightRadius / 4 - BackRightRadius * BackRightRadius;
                        }
                        double usedArea = Positions.Sum(psn => (double)psn.Width * (double)psn.Depth);
                        // The used-area fraction is clamped to 0..1 before
                        // Width*(1-sqrt(1-fraction)) is taken. A half-used table gives about
                        // 0.29*Width.
                        return Convert.ToInt64(Width * (1 - Math.Sqrt(1 - Math.Max(0, Math.Min(1,usedArea / totalArea)))));

                    default: return 0;
                }
            }
        }
        /// <summary>
        /// With no bays the application describes the object. Otherwise the text is the translated
        /// type, the fitting index, the translated word for bay and the bay index.
        /// </summary>
        public string Description
        {
            get
            {
                if (Planogram.Bays.Count == 0)
                { return Planogram.Doc.App.DescribeObject(this); }
                else
                {
                    return Planogram.Doc.App.LanguageSubstitution(FittingType) + " " + FittingIndex + " " + SpannerLanguage.Bay + " " + BayIndex; 
                }
            }
        }
        /// <summary>
        /// Face numbers: 1 front, 5 left, 2 right, 3 top, 4 bottom, 6 back, 0 riser. Each property
        /// returns null when the image is absent or Images is null.
        /// </summary>
        public BitmapSource FrontSideImage => Images != null && Images.ContainsKey(1) ? Images[1] : null;
        public BitmapSource LeftSideImage => Images != null && Images.ContainsKey(5) ? Images[5] : null;
        public BitmapSource RightSideImage => Images != null && Images.ContainsKey(2) ? Images[2] : null;
        public BitmapSource TopSideImage => Images != null && Images.ContainsKey(3) ? Images[3] : null;
        public BitmapSource BottomSideImage => Images != null && Images.ContainsKey(4) ? Images[4] : null;
        public BitmapSource BackSideImage => Images != null && Images.ContainsKey(6) ? Images[6] : null;
        public BitmapSource RiserSideImage => Images != null && Images.ContainsKey(0) ? Images[0] : null;
        /// <summary>
        /// Alias of AngleDownDesc that raises its own change notification.
        /// </summary>
        public string Slope
        {
            set { AngleDownDesc = value; NotifyPropertyChanged("Slope"); }
            get
            {
                return AngleDownDesc;
            }
        }
        /// <summary>
        /// Assigning Flow goes through SetMerchFlow, which records undo and re-merchandises.
        /// Setflow below only stores the value and notifies.
        /// </summary>
        public string Flow
        {
            get
            {
                return flow;
            }
            set
            {
                SetMerchFlow(value);
            }
        }
        /// <summary>
        /// ZFlowIndex is derived from zFlow, so both notifications are raised.
        /// </summary>
        public string ZFlow
        {
            get
            {
                return zFlow;
            }
            set
            {
                zFlow = value;
                NotifyPropertyChanged("ZFlow");
                NotifyPropertyChanged("ZFlowIndex");
            }
        }
        /// <summary>
        /// Maps the depth flow name to a list index; any other text gives -1.
        /// </summary>
        public int ZFlowIndex
        {
            get
            {
                switch(zFlow)
                {
                    case "Front to Back": return 0;
                    case "Back to Front": return 1;
                    case "Spread Even": return 2;
                    case "Facings": return 3;
                    default: return -1;
                }
            }
        }
        public int UnitsStock => unitsStock;
        /// <summary>
        /// Caches the summed stock of all positions. The call flag decides whether the planogram is
        /// told to refresh ThreeDTabColour.
        /// </summary>
        public void SetUnitsStock(bool call)
        {
            unitsStock = Positions.Sum(psn => psn.UnitsStock);
            if (Planogram != null && call) { Planogram.CallPropertyChanged("ThreeDTabColour"); }
        }
        public void Setflow(string val)
        {
            flow = val;
            NotifyPropertyChanged("Flow");
        }
        /// <summary>
        /// Builds the undo record for a flow change and returns null for empty, unchanged or
        /// unrecognised values. It does not assign flow, but for chests it already rearranges
        /// positions.
        /// </summary>
        public DoingObj SetFlow(string val)
        {
            if (String.IsNullOrEmpty(val) || val == flow)
            { return null; }
            // Snapshot of the positions of every fitting that holds one of these positions, taken
            // before any Chest rearrangement below.
            List<Tuple<PositionObj, List<Tuple<PropertyInfo, object>>>> nubPsns = Positions.Select(psn => psn.Fitting).Distinct().SelectMany(ft => ft.PositionsDetails()).ToList();
            // Switching a chest to Manual gives each position its own row, in current order.
            if(fittingType == "Chest" && val == "Manual")
            {
                for(int i = 0; i < Positions.Count; i++)
                {
                    Positions[i].RowX = i;
                    Positions[i].RowY = 0;
                }
            }
            else if(fittingType == "Chest" && flow == "Manual")
            {
                List<PositionObj> lst = Positions.ToList();
                Positions.Clear();
                foreach (PositionObj psn in lst.OrderBy(psn => psn.RowX).ThenBy(psn => psn.RowY))
                {
                    Positions.Add(psn);
                }
            }
            switch (val)
            {
                case "Left to Right":
                case "Right to Left":
                case "Spread Even":
                case "Facings":
                case "Manual":
                case "Block":
                case "Brick":
                case "Row/Column":
                case "Split Row":
                case "Split Column":
                case "Pinwheel":
                    // Canonical English names are stored as they are, with position details read
                    // after any rearrangement above.
                    return new DoingObj(Planogram.Doc) { doingAction = "Change Flow", referenceObject1 = flow, referenceObject2 = val, targetObject = this, doingReference = "Flow", positionsDetails = PositionsDetails() };
                default:
                    // Translated names are matched through SpannerLanguage and stored as their
                    // canonical English name. The translated Facings and Manual entries carry the
                    // earlier snapshot.
                    if (val == SpannerLanguage.Left + " " + SpannerLanguage.to + " " + SpannerLanguage.Right)
                    { return new DoingObj(Planogram.Doc) { doingAction = "Change Flow", referenceObject1 = flow, referenceObject2 = "Left to Right", targetObject = this, doingReference = "Flow", positionsDetails = PositionsDetails() }; }
                    else if (val == SpannerLanguage.Right + " " + SpannerLanguage.to + " " + SpannerLanguage.Left)
                    { return new DoingObj(Planogram.Doc) { doingAction = "Change Flow", referenceObject1 = flow, referenceObject2 = "Right to Left", targetObject = this, doingReference = "Flow", positionsDetails = PositionsDetails() }; }
                    else if (val == SpannerLanguage.Spread + " " + SpannerLanguage.Even)
                    { return new DoingObj(Planogram.Doc) { doingAction = "Change Flow", referenceObject1 = flow, referenceObject2 = "Spread Even", targetObject = this, doingReference = "Flow", positionsDetails = PositionsDetails() }; }
                    else if (val == SpannerLanguage.Facings)
                    { return new DoingObj(Planogram.Doc) { doingAction = "Change Flow", referenceObject1 = flow, referenceObject2 = "Facings", positionsDetails = nubPsns, targetObject = this, doingReference = "Flow" }; }
                    else if (val == SpannerLanguage.Manual)
                    { return new DoingObj(Planogram.Doc) { doingAction = "Change Flow", referenceObject1 = flow, referenceObject2 = "Manual", positionsDetails = nubPsns, targetObject = this, doingReference = "Flow" }; }
                    else return null;
            }
        }
        /// <summary>
        /// The possibly null undo record is queued, then flow takes the canonical name from it, or
        /// the raw value if there is none. After that the fitting is re-merchandised. Flow is
        /// notified even when nothing changed.
        /// </summary>
        public void SetMerchFlow(string val)
        {
            if (!String.IsNullOrEmpty(val) && val != flow)
            {
                DoingObj doing = SetFlow(val);
                Planogram.Doc.AddUndo(doing);
                flow = doing != null && doing.referenceObject2 is string stored ? stored : val;
                Merchandise(true);
            }
            NotifyPropertyChanged("Flow");
        }
        /// <summary>
        /// Fitting IDs are "F" followed by the invariant-formatted number.
        /// </summary>
        public string ID => "F" + id.ToString(CultureInfo.InvariantCulture);
        public string PlanogramID
        {
            // Without a planogram the text "ERROR" is returned.
            get { if (Planogram != null) { return Planogram.ID; } return "ERROR"; }
        }
        public string PositionIDs
        {
            get
            {
                if (Positions.Count == 0) { return "none"; }
                return String.Join(", ", Positions.Select(psn => psn.ID));
            }
        }
        /// <summary>
        /// Takes the next number from the application-wide counter and marks the planogram as
        /// editing a new fitting. A merchandise angle of 9000 is set with radians 0, sine 0 and
        /// cosine 1. SetLabel runs last, after all fields it may read are set.
        /// </summary>
        public FittingObj(PlanogramObj planogram)
        {
            id = MainWindow.SharedApp.fittingID++;
            typeIndex = TypeIndexFitting;
            // Five empty slots for front-on drawings.
            frontOnDrawings = new List<FrontOnDrawingObj> { null, null, null, null, null };
            threeDFaces = new List<List<ThreeDFaceObj>>();
            threeDModels = new List<ThreeDModelObj>();
            Images = new Dictionary<int, BitmapSource>();
            Planogram = planogram;
            Planogram.editting = "NewFitting";
            Positions = new ObservableCollection<PositionObj>();
            positionModels = new List<ThreeDModelObj>();
            Colour = "DarkGray";
            BorderColour = "DimGray";
            riserColour = "#30000000";
            riserBorderColour = "DimGray";
            merchandiseAngle = 9000;
            merchandiseAngleRadians = 0;
            sinMerchandiseAngle = 0;
            cosMerchandiseAngle = 1;
            BorderThickness = 5000;
            flow = "Left to Right";
            zFlow = "Front to Back";
            encapsulate = new EncapsulateObj(this);
            // Captures Depth as it stands during construction.
            maxMerchDepth = Depth;
            SetLabel();
        }
        /// <summary>
        /// Export shape for one fixture: coordinates divided by 1000 and written in invariant
        /// culture, with each position's own export nested inside.
        /// </summary>
        public object LogicalFixtureData(List<int> classificationIndices)
        {
            return new 
            { 
                fixtureid = ID,
                xfacing = (X/1000.0).ToString(CultureInfo.InvariantCulture), 
                yfacing = (Y/1000.0).ToString(CultureInfo.InvariantCulture),
                products_count = Positions.Count, 
                products = Positions.Select(psn => psn.LogicalFixtureData(classificationIndices))};
        }
        /// <summary>
        /// Moves the fitting to the adjacent notch. NearestNotch is 1-based, hence i-1. On a notch
        /// it moves one full separation. Otherwise it snaps to the notch in the chosen direction.
        /// Example: NotchOffset 1000, separation 2500 and top 6500 give nv 6000; up gives df 2000,
        /// reaching 8500, and down gives df -500, reaching 6000.
        /// </summary>
        public void ChangeNotch(bool isDown)
        {
            BayObj bay = Bay();
            if (bay != null)
            {
                int i = bay.NearestNotch(TopOfFitting);
                long df, nv = bay.NotchOffset + Convert.ToInt64(i - 1) * bay.NotchSeparation;
                if (nv == TopOfFitting)
                {
                    df = isDown ? -bay.NotchSeparation : bay.NotchSeparation;
                }
                else if (nv > TopOfFitting & isDown) { df = (nv - bay.NotchSeparation - TopOfFitting); }
                else if (nv > TopOfFitting | isDown)
                { df = nv - TopOfFitting; }
                else
                { df = (nv + bay.NotchSeparation - TopOfFitting); }
                // The clash test uses the minimum-vertical-facings shape shifted by df.
                PhysicalObj minVertFacingObj = MinimumVerticalFacingsObject();
                minVertFacingObj.Y += df;
                List<PhysicalObj> clashes = Planogram.PhysicalObjectsClash(minVertFacingObj);
                List<PhysicalObj> within = new List<PhysicalObj> { this };
                within.AddRange(Positions);
                // The GroupJoin removes clashes with this fitting or its own positions.
                List<PhysicalObj> actualClashes = clashes.GroupJoin(within, cl => cl, ig => ig, (cl, ig) => new { clash = cl, ignore = ig.Count() })
                    .Where(fn => fn.ignore == 0).Select(fn => fn.clash).ToList();
                bool moveFitting = actualClashes.Count == 0;
                // A downward move is still allowed if every clash is a position with vertical
                // facings whose single-facing shape would not clash. In that case dropping facings
                // would make room.
                if (!moveFitting & isDown)
                {
                    // Check if actual clashes are facings that can be removed
                    if (actualClashes.All(obj => obj.typeIndex == TypeIndexPosition && ((PositionObj)obj).VerticalFacings > 0))
                    {
                        if (!actualClashes.Select(obj => ((PositionObj)obj).SingleVerticalFacingObject()).ToList().Any(obj => Planogram.PhysicalObjectsClash(obj, minVertFacingObj)))
                        {
                            moveFitting = true;
                        }
                    }
                }
                if (moveFitting)
                {
                    // The move is applied through the document so it can be undone, with the old Y
                    // in long1 and the new Y in long2.
                    DoingObj doing = new DoingObj(Planogram.Doc) { doingAction = "Change Position", doingReference = "Y", long1 = Y, long2 = Y + df, targetObject = this };
                    Planogram.Doc.AddAndDo(doing);
                }
            }
        }
        /// <summary>
        /// Splits a fitting that spans bays (strict overlap) into one clone per bay. The left piece
        /// runs from X to the first bay's right edge, middle pieces take each bay's X and width,
        /// and the right piece runs from the last bay's X to X2. A fitting from 0 to 3000 over bays
        /// 0-1000, 1000-2000 and 2000-3000 gives three pieces 1000 wide. Positions and their
        /// details go into the action for redistribution.
        /// </summary>
        public void SplitFitting()
        {
            List<BayObj> bs = Planogram.Bays.Where(b => b.X2 > X & b.X < X2).ToList();
            if (bs.Count > 1)
            {
                FittingObj lft = Clone();
                lft.Width = bs.First().X2 - X;
                List<FittingObj> lst = new List<FittingObj> { lft };
                if (bs.Count > 2)
                {
                    for (int i = 1; i < bs.Count - 1; i++)
                    {
                        FittingObj mid = Clone();
                        mid.X = bs[i].X;
                        mid.Width = bs[i].Width;
                        lst.Add(mid);
                    }
                }
                FittingObj rgt = Clone();
                rgt.X = bs.Last().X;
                rgt.Width = X2 - bs.Last().X;
                lst.Add(rgt);
                Planogram.Doc.AddAndDo(new DoingObj(Planogram.Doc) { doingAction = "Split Fitting", targetObject = this, positionsDetails = PositionsDetails(), referenceObject2 = lst, referenceObject3 = Positions.ToList() });
            }
        }
        /// <summary>
        /// Each distinct product is counted once even if it has several positions. NaN and infinite
        /// values are dropped before summing.
        /// </summary>
        public double GetSales(int measureIndex, int outletIndex, int durationIndex, int yearIndex)
        {
            return Positions.Select(psn => psn.Product).Distinct().Select(pr => pr.GetSalesValue(outletIndex, durationIndex, yearIndex, measureIndex)).Where(dbl => Double.IsFinite(dbl)).Sum();
        }
        public double GetSales(MeasureObj measure, int outletIndex, int durationIndex, int yearIndex)
        {
            return GetSales(measure.index, outletIndex, durationIndex, yearIndex);
        }
        /// <summary>
        /// A multiplier of zero or less falls back to the application's LinearMultiplier. The
        /// result is sales per unit of Width times that multiplier.
        /// </summary>
        public double SalesPerLinear(MeasureObj measure, int outletIndex, int durationIndex, int yearIndex, double linearMultiplier = 0.0)
        {
            if (linearMultiplier <= 0.0) { linearMultiplier = Planogram.Doc.App.LinearMultiplier; }
            return GetSales(measure.index, outletIndex, durationIndex, yearIndex) / (Width * linearMultiplier);
        }
        public double SalesPerLinear(int measureIndex, int outletIndex, int durationIndex, int yearIndex, double linearMultiplier = 0.0)
        {
            if (linearMultiplier <= 0.0) { linearMultiplier = Planogram.Doc.App.LinearMultiplier; }
            return GetSales(measureIndex, outletIndex, durationIndex, yearIndex) / (Width * linearMultiplier);
        }
        /// <summary>
        /// Pairs each position with its property-value snapshot, for undo records.
        /// </summary>
        public List<Tuple<PositionObj, List<Tuple<PropertyInfo, object>>>> PositionsDetails()
        {
            return Positions.Select(psn => new Tuple<PositionObj, List<Tuple<PropertyInfo, object>>>(psn, psn.PositionDetails())).ToList();
        }
    }
}
