/*
 * Holds a product's stored state: its document, codes, look, sales working values and the measures
 * of each packing, with most setters raising change notifications. Measure setters go through
 * DimensionChanged, which re-merchandises every fitting that holds one of the product's positions.
 * Colour setters copy the new value onto each position. The display properties format the working
 * sales values, or give an empty string when a value is not finite. NewPlacementDimensions chooses
 * a packing block for a new position, WeeklyMovement walks the document's movement protocol for
 * one planogram, and ProductExtension builds and caches one view object per type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    /// <summary>
    /// Merchandising types of a product's 3-D faces: unit, tray, case and other packing.
    /// </summary>
    public enum ThreeDMerchTypes { Unit = 0, Tray = 1, Case = 2, Other = 3 }

    // The stored state of a product: its document, codes, classifications, sales, dimensions of
    // each packing (unit, tray, case, other) and the working values that analyses write.
    public partial class ProductObj
    {
        /// <summary>
        /// The owning document, read by OnSelectedPlanogram, Planogram and WeeklyMovement; the Doc
        /// setter assigns it without raising any notification.
        /// </summary>
        private DocumentObj doc;
        private string iD;
        private string name;
        private string upc;
        private string spannerUPC;
        public string library;
        public DateTime libraryTime;
        private string colour;
        private string borderColour;
        private long borderThickness;
        private string imageOverride;
        private string defaultMerchandisingStyle;
        private string unitOfMeasurement;
        private double producSize;
        private bool hasDimensions;

        /// <summary>
        /// Unit measures, then the tray, case and other blocks; NewPlacementDimensions returns them
        /// in height, width, depth order.
        /// </summary>
        private long height;
        private long width;
        private long depth;
        private long trayHeight;
        private long trayWidth;
        private long trayDepth;
        private int trayHigh;
        private int trayWide;
        private int trayDeep;
        private int trayCount;
        private long caseHeight;
        private long caseWidth;
        private long caseDepth;
        private int caseHigh;
        private int caseWide;
        private int caseDeep;
        private int caseCount;
        private long otherHeight;
        private long otherWidth;
        private long otherDepth;
        private int otherHigh;
        private int otherWide;
        private int otherDeep;
        private int otherCount;
        private long holeFromTop;
        private long holeFromLeft;
        private long squeezeHeight;
        private long squeezeWidth;
        private long squeezeDepth;
        private long nestHeight;
        private long nestWidth;
        private long nestDepth;
        /// <summary>
        /// Stack limits per packing, chosen by MerchMaxStack from a style name.
        /// </summary>
        private int maxStack;
        private int maxTrayStack;
        private int maxCaseStack;
        private int maxOtherStack;

        private string shapeID;
        private string trayShapeID;
        private string caseShapeID;
        private string otherShapeID;
        private ShapeObj shape;
        private ShapeObj trayShape;
        private ShapeObj caseShape;
        private ShapeObj otherShape;

        // Working values: dbl and vars hold the results of the last calculation run over the
        // products; the sales figures come from the coverage and substitution models.
        public double dbl;
        public List<object> vars;
        public HighlightValueObj highlight;
        private bool selectedInList;
        /// <summary>
        /// Raises a notification on each set, even when the value is unchanged.
        /// </summary>
        public bool SelectedInList { get { return selectedInList; } set { selectedInList = value; NotifyPropertyChanged(); } }
        public Dictionary<string, long> displayAlternateLoose;
        public Dictionary<string, BitmapSource> exportImages;
        public double predictedSales;
        public double baseSales;
        public double incrementalSales;
        public double merchAdjustment;
        /// <summary>
        /// Starts as NaN rather than 0, so a reader can tell it apart from a calculated zero with
        /// double.IsFinite.
        /// </summary>
        public double merchandisingIndex = double.NaN;
        /// <summary>
        /// Both stay null until a coverage run sets them; BalanceIndex and OutletDistribution then
        /// return NaN, and BalanceIndexDisplay shows an empty string.
        /// </summary>
        public CoverageProductBalance balance;
        public CoverageBaseSalesSource baseSalesSource;

        /// <summary>
        /// Only swaps the reference; nothing is re-merchandised or recalculated when the document
        /// changes.
        /// </summary>
        public DocumentObj Doc
        {
            get { return doc; }
            set { doc = value; }
        }
        public ObservableCollection<string> Classifications { get; set; }
        /// <summary>
        /// Returns the same collection instance as Classifications, so an edit through either name
        /// shows in both.
        /// </summary>
        public ObservableCollection<string> ClassificationValues { get { return Classifications; } }
        public ObservableCollection<string> Groupings { get; set; }
        public ObservableCollection<SubstitutionObj> Substitutes { get; set; }
        public double[] Sales { get; set; }
        public List<object> Calculations { get; set; }

        public string ID
        {
            // The string getters here, like Name, UPC and Library, turn a null field into an empty
            // string, so callers can Trim or compare without a null check.
            get { return iD ?? string.Empty; }
            set { iD = value; NotifyPropertyChanged(); }
        }
        public string Name
        {
            get { return name ?? string.Empty; }
            set { name = value; NotifyPropertyChanged(); }
        }
        public string UPC
        {
            get { return upc ?? string.Empty; }
            // UPC13 and UPC813 are derived from UPC, so their notifications are raised here too;
            // otherwise bound views of them would go stale.
            set { upc = value; NotifyPropertyChanged(); NotifyPropertyChanged("UPC13"); NotifyPropertyChanged("UPC813"); }
        }
        /// <summary>
        /// The code Spanner gave the product when it had none of its own.
        /// </summary>
        public string SpannerUPC
        {
            get { return spannerUPC ?? string.Empty; }
            set { spannerUPC = value; NotifyPropertyChanged(); }
        }
        /// <summary>
        /// The UPC as a 13-digit code, left-padded with zeros; other codes are returned as they
        /// are.
        /// </summary>
        public string UPC13
        {
            get
            {
                string u = UPC.Trim();
                // A non-empty all-digit code shorter than 13 is padded: "12345" becomes
                // "0000000012345". A code of 13 or more digits, or one holding any non-digit,
                // comes back trimmed but otherwise unchanged, and an empty one stays empty.
                return u.Length > 0 && u.Length < 13 && u.All(char.IsDigit) ? u.PadLeft(13, '0') : u;
            }
        }
        /// <summary>
        /// The UPC as an 8-digit code when it has 8 digits or fewer, else as a 13-digit code.
        /// </summary>
        public string UPC813
        {
            get
            {
                string u = UPC.Trim();
                // Empty or non-numeric codes return trimmed as they are, before any padding is
                // tried.
                if (u.Length == 0 || !u.All(char.IsDigit)) { return u; }
                // "1234" becomes "00001234" and exactly 8 digits stays as it is; "123456789" goes
                // through UPC13 and becomes "0000123456789".
                return u.Length <= 8 ? u.PadLeft(8, '0') : UPC13;
            }
        }
        public string Library
        {
            get { return library ?? string.Empty; }
            set { library = value; NotifyPropertyChanged(); }
        }
        /// <summary>
        /// The code the product is known by in its product library: its ID.
        /// </summary>
        public string LibraryCode { get { return ID; } }
        public string Colour
        {
            get { return colour; }
            // Positions is snapshotted with ToList before each position's Colour is set, and a
            // null Positions skips the copy.
            set { colour = value; NotifyPropertyChanged(); Positions?.ToList().ForEach(psn => psn.Colour = value); }
        }
        public string BorderColour
        {
            get { return borderColour; }
            set { borderColour = value; NotifyPropertyChanged(); Positions?.ToList().ForEach(psn => psn.BorderColour = value); }
        }
        public long BorderThickness
        {
            get { return borderThickness; }
            set { borderThickness = value; NotifyPropertyChanged(); }
        }
        public string ImageOverride
        {
            get { return imageOverride ?? string.Empty; }
            set { imageOverride = value; NotifyPropertyChanged(); }
        }
        public string DefaultMerchandisingStyle
        {
            // Unlike the string properties above, this getter can return null;
            // NewPlacementDimensions treats null like any other name that is not Tray, Case or
            // Other, that is as the unit style.
            get { return defaultMerchandisingStyle; }
            set { defaultMerchandisingStyle = value; NotifyPropertyChanged(); }
        }
        public string UnitOfMeasurement
        {
            get { return unitOfMeasurement ?? string.Empty; }
            set { unitOfMeasurement = value; NotifyPropertyChanged(); }
        }
        public double ProductSize
        {
            get { return producSize; }
            set { producSize = value; NotifyPropertyChanged(); }
        }
        public bool OnSelectedPlanogram
        {
            // False when there is no document or no selected planogram; otherwise true as soon as
            // one position sits on the selected planogram.
            get { return doc != null && doc.SelectedPlanogram != null && Positions.Any(psn => psn.Planogram == doc.SelectedPlanogram); }
        }
        /// <summary>
        /// The selected planogram of the product's document, for per-planogram measures.
        /// </summary>
        public PlanogramObj Planogram { get { return doc?.SelectedPlanogram; } }
        public List<PositionObj> GetPositions()
        {
            // ToList makes a new list, so a caller can add or remove items without changing
            // Positions itself.
            return Positions.ToList();
        }
        public string BalanceIndexDisplay
        {
            // N2 in the current culture, for example 1.2345 shows as "1.23" with a dot for
            // decimals; NaN or infinity gives an empty string.
            get { return double.IsFinite(BalanceIndex) ? BalanceIndex.ToString("N2", CultureInfo.CurrentCulture) : string.Empty; }
        }
        public string BaseSalesDisplay
        {
            // The sales displays use one decimal place, N1, and give an empty string for NaN or
            // infinity in the same way.
            get { return double.IsFinite(baseSales) ? baseSales.ToString("N1", CultureInfo.CurrentCulture) : string.Empty; }
        }
        public string IncrementalSalesDisplay
        {
            get { return double.IsFinite(incrementalSales) ? incrementalSales.ToString("N1", CultureInfo.CurrentCulture) : string.Empty; }
        }
        public string PredictedSalesDisplay
        {
            get { return double.IsFinite(predictedSales) ? predictedSales.ToString("N1", CultureInfo.CurrentCulture) : string.Empty; }
        }
        /// <summary>
        /// What the Products tab sorts by (its headers' Tags), and the outlet distribution behind the base sales that its Distribution column shows.
        /// </summary>
        public double BaseSales { get { return baseSales; } }
        /// <summary>
        /// NaN when no base sales source has been set.
        /// </summary>
        public double OutletDistribution { get { return baseSalesSource == null ? double.NaN : baseSalesSource.DistOutlet; } }
        public string OutletDistributionDisplay { get { return CoverageBaseSalesSource.Percent(OutletDistribution); } }
        public double BalanceIndex { get { return balance == null ? double.NaN : balance.Index; } }
        public double IncrentalSales { get { return incrementalSales; } }
        public double PredictedSales { get { return predictedSales; } }

        // A change of a packing dimension re-merchandises the fittings that hold the product.
        private void DimensionChanged(string propertyName)
        {
            // The property's own notification comes first, then HasDimensions, since any measure
            // can change whether the product counts as having dimensions.
            NotifyPropertyChanged(propertyName);
            NotifyPropertyChanged("HasDimensions");
            if (Positions != null)
            {
                // Distinct means a fitting holding several of the product's positions is
                // merchandised once. The list is built first, so Positions is not being enumerated
                // while Merchandise runs, and positions with no fitting are skipped.
                foreach (FittingObj fitting in Positions.Select(psn => psn.Fitting).Where(ft => ft != null).Distinct().ToList())
                {
                    fitting.Merchandise(true);
                }
            }
        }
        /// <summary>
        /// Every measure and count setter below calls DimensionChanged, so setting several of them
        /// in a row merchandises the fittings again after each one.
        /// </summary>
        public long Height { get { return height; } set { height = value; DimensionChanged("Height"); } }
        public long Width { get { return width; } set { width = value; DimensionChanged("Width"); } }
        public long Depth { get { return depth; } set { depth = value; DimensionChanged("Depth"); } }
        public long TrayHeight { get { return trayHeight; } set { trayHeight = value; DimensionChanged("TrayHeight"); } }
        public long TrayWidth { get { return trayWidth; } set { trayWidth = value; DimensionChanged("TrayWidth"); } }
        public long TrayDepth { get { return trayDepth; } set { trayDepth = value; DimensionChanged("TrayDepth"); } }
        public int TrayHigh { get { return trayHigh; } set { trayHigh = value; DimensionChanged("TrayHigh"); } }
        public int TrayWide { get { return trayWide; } set { trayWide = value; DimensionChanged("TrayWide"); } }
        public int TrayDeep { get { return trayDeep; } set { trayDeep = value; DimensionChanged("TrayDeep"); } }
        public int TrayCount { get { return trayCount; } set { trayCount = value; DimensionChanged("TrayCount"); } }
        public long CaseHeight { get { return caseHeight; } set { caseHeight = value; DimensionChanged("CaseHeight"); } }
        public long CaseWidth { get { return caseWidth; } set { caseWidth = value; DimensionChanged("CaseWidth"); } }
        public long CaseDepth { get { return caseDepth; } set { caseDepth = value; DimensionChanged("CaseDepth"); } }
        public int CaseHigh { get { return caseHigh; } set { caseHigh = value; DimensionChanged("CaseHigh"); } }
        public int CaseWide { get { return caseWide; } set { caseWide = value; DimensionChanged("CaseWide"); } }
        public int CaseDeep { get { return caseDeep; } set { caseDeep = value; DimensionChanged("CaseDeep"); } }
        public int CaseCount { get { return caseCount; } set { caseCount = value; DimensionChanged("CaseCount"); } }
        public long OtherHeight { get { return otherHeight; } set { otherHeight = value; DimensionChanged("OtherHeight"); } }
        public long OtherWidth { get { return otherWidth; } set { otherWidth = value; DimensionChanged("OtherWidth"); } }
        public long OtherDepth { get { return otherDepth; } set { otherDepth = value; DimensionChanged("OtherDepth"); } }
        public int OtherHigh { get { return otherHigh; } set { otherHigh = value; DimensionChanged("OtherHigh"); } }
        public int OtherWide { get { return otherWide; } set { otherWide = value; DimensionChanged("OtherWide"); } }
        public int OtherDeep { get { return otherDeep; } set { otherDeep = value; DimensionChanged("OtherDeep"); } }
        public int OtherCount { get { return otherCount; } set { otherCount = value; DimensionChanged("OtherCount"); } }
        public long HoleFromTop { get { return holeFromTop; } set { holeFromTop = value; DimensionChanged("HoleFromTop"); } }
        public long HoleFromLeft { get { return holeFromLeft; } set { holeFromLeft = value; DimensionChanged("HoleFromLeft"); } }
        public long SqueezeHeight { get { return squeezeHeight; } set { squeezeHeight = value; DimensionChanged("SqueezeHeight"); } }
        public long SqueezeWidth { get { return squeezeWidth; } set { squeezeWidth = value; DimensionChanged("SqueezeWidth"); } }
        public long SqueezeDepth { get { return squeezeDepth; } set { squeezeDepth = value; DimensionChanged("SqueezeDepth"); } }
        public long NestHeight { get { return nestHeight; } set { nestHeight = value; DimensionChanged("NestHeight"); } }
        public long NestWidth { get { return nestWidth; } set { nestWidth = value; DimensionChanged("NestWidth"); } }
        public long NestDepth { get { return nestDepth; } set { nestDepth = value; DimensionChanged("NestDepth"); } }
        public int MaxStack { get { return maxStack; } set { maxStack = value; DimensionChanged("MaxStack"); } }
        public int MaxTrayStack { get { return maxTrayStack; } set { maxTrayStack = value; DimensionChanged("MaxTrayStack"); } }
        public int MaxCaseStack { get { return maxCaseStack; } set { maxCaseStack = value; DimensionChanged("MaxCaseStack"); } }
        public int MaxOtherStack { get { return maxOtherStack; } set { maxOtherStack = value; DimensionChanged("MaxOtherStack"); } }

        /// <summary>
        /// The most units of a merchandising style that may stand on each other; 0 for no limit.
        /// </summary>
        public int MerchMaxStack(string merchStyle)
        {
            // Any name other than Tray, Case or Other, including "Unit" and null, returns the unit
            // limit.
            switch (merchStyle)
            {
                case "Tray": return maxTrayStack;
                case "Case": return maxCaseStack;
                case "Other": return maxOtherStack;
                default: return maxStack;
            }
        }
        /// <summary>
        /// Height, width and depth a new position of the product takes: the block of its
        /// default merchandising style, else the first style that has dimensions.
        /// </summary>
        public Tuple<long, long, long> NewPlacementDimensions()
        {
            string style = defaultMerchandisingStyle;
            // && binds tighter than ||, so each style is tested against its own Has check; a style
            // name that is not Tray, Case or Other is tested against the unit measures.
            if (style == "Tray" && !HasTrayDimensions || style == "Case" && !HasCaseDimensions || style == "Other" && !HasOtherDimensions || (style != "Tray" && style != "Case" && style != "Other" && !HasUnitDimensions))
            {
                // Example: the default style is "Case", there are no case measures but there are
                // unit measures, so the style falls back to "Unit" and the height, width and depth
                // are returned. When no packing has measures the result is "Other", which returns
                // the other measures even though they are empty.
                style = HasUnitDimensions ? "Unit" : HasTrayDimensions ? "Tray" : HasCaseDimensions ? "Case" : "Other";
            }
            switch (style)
            {
                case "Tray": return new Tuple<long, long, long>(trayHeight, trayWidth, trayDepth);
                case "Case": return new Tuple<long, long, long>(caseHeight, caseWidth, caseDepth);
                case "Other": return new Tuple<long, long, long>(otherHeight, otherWidth, otherDepth);
                default: return new Tuple<long, long, long>(height, width, depth);
            }
        }

        /// <summary>
        /// Weekly movement of the product in one planogram: the same protocol walk as Movement,
        /// with that planogram's outlet and channel.
        /// </summary>
        public double WeeklyMovement(PlanogramObj planogram)
        {
            // NaN when there is no document, no movement protocol or no planogram.
            if (Doc == null || Doc.movementProtocol == null || planogram == null) { return double.NaN; }
            // Protocol entries are tried in order, and the first one that gives a finite positive
            // value is returned.
            foreach (var mp in Doc.movementProtocol)
            {
                int index = -1;
                // The planogram's own outlet or channel is used when one is selected (index above
                // -1), else the document default.
                if (mp.Item2 == "Outlet") { index = planogram.SelectedOutletIndex > -1 ? planogram.SelectedOutletIndex : Doc.DefaultSelectedOutletIndex; }
                else if (mp.Item2 == "Channel") { index = planogram.SelectedChannelIndex > -1 ? planogram.SelectedChannelIndex : Doc.DefaultSelectedChannelIndex; }
                // An entry whose kind is neither Outlet nor Channel, or that still has no index,
                // is skipped.
                if (index > -1)
                {
                    // Item3 is passed less one, so an entry with 2 asks for 1. Item4 "YA" gives 0
                    // and any other value gives 1.
                    double value = GetSalesValue(index, mp.Item3 - 1, mp.Item4 == "YA" ? 0 : 1, mp.Item1.index);
                    // Zero, negative and NaN values fall through to the next entry.
                    if (double.IsFinite(value) && value > 0) { return value; }
                }
            }
            // Reached when no entry gave a positive value.
            return double.NaN;
        }

        // Views of the product made on first use, one per type (see OverlapProduct).
        private Dictionary<Type, object> extensions;
        public T ProductExtension<T>() where T : class
        {
            // The cache dictionary is created on first use.
            if (extensions == null) { extensions = new Dictionary<Type, object>(); }
            if (!extensions.TryGetValue(typeof(T), out object extension))
            {
                // T needs a public constructor that takes a ProductObj, or CreateInstance throws.
                // The new object is stored, so later calls for the same T return that same
                // instance.
                extension = Activator.CreateInstance(typeof(T), this);
                extensions[typeof(T)] = extension;
            }
            return (T)extension;
        }

        /// <summary>
        /// The product's value of each classification as the AI matching reads it, one a
        /// heading.
        /// </summary>
        public string[] ClassificationMatches => Classifications == null ? new string[0] : Classifications.ToArray();
    }
}
