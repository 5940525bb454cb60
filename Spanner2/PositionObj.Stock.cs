/*
 * Handles the stock side of a placed product: rear, vertical, cap and side-cap facing counts,
 * maximum limits, pallet layer drawings and summaries, unit counts, days and weeks of cover, and
 * bay and fitting indices. Edits follow one of two routes: the Set...(string) and SetMax...
 * methods only build a DoingObj for the caller to apply, while SetFacings, SetRFacings and the
 * Change...AddUndo methods record an undo with Planogram.Doc, store the new count and call
 * fitting.Merchandise(true). UnitsStock picks a formula by fitting type, and
 * AllPositionsUnitsStock sums it over every position of the same product on this planogram. The
 * cover, inventory-model and display strings are all derived from that sum and Movement.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;

namespace Spanner2
{
    public partial class PositionObj : PhysicalObj, INotifyPropertyChanged
    {
        #region LinearFacings
        /// <summary>
        /// Parses the text and returns the DoingObj built by LinearFacingsDoing without applying
        /// it. Empty, null or non-integer text returns null, so "3" gives a record for 3 while
        /// "3.5" or "abc" give null. Any parsed integer, including a negative one, is passed on
        /// unchecked here.
        /// </summary>
        public DoingObj SetLinearFacings(string facingsString)
        {
            if (string.IsNullOrEmpty(facingsString)) { return null; }
            int test;
            if (int.TryParse(facingsString, out test))
            {
                return LinearFacingsDoing(test);
            }
            return null;
        }
        /// <summary>
        /// Does nothing when the count is unchanged. The undo record is built before LinearFacings
        /// is assigned, so it is made while the old count is still stored.
        /// </summary>
        public void SetFacings(int numberOfFacings, bool addUndo)
        {
            if (numberOfFacings != linearFacings)
            {
                if (addUndo)
                {
                    Planogram.Doc.AddUndo(LinearFacingsDoing(numberOfFacings));
                }
                LinearFacings = numberOfFacings;
                // The fitting is merchandised only after the new count is stored, so it works from
                // the updated value.
                fitting.Merchandise(true);
            }
        }

        /// <summary>
        /// Same route as SetFacings, applied to the vertical count.
        /// </summary>
        public void SetVFacings(int numberOfFacings, bool addUndo)
        {
            if (numberOfFacings != verticalFacings)
            {
                if (addUndo)
                {
                    Planogram.Doc.AddUndo(VerticalFacingsDoing(numberOfFacings));
                }
                VerticalFacings = numberOfFacings;
                fitting.Merchandise(true);
            }
        }

        /// <summary>
        /// Validates the requested rear count, may nudge it for brick pallets, then records undo,
        /// shifts Z and merchandises. A rejected request leaves every field unchanged, but the
        /// change notification below still fires.
        /// </summary>
        public void SetRFacings(int numberOfFacings, bool addUndo)
        {
            if (numberOfFacings != rearFacings)
            {

                // Outside brick pallets, any count of at least 1 is accepted unchanged.
                bool numberOfFacingsIsOk = numberOfFacings >= 1;
                if (fitting.FittingType == "Pallet" && fitting.Flow == "Brick")
                {
                    // Without side caps, a brick pallet with L linear facings needs at least 2L-1
                    // rear facings. For example, L=3 accepts 5, 6 and 7, and even counts above 6
                    // are moved to an odd count.
                    if (sideCapLinearFacings <= 0)
                    {
                        if (linearFacings == 1)
                        {
                            // A single linear facing accepts only exactly 2 rear facings. This
                            // overrides the at-least-1 rule.
                            numberOfFacingsIsOk = numberOfFacings == 2;
                        }
                        else if (numberOfFacings < linearFacings * 2 - 1)
                        {
                            numberOfFacingsIsOk = false;
                        }
                        else if (numberOfFacings > linearFacings * 2 && numberOfFacings % 2 != 1)
                        {
                            // The nudge follows the direction of the edit. With L=3 and a current
                            // count of 7, a request for 8 becomes 9; with a current count of 10,
                            // it becomes 7.
                            if (numberOfFacings > rearFacings)
                            {
                                numberOfFacings++;
                            }
                            else
                            {
                                numberOfFacings--;
                            }
                        }
                    }
                    else if (numberOfFacings % 2 != 0)
                    {
                        // With side caps the count must be even. A request for 1 or 3 is rejected.
                        // Larger odd requests move away from the current count: from 4, a request
                        // for 5 becomes 6; from 6, it becomes 4.
                        if (numberOfFacings < 4)
                        {
                            numberOfFacingsIsOk = false;
                        }
                        else if (numberOfFacings > rearFacings)
                        {
                            numberOfFacings++;
                        }
                        else
                        {
                            numberOfFacings--;
                        }
                    }
                }

                if (numberOfFacingsIsOk)
                {
                    if (addUndo)
                    {
                        Planogram.Doc.AddUndo(RearFacingsDoing(numberOfFacings));
                    }
                    // Z moves back by one facing depth plus the fitting's back separation for each
                    // added rear facing. For example, with depth 100 and separation 10, going from
                    // 2 to 4 facings lowers Z by 220, and removing facings raises Z.
                    long fd = FacingDepth(0);
                    Z -= (numberOfFacings - rearFacings) * (fd + fitting.BackSeparation);
                    RearFacings = numberOfFacings;
                    fitting.Merchandise(true);               
                }
                // Raised even when the request was rejected, so bindings re-read the stored count.
                NotifyPropertyChanged("RearFacings");   
            }
        }
        #endregion

        #region VerticalFacings
        /// <summary>
        /// Writes the field without notification or merchandising, unlike VerticalFacings and
        /// SetVFacings.
        /// </summary>
        public void Set_verticalFacings(int vf) { verticalFacings = vf; }
        /// <summary>
        /// The setter has no equality check and does not merchandise. It only stores the value and
        /// notifies.
        /// </summary>
        public int VerticalFacings
        {
            get { return verticalFacings; }
            set
            {
                verticalFacings = value;
                NotifyPropertyChanged("VerticalFacings");
            }
        }

        public string VerticalFacingsLimit
        {
            get
            {
                // A null limit is reported as an empty string, so bindings never receive null.
                if (!string.IsNullOrEmpty(verticalFacingsLimit)) { return verticalFacingsLimit; }
                    return string.Empty;
            }
            set
            {
                verticalFacingsLimit = value;
                NotifyPropertyChanged("VerticalFacingsLimit");
            }
        }
        #endregion VerticalFacings 
        
        #region Rear Facings
        /// <summary>
        /// Writes the field without notification or merchandising.
        /// </summary>
        public void Set_rearFacings(int rf) { rearFacings = rf; }
        public int RearFacings
        {
            get { return rearFacings; }
            set
            {
                rearFacings = value;
                NotifyPropertyChanged("RearFacings");
            }
        }
        #endregion Rear Facings

        #region Caps
        public int CapLinearFacings
        {
            get { return capLinearFacings; }
            set
            {
                capLinearFacings = value;
                NotifyPropertyChanged("CapLinearFacings");
            }
        }

        /// <summary>
        /// Besides its own name, this setter notifies the stock and cover properties. Cap vertical
        /// facings take part in UnitsStock, and those values are derived from it.
        /// </summary>
        public int CapVerticalFacings
        {
            get { return capVerticalFacings; }
            set
            {
                capVerticalFacings = value;
                NotifyPropertyChanged("CapVerticalFacings");
                NotifyPropertyChanged("AllPositionsUnitsStock");
                NotifyPropertyChanged("DaysCover");
                NotifyPropertyChanged("UnitsStock");
                NotifyPropertyChanged("InventoryModel");
            }
        }

        public int CapRearFacings
        {
            get { return capRearFacings; }
            set
            {
                capRearFacings = value;
                NotifyPropertyChanged("CapRearFacings");
            }
        }

        /// <summary>
        /// Acts only on a real change. The fitting is merchandised before the property change is
        /// raised.
        /// </summary>
        public bool SideCapToRight
        {
            get => sideCapToRight;
            set
            {
                if (value != sideCapToRight)
                {
                    sideCapToRight = value;
                    fitting.Merchandise(true);
                    NotifyPropertyChanged("SideCapToRight");
                }
            }
        }
        /// <summary>
        /// The undo record carries the placement that will be in force after the toggle in
        /// referenceObject1. The toggle goes through the SideCapToRight setter, which merchandises,
        /// and the fitting is then merchandised once more.
        /// </summary>
        public void ChangeSideCaptoRightAddUndo()//we don't need to set the value, we know this is a change
        {
            DoingObj doingObj = new(Planogram.Doc)
            {
                doingAction = "Change Side Cap Placement",
                referenceObject1 = !sideCapToRight,
                targetObject = this
            };
            Planogram.Doc.AddUndo(doingObj);
            SideCapToRight = !sideCapToRight;
            this.Fitting.Merchandise(true);
        }

        /// <summary>
        /// Negative or unchanged values are ignored, but all the notifications still fire, so
        /// bindings re-read the stored count. The stock, cover and inventory properties are
        /// notified because PalletUnitsStock and UnitsStock use this count.
        /// </summary>
        public int SideCapLinearFacings
        {
            get { return sideCapLinearFacings; }
            set
            {
                if (value >= 0 && value != sideCapLinearFacings)
                {
                    sideCapLinearFacings = value;
                    fitting.Merchandise(true);
                }
                NotifyPropertyChanged("SideCapLinearFacings");
                NotifyPropertyChanged("AllPositionsUnitsStock");
                NotifyPropertyChanged("DaysCover");
                NotifyPropertyChanged("UnitsStock");
                NotifyPropertyChanged("InventoryModel");
                NotifyPropertyChanged("HasSideCapLinearFacings");
            }
        }
        /// <summary>
        /// True only when all three cap counts are positive. A zero in any one of them means no
        /// caps.
        /// </summary>
        public bool HasCaps { get => capLinearFacings > 0 && capVerticalFacings > 0 && capRearFacings > 0; }
        /// <summary>
        /// Same all-three-positive rule for side caps.
        /// </summary>
        public bool HasSideCaps { get => sideCapLinearFacings > 0 && sideCapVerticalFacings > 0 && sideCapRearFacings > 0; }
        public bool HasSideCapLinearFacings { get => sideCapLinearFacings > 0; }
        /// <summary>
        /// For Pinwheel flow, a side-cap run may be at most 2000 units wider than the main run.
        /// Each run's width is facing width times count plus MinimumSeparation between facings.
        /// With main width 300 × 4 + 10 × 3 = 1230 and side-cap facings also 300 wide: 10 side caps
        /// give 3090, a difference of 1860, which is accepted. 11 side caps give 3400, a difference
        /// of 2170, which is rejected. Other flows skip this check.
        /// </summary>
        public void ChangeSideCapLinearFacingsAddUndo(int newVal) //we don't need to set the value, we know this is a change
        {
            bool valueOk = true;
            if (fitting.Flow == "Pinwheel")
            {
                long mainFacingsWidth = FacingWidth(0) * linearFacings + fitting.MinimumSeparation * (linearFacings - 1);
                long sideCapsWidth = FacingWidth(2) * newVal + fitting.MinimumSeparation * (newVal - 1);
                valueOk = (sideCapsWidth - mainFacingsWidth < 2000) && newVal > 0;
            }
            if (newVal != sideCapLinearFacings && valueOk)
            {
                // The undo record keeps the old and new counts and the fitting's
                // PositionsDetails() taken before the change.
                DoingObj doingObj = new(Planogram.Doc)
                {
                    doingAction = "Change Side Cap Linear Facings",
                    referenceObject1 = sideCapLinearFacings,
                    referenceObject2 = newVal,
                    targetObject = this,
                    positionsDetails = fitting.PositionsDetails()
                };
                Planogram.Doc.AddUndo(doingObj);
                SideCapLinearFacings = newVal;
                fitting.Merchandise(true);
            }
        }
        /// <summary>
        /// There is no range check here. The SideCapRearFacings setter only stores and notifies, so
        /// this method merchandises the fitting itself.
        /// </summary>
        public void ChangeSideCapRearFacingsAddUndo(int newVal) //we don't need to set the value, we know this is a change
        {
            if (newVal != this.SideCapRearFacings)
            {
                DoingObj doingObj = new(Planogram.Doc)
                {
                    doingAction = "Change Side Cap Rear Facings",
                    referenceObject1 = sideCapRearFacings,
                    referenceObject2 = newVal,
                    targetObject = this,
                    positionsDetails = fitting.PositionsDetails()
                };
                Planogram.Doc.AddUndo(doingObj);
                this.SideCapRearFacings = newVal;
                fitting.Merchandise(true);
            }
        }

        /// <summary>
        /// Writes the field without notification.
        /// </summary>
        public void Set_sideCapVerticalFacings(int vf) { sideCapVerticalFacings = vf; }
        public int SideCapVerticalFacings
        {
            get { return sideCapVerticalFacings; }
            set
            {
                sideCapVerticalFacings = value;
                NotifyPropertyChanged("SideCapVerticalFacings");
            }
        }

        /// <summary>
        /// Writes the field without notification.
        /// </summary>
        public void Set_sideCapRearFacings(int rf) { sideCapRearFacings = rf; }
        public int SideCapRearFacings
        {
            get { return sideCapRearFacings; }
            set
            {
                sideCapRearFacings = value;
                NotifyPropertyChanged("SideCapRearFacings");
            }
        }
        #endregion Caps

        #region LayerPatterns
        /// <summary>
        /// Builds one rectangle per pallet facing whose index entry pfi[2] equals layerNo.
        /// Positions are taken relative to this position's X and Z, and sizes come from FacingWidth
        /// and FacingDepth of pfi[0].
        /// </summary>
        public IEnumerable<Tuple<double, double, double, double, double, string, string>> LayerPattern(int layerNo)
        {//Left, Top, Width, Height, BorderThickness, Colour, Border Colour
            long minDim = Math.Min(FacingWidth(0), FacingDepth(0));//X then Depth
            // The border is clamped between minDim/100 and minDim/5, using integer division on the
            // long minDim. With minDim 250 the range is 2 to 50: a product border of 0.5 becomes
            // 2, and one of 80 becomes 50.
            double bdr = Math.Min(Math.Max(product.BorderThickness, minDim / 100), minDim / 5);
            // If the border colour differs too little from the fill (a difference of 0.2 or less),
            // a label colour derived from the fill is used instead.
            string bdrColour = SpannerFunctions.ColourDifference(product.Colour, product.BorderColour) > 0.2 ? product.BorderColour : SpannerFunctions.LabelColour(product.Colour);
            return PalletFacingIndices().Where(pfi => pfi[2] == layerNo).Select(pfi => new Tuple<double, double, double, double, double, string, string>(PalletFacingX(pfi[0],pfi[1],pfi[2],pfi[3]) - X, PalletFacingZ(pfi[0], pfi[1], pfi[2], pfi[3]) - Z, FacingWidth(pfi[0]), FacingDepth(pfi[0]), bdr, product.Colour, bdrColour));//Left, Top, Width, Height, Border Thickness, Colour, Border Colour
        }
        /// <summary>
        /// Fixed layer numbers give the pattern a parameterless property to bind to.
        /// </summary>
        public IEnumerable<Tuple<double, double, double, double, double, string, string>> Layer1Pattern => LayerPattern(1);//Left, Top, Width, Height, BorderThickness, Colour, Border Colour
        public IEnumerable<Tuple<double, double, double, double, double, string, string>> Layer2Pattern => LayerPattern(2);//Left, Top, Width, Height, BorderThickness, Colour, Border Colour
        public string Layer1Summary => LayerSummary(1);
        public string Layer2Summary => LayerSummary(2);
        /// <summary>
        /// Any odd layer number is treated as layer 1 and any even one as layer 2, so layer 3 reads
        /// like layer 1.
        /// </summary>
        public string LayerSummary(int layerNo)
        {
            bool isLayer1 = layerNo % 2 == 1;
            switch (fitting.Flow)
            {
                case "Row/Column":
                    // Row/Column shows the main block on odd layers and the side-cap block on even
                    // layers. For example, 4 by 3 gives "4 x 3 = 12".
                    if (isLayer1) { return linearFacings.ToString() + " x " + rearFacings.ToString() + " = " + (linearFacings * rearFacings).ToString(); }
                    else { return sideCapLinearFacings.ToString() + " x " + sideCapRearFacings.ToString() + " = " + (sideCapLinearFacings * sideCapRearFacings).ToString(); }
                case "Brick":
                    // The first count is 2 × (1+…+L) = L(L+1). With L=3 and R=6, the first is 12
                    // and the second 18 − 12 = 6, so layer 1 reads "12 + 6 = 18" and layer 2 swaps
                    // the two parts.
                    if (rearFacings == linearFacings * 2 && sideCapLinearFacings <= 0)
                    {
                        int firstRearFacingsCount = 2 * Enumerable.Range(1, linearFacings).Sum(f => f);
                        int secondRearFacingsCount = linearFacings * rearFacings - firstRearFacingsCount;

                        if (isLayer1) { return firstRearFacingsCount.ToString() + " + " + secondRearFacingsCount.ToString() + " = " + (firstRearFacingsCount + secondRearFacingsCount).ToString(); }
                        else { return secondRearFacingsCount.ToString() + " + " + firstRearFacingsCount.ToString() + " = " + (firstRearFacingsCount + secondRearFacingsCount).ToString(); }
                    }
                    else
                    {
                        // When R is odd, L is taken off the first count, and side-cap rear facings
                        // are added to the second. With L=3 and R=5 and no side caps, the first is
                        // 12 − 3 = 9 and the second 15 − 9 = 6, giving "9 + 6 = 15" on both
                        // layers.
                        int firstRearFacingsCount = 2 * Enumerable.Range(1, linearFacings).Sum(f => f);
                        if (rearFacings % 2 == 1) { firstRearFacingsCount -= linearFacings; }
                        int secondRearFacingsCount = linearFacings * rearFacings - firstRearFacingsCount;
                        if (sideCapLinearFacings > 0) { secondRearFacingsCount += sideCapRearFacings; }
                        return firstRearFacingsCount.ToString() + " + " + secondRearFacingsCount.ToString() + " = " + (firstRearFacingsCount + secondRearFacingsCount).ToString();
                    }
                case "Pinwheel":
                    // The total doubles the whole bracket, as the text shows.
                    return "2 x (" + linearFacings.ToString() + " x " + rearFacings.ToString() + " + " + sideCapLinearFacings.ToString() + " x " + sideCapRearFacings.ToString() + ") = " + (2 * ((linearFacings * rearFacings) + (sideCapLinearFacings * sideCapRearFacings))).ToString();
                default://Block
                    // The side-cap term appears only when side-cap linear facings are positive.
                    // For example, 4 x 3 with 2 x 5 side caps reads "4 x 3 + 2 x 5 = 22".
                    return linearFacings.ToString() + " x " + rearFacings.ToString() + " " + (sideCapLinearFacings <= 0 ? string.Empty : "+ " + sideCapLinearFacings.ToString() + " x " + sideCapRearFacings.ToString() + " ") + "= " + ((linearFacings * rearFacings) + (sideCapLinearFacings * sideCapRearFacings)).ToString();
            }
        }
        #endregion LayerPatterns

        #region StockFunctions
        public int PalletUnitsStock
        {
            get
            {
                // Units per facing come from the merch style: Unit is 1, Tray is TrayCount, Case
                // is CaseCount, and any other style uses OtherCount.
                int value = merchStyle == "Unit" ? 1 : merchStyle == "Tray" ? product.TrayCount : merchStyle == "Case" ? product.CaseCount : product.OtherCount;
                value *= linearFacings * rearFacings;
                int sideCapValue = sideCapMerchStyle == "Unit" ? 1 : sideCapMerchStyle == "Tray" ? product.TrayCount : sideCapMerchStyle == "Case" ? product.CaseCount : product.OtherCount;
                sideCapValue *= sideCapLinearFacings * sideCapRearFacings;
                switch (fitting.Flow)
                {
                    case "Block":
                        // Block counts the main block on every layer and leaves the side caps out.
                        return value * verticalFacings;
                    case "Row/Column":
                        // In Row/Column, the main and side cap layers alternate, with odd layers
                        // main. Example: 5 vertical layers give 3 main layers and 2 side cap
                        // layers.
                        return ((verticalFacings + 1) / 2) * value + (verticalFacings / 2) * sideCapValue;
                    case "Pinwheel":
                        // Pinwheel doubles each layer. For example, Unit style with a 3 by 4 main
                        // block, 2 by 2 side caps and 2 layers gives (12 + 4) × 2 × 2 = 64.
                        return (value + sideCapValue) * verticalFacings * 2;
                    case "Brick":
                        // Brick adds the side-cap rear count itself to each layer, rather than
                        // sideCapValue, and only when side caps exist.
                        return (value + (sideCapLinearFacings <= 0 ? 0 : sideCapRearFacings)) * verticalFacings;
                    default:
                        return value * verticalFacings + sideCapValue * verticalFacings;
                }
            }
        }
        public int UnitsStock
        {
            get
            {
                // A null fitting falls through to the general block formula below.
                if (fitting != null && fitting.FittingType == "Pallet")
                {
                    return PalletUnitsStock;
                }
                if (fitting != null && fitting.FittingType == "Curved Shelf")
                {
                    // The curved-shelf facing list is calculated on first use and reused
                    // afterwards.
                    if (curvedShelfFacings == null)
                    {
                        CalculateCurvedShelfFacings();
                    }
                    // Sums Item2 over the first min(L, list length) entries, then multiplies by
                    // the vertical count. Item2 values of 3, 3 and 4 with 3 linear and 2 vertical
                    // facings give 20. In this branch, Unit style and any unrecognised style leave
                    // the count unscaled.
                    int stockSize = Enumerable.Range(0, Math.Min(linearFacings, curvedShelfFacings.Count)).Sum(i => curvedShelfFacings[i].Item2) * verticalFacings;
                    if (merchStyle == "Tray")
                    {
                        stockSize *= product.TrayCount;
                    }
                    else if (merchStyle == "Case")
                    {
                        stockSize *= product.CaseCount;
                    }
                    else if (merchStyle == "Other")
                    {
                        stockSize *= product.OtherCount;
                    }

                    // Caps are counted only when cap vertical facings are positive, as a full
                    // block times the cap unit size.
                    if (capVerticalFacings > 0)
                    {
                        int capSize;
                        switch (capMerchStyle)
                        {
                            case "Unit":
                                capSize = 1;
                                break;
                            case "Tray":
                                capSize = product.TrayCount;
                                break;
                            case "Case":
                                capSize = product.CaseCount;
                                break;
                            default:
                                capSize = product.OtherCount;
                                break;
                        }
                        capSize *= capLinearFacings * capVerticalFacings * capRearFacings;
                        stockSize += capSize;
                    }
                    if (sideCapLinearFacings > 0)
                    {
                        try
                        {
                            // Side caps read the entries that follow the main facings, starting at
                            // index L. If that range runs past the list, the exception is caught
                            // and the side caps add nothing.
                            int capSize = Enumerable.Range(linearFacings, sideCapLinearFacings).Sum(i => curvedShelfFacings[i].Item2) * sideCapVerticalFacings;
                            if (sideCapMerchStyle == "Tray")
                            {
                                capSize *= product.TrayCount;
                            }
                            else if (sideCapMerchStyle == "Case")
                            {
                                capSize *= product.CaseCount;
                            }
                            else if (sideCapMerchStyle == "Other")
                            {
                                capSize *= product.OtherCount;
                            }
                            stockSize += capSize;
                        }
                        catch
                        {
                        }
                    }

                    {
                        return stockSize;
                    }
                }
                int facingsSize;
                switch (merchStyle)
                {
                    case "Unit":
                        facingsSize = 1;
                        break;
                    case "Tray":
                        facingsSize = product.TrayCount;
                        break;
                    case "Case":
                        facingsSize = product.CaseCount;
                        break;
                    default:
                        facingsSize = product.OtherCount;
                        break;
                }
                // General shelves use a full block: unit size × linear × vertical × rear.
                facingsSize *= linearFacings * verticalFacings * rearFacings;
                // Caps and side caps are added when either is non-zero. Each is a product of three
                // counts, so a zero in any count adds nothing. For example, Case style with
                // CaseCount 6 and a 2 × 3 × 1 block gives 36; adding Unit side caps of 1 × 2 × 3
                // makes 42.
                if (capVerticalFacings != 0 || sideCapLinearFacings != 0)
                {
                    int capSize;
                    switch (capMerchStyle)
                    {
                        case "Unit":
                            capSize = 1;
                            break;
                        case "Tray":
                            capSize = product.TrayCount;
                            break;
                        case "Case":
                            capSize = product.CaseCount;
                            break;
                        default:
                            capSize = product.OtherCount;
                            break;
                    }
                    capSize *= capLinearFacings * capVerticalFacings * capRearFacings;
                    int sidecapSize;
                    switch (sideCapMerchStyle)
                    {
                        case "Unit":
                            sidecapSize = 1;
                            break;
                        case "Tray":
                            sidecapSize = product.TrayCount;
                            break;
                        case "Case":
                            sidecapSize = product.CaseCount;
                            break;
                        default:
                            sidecapSize = product.OtherCount;
                            break;
                    }
                    sidecapSize *= sideCapLinearFacings * sideCapVerticalFacings * sideCapRearFacings;
                    return facingsSize + capSize + sidecapSize;
                }
                return facingsSize;
            }
        }
        #endregion StockFunctions

        #region Cover_Others
        /// <summary>
        /// Divides by the larger of TrayCount and CaseCount using double arithmetic, so a zero pack
        /// size yields infinity or NaN rather than an exception.
        /// </summary>
        public double AllPositionsCasesOnPlanogram => (AllPositionsUnitsStock * 1.0) / (Math.Max(product.TrayCount, product.CaseCount) * 1.0);

        /// <summary>
        /// Same division for this position's stock alone.
        /// </summary>
        public double CasesOnPlanogram => (UnitsStock * 1.0) / (Math.Max(product.TrayCount, product.CaseCount) * 1.0);
        public string DaysCover1DP
        {
            get
            {
                // The test is made on Movement, not on the cover value. Formatting uses the
                // current culture.
                double m = Movement;
                if (double.IsNaN(m)) { return "-"; }
                else if (double.IsFinite(m)) { return string.Format("{0:N1}", DaysCover); }
                return "-";
            }
        }
        public string WeeksCover1DP
        {
            get
            {
                double m = Movement;
                if (double.IsNaN(m)) { return "-"; }
                else if (double.IsFinite(m)) { return string.Format("{0:N1}", WeeksCover); }
                return "-";
            }
        }
        public string DaysCover2DP
        {
            get
            {
                double m = Movement;
                if (double.IsNaN(m)) { return "-"; }
                else if (double.IsFinite(m)) { return string.Format("{0:N2}", DaysCover); }
                return "-";
            }
        }
        public string WeeksCover2DP
        {
            get
            {
                double m = Movement;
                if (double.IsNaN(m)) { return "-"; }
                else if (double.IsFinite(m)) { return string.Format("{0:N2}", WeeksCover); }
                return "-";
            }
        }
        /// <summary>
        /// Treats Movement as a weekly rate. For example, 70 units at a Movement of 14 give 5
        /// weeks, and DaysCover multiplies that by 7 to give 35 days.
        /// </summary>
        public double WeeksCover { get { double m = Movement; if (double.IsNaN(m)) { return double.NaN; } else { return AllPositionsUnitsStock / m; } } }//Returns NaN, positive or negative infinity
        public double DaysCover { get { double m = Movement; if (double.IsNaN(m)) { return double.NaN; } else { return 7 * AllPositionsUnitsStock / m; } } }//Returns NaN, positive or negative infinity

        /// <summary>
        /// 0 means at or above the desired cover, or a cover that is not a finite number. 1 means
        /// between the minimum and desired cover, and 2 means below the minimum. With desired 14
        /// and minimum 7, covers of 20, 10 and 3 map to 0, 1 and 2.
        /// </summary>
        public int DaysIndex
        {
            get
            {
                double dc = DaysCover;
                if (double.IsNaN(dc) || !double.IsFinite(dc) || dc >= fitting.Planogram.DesiredDaysCover) { return 0; }
                else if (dc >= fitting.Planogram.MinimumDaysCover) { return 1; }
                else { return 2; }
            }
        }
        public int InventoryModelIndex
        {//If a Case is bigger than it needs to be to hold the units for the number of days cover, then mark Inv model at >= min-%GT
            get
            {
                // With a larger pack count of 12 and a CaseRule of 1.5, the threshold is 18, so 15
                // units at DaysIndex 1 give 4. The result ranges from 0 to 5.
                if (Math.Max(product.CaseCount, product.TrayCount) > 0 && AllPositionsUnitsStock < (Math.Max(product.CaseCount, product.TrayCount) * fitting.Planogram.CaseRule))
                {
                    return 3 + DaysIndex;//Unrequired case case - six colours
                }
                else
                {
                    return DaysIndex;//Three colours
                }
            }
        }
        public string InventoryModel { get { return SpannerFunctions.InventoryModelString(InventoryModelIndex); } }//Done this way to avoid Converter - simpler Binding
        public void InventoryModelPropertyChanged() { NotifyPropertyChanged("InventoryModel"); }//Done this way to avoid Converter - simpler Binding
        /// <summary>
        /// Includes this position itself. Positions of the same product on other planograms are
        /// excluded.
        /// </summary>
        public int AllPositionsUnitsStock => product.Positions.Where(po => po.Planogram == Planogram).Sum(po => po.UnitsStock);//For display purposes to represent the count of all units of this SKU on this Planogram
        #endregion Cover_Others

        #region MaxMetrics
        /// <summary>
        /// Returns null for non-integer or negative text. Otherwise it returns a record from
        /// SetMaxStack without applying it.
        /// </summary>
        public DoingObj SetMaximumStack(string newMaxStack)
        {
            int test;
            if (int.TryParse(newMaxStack, out test))
            {
                if (test >= 0)
                {
                    return SetMaxStack(test);
                }
            }
            return null;
        }
        /// <summary>
        /// The record holds the current limit in index1 and the requested one in index2.
        /// </summary>
        public DoingObj SetMaxStack(int newMaxStack)
        {
            if (newMaxStack < 0) { return null; }
            return new DoingObj(Planogram.Doc)
            {
                doingAction = "Change Maximum Stack",
                index1 = maxStack,
                index2 = newMaxStack,
                targetObject = this
            };
        }
        public int MaxStack
        {
            get { return maxStack; }
            set
            {
                // Negative or unchanged values are ignored, but MaxStack is always notified.
                if (maxStack != value && value >= 0)
                {
                    maxStack = value;
                    fitting.Merchandise(true);
                }
                NotifyPropertyChanged("MaxStack");
            }
        }

        public DoingObj SetMaximumCaps(string newMaxCaps)
        {
            int test;
            if (int.TryParse(newMaxCaps, out test))
            {
                if (test >= 0)
                {
                    return SetMaxCaps(test);
                }
            }
            return null;
        }
        /// <summary>
        /// Negative values are filtered out by SetMaximumCaps and ignored by the MaxCaps setter.
        /// </summary>
        public DoingObj SetMaxCaps(int newMaxCaps)
        {
            return new DoingObj(Planogram.Doc)
            {
                doingAction = "Change Maximum Caps",
                index1 = maxCaps,
                index2 = newMaxCaps,
                targetObject = this
            };
        }
        public int MaxCaps
        {
            get { return maxCaps; }
            set
            {
                if (maxCaps != value && value >= 0)
                {
                    maxCaps = value;
                    fitting.Merchandise(true);
                }
                NotifyPropertyChanged("MaxCaps");
            }
        }

        /// <summary>
        /// AddAndDo both records and applies the change. Names other than the three listed are
        /// ignored.
        /// </summary>
        public void ChangeMaxAddUndo(string propertyName, int newValue)
        {
            switch (propertyName)
            {
                case "MaxCaps":
                    Planogram.Doc.AddAndDo(SetMaxCaps(newValue));
                    break;
                case "MaxBack":
                    Planogram.Doc.AddAndDo(SetMaxBack(newValue));
                    break;
                case "MaxStack":
                    Planogram.Doc.AddAndDo(SetMaxStack(newValue));
                    break;
                default: //should never hit this... required for compliance
                    break;
            }
        }

        public DoingObj SetMaximumBack(string newMaxBack)
        {
            int test;
            if (int.TryParse(newMaxBack, out test))
            {
                if (test >= 0)
                {
                    return SetMaxBack(test);
                }
            }
            return null;
        }
        public DoingObj SetMaxBack(int newMaxBack)
        {
            return new DoingObj(Planogram.Doc)
            {
                doingAction = "Change Maximum Backwards",
                index1 = maxBack,
                index2 = newMaxBack,
                targetObject = this
            };
        }
        public int MaxBack
        {
            get { return maxBack; }
            set
            {
                if (maxBack != value && value >= 0)
                {
                    maxBack = value;
                    fitting.Merchandise(true);
                }
                NotifyPropertyChanged("MaxBack");
            }
        }
        /// <summary>
        /// Values are looked up by the index of a calculated measure in CalculationDisplay.
        /// </summary>
        public List<object> Calculations { get; set; }
        /// <summary>
        /// Returns a Visibility name as a string, so it can bind directly to a WPF Visibility.
        /// </summary>
        public string CalculationDisplayVisibility { get => Calculations == null || Calculations.Count == 0 ? "Collapsed" : "Visible"; }
        public List<Tuple<string,string>> CalculationDisplay
        {
            get
            {
                List<Tuple<string, string>> display = [];
                // Only the "Position Double" and "Position String" types are shown, and only when
                // the index is in range and the stored value has the matching type. Other measures
                // add no row.
                foreach (var cm in Planogram.Doc.CalculatedMeasures.Where(cm => cm.Type.StartsWith("Position")))
                {
                    if (cm.Type == "Position Double" && cm.index >= 0 && cm.index < Calculations.Count && Calculations[cm.index] is double)
                    {
                        if (cm.SelectedNumberFormat != null)
                        {
                            display.Add(new Tuple<string, string>(cm.Description, cm.SelectedNumberFormat.ValueString((double)Calculations[cm.index])));
                        }
                        else
                        {
                            display.Add(new Tuple<string, string>(cm.Description, ((double)Calculations[cm.index]).ToString()));
                        }
                    }
                    else if (cm.Type == "Position String" && cm.index >= 0 && cm.index < Calculations.Count && Calculations[cm.index] is string)
                    {
                        display.Add(new Tuple<string, string>(cm.Description, (string)Calculations[cm.index]));
                    }
                }
                return display;
            }
        }
        public int BayIndex
        {
            get
            {
                // A 1-based index, or 0 when the planogram has no bays.
                if (Planogram.Bays.Count == 0) { return 0; }
                else
                {
                    return Planogram.Bays.IndexOf(Bay) + 1;
                }
            }
        }
        public BayObj Bay
        {
            get
            {
                if (Planogram.Bays.Count == 0) { return null; }
                else
                {
                    // Prefers the first bay that fully spans X to X2. Otherwise it picks the bay
                    // whose midpoint is closest to this position's midpoint, because b.X − X +
                    // b.Width/2 − Width/2 equals the difference of the two midpoints.
                    BayObj bo = fitting.Planogram.Bays.FirstOrDefault(b => b.X <= X && b.X2 >= X2);
                    if (bo == null)//Where is this fitting?
                        { return fitting.Planogram.Bays.OrderBy(b => Math.Abs(b.X - X + b.Width / 2 - Width / 2)).First(); }//Find the shelfBay with the nearest Mid
                    else
                        { return bo; }
                }
            }
        }
        public int ExportBayIndex
        {
            get
            {
                if (Planogram.Bays.Count == 0) { return -1; }
                else
                {
                    // A 0-based index, or -1 when there are no bays. The half-open range places a
                    // midpoint on a shared edge in the right-hand bay.
                    BayObj bo = Planogram.Bays.FirstOrDefault(b => b.X <= MidX && b.X2 > MidX);
                    if (bo == null)//Where is this fitting?
                    { 
                        // A midpoint before the first bay maps to 0 and one past the last maps to
                        // the last index. A midpoint in a gap maps to the bay with the nearest
                        // midpoint.
                        if(MidX < Planogram.Bays[0].X) { return 0; }
                        if(MidX >= Planogram.Bays.Last().X2) {return Planogram.Bays.Count - 1; }
                        return Planogram.Bays.IndexOf(Planogram.Bays.OrderBy(b => Math.Abs(b.X + b.Width / 2 - MidX)).First());
                    }//Find the shelfBay with the nearest Mid
                    else
                    { return Planogram.Bays.IndexOf(bo); }
                }
            }
        }

        public IEnumerable<PositionObj> OtherPositions
        {
            get
            {
                if (product != null)
                {
                    // Lists every other position of the same product on any planogram, sorted by
                    // planogram name. It is null when there is no product.
                    return product.Positions.Where(psn => psn != this).OrderBy(psn => psn.Planogram.Name);
                }
                return null;
            }
        }
        public int FittingIndex { get => fitting.FittingIndex; }
        public int IndexOnFitting
        {
            get
            {
                // A 1-based index, or 0 when the fitting is null or does not hold this position.
                if (fitting == null || !fitting.Positions.Contains(this)) { return 0; }
                if (fitting.Flow == "Manual")
                {
                    switch (fitting.FittingType)
                    {
                        case "Pegboard":
                        case "Pegboard Multi"://index from Top Left
                            List<PositionObj> pegPositions = [];
                            while (pegPositions.Count < fitting.Positions.Count)
                            {
                                // Each pass seeds a row with the unplaced position whose vertical
                                // measure, max(p.Y + p.Height − FittingY, FittingY − p.Y), plus
                                // its X offset is smallest. Every pass places at least the seed,
                                // so the loop ends.
                                PositionObj topLeftPosition = fitting.Positions.Where(p => !pegPositions.Contains(p)).OrderBy(p => Math.Max(p.Y + p.Height - FittingY, FittingY - p.Y) + (p.X - FittingX)).First();
                                pegPositions.Add(topLeftPosition);
                                // Joins every unplaced position whose vertical measure is within
                                // 0.01 of the seed's, in the fitting's list order.
                                pegPositions.AddRange(fitting.Positions.Where(p => !pegPositions.Contains(p) && Math.Abs(Math.Max(p.Y + p.Height - FittingY, FittingY - p.Y) - Math.Max(topLeftPosition.Y + topLeftPosition.Height - FittingY, FittingY - topLeftPosition.Y)) < 0.01));
                            }
                            return pegPositions.IndexOf(this) + 1;
                        case "Chest":
                            // Positions are grouped by track in track order, then kept in list
                            // order within each track. This index is 1-based, like the others.
                            return fitting.Positions.GroupBy(p => p.LinearModeTrack).Select(g => new { Track = g.Key, Items = g.ToList() }).OrderBy(p => p.Track).SelectMany(p => p.Items).ToList().IndexOf(this) + 1; ;
                        default://index along track
                            // Other manual fittings are ordered by LinearModePosition.
                            return fitting.Positions.OrderBy(p => p.LinearModePosition).ToList().IndexOf(this) + 1;
                    }
                }
                else
                {
                    // Non-manual flows use the fitting's list order.
                    return fitting.Positions.IndexOf(this) + 1;
                }
            }
        }

        #endregion MaxMetrics

        #region IDs
        /// <summary>
        /// Formatted with the invariant culture, so the ID does not vary with locale.
        /// </summary>
        public string ID { get => "P" + id.ToString(CultureInfo.InvariantCulture); }
        public string ProductID { get { return product != null ? product.ID : "ERROR"; } }
        public string FittingID { get { return fitting != null ? fitting.ID : "ERROR"; } }
        /// <summary>
        /// A 0-based list index, unlike the 1-based IndexOnFitting. It is -1 without a fitting.
        /// </summary>
        public int Index { get { return fitting != null ? fitting.Positions.IndexOf(this) : -1; } }
        #endregion IDs
    }
}
