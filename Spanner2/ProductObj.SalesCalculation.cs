/*
 * Holds a product's sales figures and works on them, builds the undo records for adding or
 * removing its positions, and serves its images and copies. All sales values live in one flat
 * Sales array of Outlets × 4 × Measures doubles: each outlet has four blocks (duration 0/1 × year
 * 0/1) of one slot per measure, at Measures.Count * (outlet * 4 + duration * 2 + year) + measure.
 * InitialiseSales sizes and seeds that array, and Calculate then fills derived measures in the
 * document's calculation order. The read, sum, max and update helpers, and the routine
 * interpreter, all use the same index formula, so the array must be rebuilt whenever the measure
 * or outlet counts change.
 */
using Spanner2.Properties;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    public partial class ProductObj : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns a DoingObj describing the change rather than making it: removal when the product
        /// already has a position on this planogram, otherwise an add. The delete records keep each
        /// position's index in its fitting, and X (and Y) for manual-flow fittings, so that the
        /// positions can be put back.
        /// </summary>
        public DoingObj AddRemovePosition(PlanogramObj planogram)
        {
            // The first test matches positions through Fitting.Planogram, while the counts and
            // selections below use the position's own Planogram.
            if (Positions.Any(psn => psn.Fitting.Planogram == planogram))
            {
                // A single position becomes the target by itself, and referenceObject1 keeps the X
                // of every position on that fitting when the fitting's flow is "Manual".
                if (Positions.Where(psn => psn.Planogram == planogram).Count() == 1)
                {
                    // On a non-manual fitting the Where filter yields nothing, so referenceObject1
                    // is an empty list.
                    return new DoingObj(doc) { doingAction = "Delete Position",
                        targetObject = Positions.First(psn => psn.Planogram == planogram),
                        referenceObject1 = Positions.First(psn => psn.Planogram == planogram).Fitting.Positions.Where(psn => psn.Fitting.Flow == "Manual").Select(psn => new Tuple<PositionObj,long>(psn, psn.X)).ToList(),
                    };
                }
                else if (Positions.All(psn => psn.Fitting.Flow != "Manual"))
                {
                    // When none of the product's positions, on any planogram, sit on a manual
                    // fitting, each removed position needs only its index within its fitting.
                    List<Tuple<PhysicalObj, int>> sp = new();
                    foreach (PositionObj p in Positions.Where(psn => psn.Planogram == planogram))
                    {
                        sp.Add(new Tuple<PhysicalObj,int>(p, p.Fitting.Positions.IndexOf(p)));
                    }
                    return new DoingObj(doc)
                    {
                        doingAction = "Delete Position",
                        targetObject = sp,
                    };
                }
                else
                {
                    // Here some position is on a manual fitting, so X and Y are stored alongside
                    // the index for every removed position.
                    List<Tuple<PhysicalObj, int, long, long>> sp = new();
                    foreach (PositionObj p in Positions.Where(psn => psn.Planogram == planogram))
                    {
                        sp.Add(new Tuple<PhysicalObj, int, long, long>(p, p.Fitting.Positions.IndexOf(p), p.X, p.Y));
                    }
                    return new DoingObj(doc)
                    {
                        doingAction = "Delete Position",
                        targetObject = sp,
                        referenceObject1 = Positions.Where(psn => psn.Planogram == planogram).Where(psn => psn.Fitting.Flow == "Manual").Select(psn => new Tuple<PositionObj, long>(psn, psn.X)).ToList(),
                    };

                }
            }
            else if (planogram.Fittings.Any(ft => ft.FittingType == "Shelf" && (ft.X2 < 0 || ft.Top() < 0 || ft.X > planogram.Bays.Last().X2)))
            {
                // A shelf counts as off-planogram when its right end or its top is below zero, or
                // it starts past the last bay's X2; the new position is appended to the first such
                // shelf.
                FittingObj ft = planogram.Fittings.First(ft => ft.FittingType == "Shelf" && (ft.X2 < 0 || ft.Top() < 0 || ft.X > planogram.Bays.Last().X2));
                // One facing in each direction is the starting size for an added position.
                PositionObj p = new(ft, this) { LinearFacings = 1, VerticalFacings = 1, RearFacings = 1 };
                // index1 equals the current count, so the new position goes after the existing
                // ones; positionsDetails keeps the shelf's layout as it was before the add.
                return new DoingObj(doc)
                {
                    doingAction = "Add Position",
                    targetObject = p,
                    index1 = ft.Positions.Count,
                    positionsDetails = ft.PositionsDetails()
                };
            }
            else
            {
                // No off-planogram shelf exists, so a new one is built and the add record carries
                // both the shelf and the position.
                FittingObj ft;
                if (planogram.Bays.Count > 0)
                {
                    // X plus Width comes to -100000, so the whole shelf sits at negative X, left
                    // of the planogram.
                    ft = new FittingObj(planogram)
                    {
                        FittingType = "Shelf",
                        Width = planogram.Bays.First().Width,
                        X = -100000 - planogram.Bays.First().Width,
                        Depth = planogram.Bays.First().Depth,
                    };
                }
                else
                {
                    // Without bays there is no width or depth to copy, so fixed sizes of 1000000
                    // by 500000 are used.
                    ft = new FittingObj(planogram)
                    {
                        FittingType = "Shelf",
                        Width = 1000000,
                        X = -100000 - 1000000,
                        Depth = 500000,
                    };
                }
                // These defaults hold only when the planogram has no fittings and no saved shelf
                // definition supplies the values.
                ft.MaxMerchHeight = 400000;
                ft.Height = 50000;
                if (planogram.Fittings.Count > 0)
                {
                    // Convert.ToInt64 rounds the average to the nearest whole number, so heights
                    // of 40000 and 45001 average 42500.5, which becomes 42500 (ties go to the even
                    // value).
                    ft.MaxMerchHeight = Convert.ToInt64(planogram.Fittings.Average(ft => ft.MaxMerchHeight));
                    ft.Height = Convert.ToInt64(planogram.Fittings.Average(ft => ft.Height));
                }
                else if (Settings.Default.Shelves.Count > 0)
                {
                    // Each saved shelf definition is a "|"-separated list of "Name=Value" entries;
                    // only the first definition that contains the named entry is used.
                    List<string[]> defs = Settings.Default.Shelves.OfType<string>().Select(ss => ss.Split("|")).ToList();
                    if (defs.Any(ds => ds.Any(fn => fn.StartsWith("MaxMerchHeight="))))
                    {
                        // Splitting "MaxMerchHeight=380000" on "=" gives the property name and its
                        // text value, which UpdateObjectValue applies to the new shelf.
                        string[] attr = defs.First(ds => ds.Any(fn => fn.StartsWith("MaxMerchHeight="))).First(fn => fn.StartsWith("MaxMerchHeight=")).Split("=");

                        planogram.Doc.App.UpdateObjectValue(ft, attr[0], attr[1]);
                    }
                    // "Height=" does not match "MaxMerchHeight=" entries, because StartsWith
                    // compares from the first character.
                    if (defs.Any(ds => ds.Any(fn => fn.StartsWith("Height="))))
                    {
                        string[] attr = defs.First(ds => ds.Any(fn => fn.StartsWith("Height="))).First(fn => fn.StartsWith("Height=")).Split("=");

                        planogram.Doc.App.UpdateObjectValue(ft, attr[0], attr[1]);
                    }
                }
                // Drawings are set up only after every dimension is final, so they reflect the
                // averaged or saved sizes.
                ft.InitialiseDrawings();

                PositionObj p = new(ft, this) { LinearFacings = 1, VerticalFacings = 1, RearFacings = 1 };
                return new DoingObj(doc)
                {
                    doingAction = "Add Position & Shelf",
                    targetObject = p,
                };
            }
        }

        /// <summary>
        /// Reallocates Sales to zeros, sized from the current measure and outlet counts, then seeds
        /// each outlet and refreshes the navigator values read from the new array.
        /// </summary>
        public void InitialiseSales()
        {
            Sales = new double[doc.Measures.Count * doc.Outlets.Count * 4];
            for (int i = 0; i < doc.Outlets.Count; i++)
            {
                InitialiseSales(i);
            }
            RefreshNavigatorData();
        }

        /// <summary>
        /// Rebuilds the navigator list from the document's entries: Item1 is a flat Sales index,
        /// Item2 formats that value, and Item3 is copied through unchanged.
        /// </summary>
        public void RefreshNavigatorData()
        {
            NavigatorSalesData.Clear();
            foreach (Tuple<int, NumberFormatObj, double, string, ProductNavigatorSalesDataObj> tp in doc.NavigatorSalesData)
            {
                NavigatorSalesData.Add(new Tuple<double, string, double>(Sales[tp.Item1], tp.Item2.ValueString(Sales[tp.Item1]), tp.Item3));
            }
        }

        /// <summary>
        /// Only measures flagged initialiseValue are seeded, in all four duration/year blocks of
        /// this outlet; the rest keep their current values.
        /// </summary>
        public void InitialiseSales(int outletIndex)
        {
            int cl = doc.Measures.Count;
            foreach (MeasureObj mo in doc.Measures.Where(fn => fn.initialiseValue))
            {
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        // A NaN initial value with a custom command defers to the command; a NaN
                        // without one is written to the slot as NaN.
                        if (double.IsNaN(mo.initialValue) && !string.IsNullOrEmpty(mo.customInitialValue))
                        {
                            CustomInitialValue(outletIndex, i, j, mo.index, mo.customInitialValue);
                        }
                        else
                        {
                            // With 3 measures, outlet 1, duration 1, year 0 and measure 2, the
                            // slot is 3 * (4 + 2 + 0) + 2 = 20.
                            Sales[cl * (outletIndex * 4 + i * 2 + j) + mo.index] = mo.initialValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the "Time Period" command is recognised: it writes the document's Time1 for
        /// duration 0 and Time2 for duration 1. Any other command leaves the slot as it is.
        /// </summary>
        private void CustomInitialValue(int outletIndex, int durationIndex, int yearIndex, int measureIndex, string customCommand)
        {
            int idx = doc.Measures.Count * (4 * outletIndex + 2 * durationIndex + yearIndex) + measureIndex;
            if (customCommand == "Time Period")
            {
                if (durationIndex == 0)
                {
                    Sales[idx] = doc.Time1;
                }
                else
                {
                    Sales[idx] = doc.Time2;
                }
            }
        }

        /// <summary>
        /// The code has the form measure_outlet_duration_year; anything that does not split into
        /// exactly four parts gives 0.
        /// </summary>
        public double GetMaxSalesValue(string salesCode)
        {
            string[] bits = salesCode.Split("_");
            if (bits.Length == 4)
            {
                return GetMaxSalesValue(bits[1], bits[2], bits[3], bits[0]);
            }
            return 0.0;
        }
        /// <summary>
        /// "*" widens a duration or year to both values. Duration "1" is index 0 and any other text
        /// index 1; year "LY" or "YA" is index 0 and any other text index 1. An outlet or measure
        /// that is not found yields -1, which the integer overload widens to all outlets or all
        /// measures.
        /// </summary>
        public double GetMaxSalesValue(string outlet, string duration, string year, string measure)
        {
            int ou = doc.Outlets.IndexOf(outlet);
            int du = duration == "*" ? -1 : duration == "1" ? 0 : 1;
            int yr = year == "*" ? -1 : year == "LY" || year == "YA" ? 0 : 1;
            MeasureObj mo = doc.Measures.FirstOrDefault(m => m.Code == measure);
            int me = mo == null ? -1 : doc.Measures.IndexOf(mo);
            return GetMaxSalesValue(ou, du, yr, me);
        }

        /// <summary>
        /// Takes every combination of the four index lists and returns the largest value; if any
        /// list is empty there are no combinations and the result is 0.
        /// </summary>
        public double GetMaxSalesValue(List<int> outletIndices, List<int> durationIndices, List<int> yearIndices, List<int> measureIndices)
        {
            List<List<int>> idcs = new();
            foreach (int oi in outletIndices)
            {
                foreach (int dui in durationIndices)
                {
                    foreach (int yri in yearIndices)
                    {
                        foreach (int mei in measureIndices)
                        {
                            idcs.Add(new List<int>() { oi, dui, yri, mei });
                        }
                    }
                }
            }
            if (idcs.Count == 0)
            {
                return 0.0;
            }
            // Combinations that fall outside the array read as 0 through GetSalesValue, so they
            // still count toward the maximum.
            return idcs.Max(i => GetSalesValue(i[0], i[1], i[2], i[3]));
        }
        
        /// <summary>
        /// Each negative index means every value on that axis. For example, (-1, 0, -1, 2) with two
        /// outlets checks four slots: both outlets, duration 0, both years, measure 2.
        /// </summary>
        public double GetMaxSalesValue(int outletIndex, int durationIndex, int yearIndex, int measureIndex)
        {
            List<int> ouIndices = outletIndex < 0 ? Enumerable.Range(0, doc.Outlets.Count).ToList() : new() { outletIndex };
            List<int> duIndices = durationIndex < 0 ? new() { 0, 1 } : new() { durationIndex };
            List<int> yrIndices = yearIndex < 0 ? new() { 0, 1 } : new() { yearIndex };
            List<int> meIndices = measureIndex < 0 ? Enumerable.Range(0, doc.Measures.Count).ToList() : new() { measureIndex };
            return GetMaxSalesValue(ouIndices, duIndices, yrIndices, meIndices);
        }

        /// <summary>
        /// Any index that lands outside the array, including a negative one, reads as 0 instead of
        /// throwing.
        /// </summary>
        public double GetSalesValue(int outletIndex, int durationIndex, int yearIndex, int measureIndex) //[outlet, duration, year, measure]
        {
            int idx = doc.Measures.Count * (outletIndex * 4 + durationIndex * 2 + yearIndex) + measureIndex;
            if (idx >= 0 && idx < Sales.Length)
            {
                return Sales[idx];
            }
            return 0.0;
        }

        /// <summary>
        /// Sums one measure over the given outlets, skipping negative outlet indices; a negative
        /// duration or year adds both values. No outlets gives 0.
        /// </summary>
        public double GroupSalesValue(IEnumerable<int> outletIndices, int durationIndex, int yearIndex, int measureIndex)
        {
            List<List<int>> idcs = new();
            List<int> duis = durationIndex < 0 ? new () {0,1} : new() { durationIndex };
            List<int> yris = yearIndex < 0 ? new() { 0, 1 } : new() { yearIndex };
            foreach (int oi in outletIndices.Where(oi => oi >= 0))
            {
                foreach (int dui in duis)
                {
                    foreach (int yri in yris)
                    {
                        idcs.Add(new List<int>() { oi, dui, yri, measureIndex });
                    }
                }
            }
            return idcs.Sum(indx => GetSalesValue(indx[0], indx[1], indx[2], indx[3]));
        }

        /// <summary>
        /// A write that lands outside the array is dropped without notice.
        /// </summary>
        public void UpdateSalesValue(int outletIndex, int durationIndex, int yearIndex, int measureIndex, double value)
        {
            int idx = doc.Measures.Count * (outletIndex * 4 + durationIndex * 2 + yearIndex) + measureIndex;
            if (idx >= 0 && idx < Sales.Length)
            {
                Sales[idx] = value;
            }
        }
        /// <summary>
        /// Builds the undo record for a classification change, with the old value in
        /// referenceObject1 and the new one in referenceObject2; the classification is not changed
        /// here. An index past the end returns null.
        /// </summary>
        public DoingObj UpdateClassification(int indx, string newValue)
        {
            if (indx < Classifications.Count)
            {
                return new DoingObj(doc) 
                { 
                    doingAction = "Change Product Classification",
                    index1 = indx,
                    targetObject = this,
                    referenceObject1 = Classifications[indx],
                    referenceObject2 = newValue
                };
            }
            return null;
        }
        /// <summary>
        /// Classifications are calculated first, then each measure in the document's calculation
        /// order for every outlet, duration and year block, so later measures can read values
        /// stored by earlier ones. Calculated measures follow: product types run once, position
        /// types run once for each position, and any other type is skipped.
        /// </summary>
        public void Calculate()
        {
            doc.CalculateClassifications(this);
            foreach (MeasureObj mo in doc.measuresCalcOrder)
            {
                // A missing or empty routine is compiled against the current measure list before
                // use; if it is still null, the measure is skipped.
                if (mo.routine == null || mo.routine.Count == 0)
                {
                    mo.CompileRoutine(doc.Measures.ToList());
                }
                if (mo.routine != null)
                {
                    for (int i = 0; i < doc.Outlets.Count; i++)
                    {
                        for (int j = 0; j < 2; j++)
                        {
                            for (int k = 0; k < 2; k++)
                            {
                                Calculate(mo, i, j, k);
                            }
                        }
                    }
                }
            }
            foreach (CalculatedMeasureObj cmo in doc.calculatedMeasuresCalcOrder)
            {
                switch (cmo.Type)
                {
                    case "Product String":
                    case "Product Double":
                        cmo.Calculate(this);
                        break;
                    case "Position String":
                    case "Position Double":
                        foreach (PositionObj po in Positions)
                        {
                            cmo.Calculate(po);
                        }
                        break;
                }
            }
        }


        /// <summary>
        /// Runs a compiled routine on one outlet/duration/year block with a single accumulator,
        /// dbl. Each step is (opcode, operand index, constant): 0 loads a sales slot, 1 loads a
        /// variable, 2 stores to a variable, 3 loads the constant; 4–8 add, subtract, multiply,
        /// divide or raise by the constant when the index is negative, or else by a sales slot;
        /// 9–13 do the same with a variable; 14–19 load or apply the block's time period. The
        /// result goes to the measure's own slot. dbl and vars are fields, so their values carry
        /// from one call to the next.
        /// </summary>
        public void Calculate(MeasureObj measure, int ou, int du, int yr)
        {
            // iofs is the start of this block, so a routine's sales operands are measure indices
            // within the block.
            int iofs = doc.Measures.Count * (4 * ou + 2 * du + yr);
            // Requiring saleslength > index keeps iofs + index inside the array; a step that fails
            // this check leaves dbl unchanged.
            int saleslength = Sales.Length - iofs;
            foreach ((int, int, double) nums in measure.routine)
            {
                switch (nums.Item1)
                {
                    case 0:
                        if (saleslength > nums.Item2)
                        {
                            dbl = Sales[iofs + nums.Item2];
                        }
                        break;
                    case 1:
                        if (vars.Count > nums.Item2)
                        {
                            dbl = (double)vars[nums.Item2];
                        }
                        break;
                    case 2:
                        // Storing past the end pads vars with zeros up to that index and then
                        // appends, so storing to index 3 in an empty list gives [0, 0, 0, dbl].
                        while (vars.Count < nums.Item2)
                        {
                            vars.Add(0.0);
                        }
                        if (vars.Count == nums.Item2)
                        {
                            vars.Add(dbl);
                        }
                        else
                        {
                            vars[nums.Item2] = dbl;
                        }
                        break;
                    case 3:
                        // For example, the routine (0,1,_), (6,-1,2) turns a measure-1 value of 5
                        // into 10, and that result is then written to the measure's slot.
                        dbl = nums.Item3;
                        break;
                    case 4:
                        if (nums.Item2 < 0)
                        {
                            dbl = dbl + nums.Item3;
                        }
                        else if (saleslength > nums.Item2)
                        {
                            dbl = dbl + Sales[iofs + nums.Item2];
                        }
                        break;
                    case 5:
                        if (nums.Item2 < 0)
                        {
                            dbl = dbl - nums.Item3;
                        }
                        else if (saleslength > nums.Item2)
                        {
                            dbl = dbl - Sales[iofs + nums.Item2];
                        }
                        break;
                    case 6:
                        if (nums.Item2 < 0)
                        {
                            dbl = dbl * nums.Item3;
                        }
                        else if (saleslength > nums.Item2)
                        {
                            dbl = dbl * Sales[iofs + nums.Item2];
                        }
                        break;
                    case 7:
                        if (nums.Item2 < 0)
                        {
                            dbl = dbl / nums.Item3;
                        }
                        else if (saleslength > nums.Item2)
                        {
                            dbl = dbl / Sales[iofs + nums.Item2];
                        }
                        break;
                    case 8:
                        if (nums.Item2 < 0)
                        {
                            dbl = Math.Pow(dbl, nums.Item3);
                        }
                        else if (saleslength > nums.Item2)
                        {
                            dbl = Math.Pow(dbl, Sales[iofs + nums.Item2]);
                        }
                        break;
                    case 9:
                        if (nums.Item2 < vars.Count)
                        {
                            dbl = dbl + (double)vars[nums.Item2];
                        }
                        break;
                    case 10:
                        if (nums.Item2 < vars.Count)
                        {
                            dbl = dbl - (double)vars[nums.Item2];
                        }
                        break;
                    case 11:
                        if (nums.Item2 < vars.Count)
                        {
                            dbl = dbl * (double)vars[nums.Item2];
                        }
                        break;
                    case 12:
                        if (nums.Item2 < vars.Count)
                        {
                            dbl = dbl / (double)vars[nums.Item2];
                        }
                        break;
                    case 13:
                        if (nums.Item2 < vars.Count)
                        {
                            dbl = Math.Pow(dbl, (double)vars[nums.Item2]);
                        }
                        break;
                    case 14:
                        // Duration 0 uses Time1 and every other duration uses Time2, the same rule
                        // CustomInitialValue applies.
                        dbl = du == 0 ? doc.Time1 : doc.Time2;
                        break;
                    case 15:
                        dbl = dbl + (du == 0 ? doc.Time1 : doc.Time2);
                        break;
                    case 16:
                        dbl = dbl - (du == 0 ? doc.Time1 : doc.Time2);
                        break;
                    case 17:
                        dbl = dbl * (du == 0 ? doc.Time1 : doc.Time2);
                        break;
                    case 18:
                        dbl = dbl / (du == 0 ? doc.Time1 : doc.Time2);
                        break;
                    case 19:
                        dbl = Math.Pow(dbl, (du == 0 ? doc.Time1 : doc.Time2));
                        break;
                }
            }
            // The result is written only if the measure's slot lies in the array.
            if (saleslength > measure.index)
            {
                Sales[iofs + measure.index] = dbl;
            }
        }

        /// <summary>
        /// Rotated images are cached under style + side + "_" + rotation, so "Unit", side 2,
        /// rotation 1 uses the key "Unit2_1". The source is the plain image for that style and
        /// side, or else the "mock" one; null comes back when neither exists.
        /// </summary>
        public BitmapSource RotatedImage(string merchStyle, int sideIndex, int rotationIndex)
        {
            if (ImageRotations.ContainsKey(merchStyle + sideIndex.ToString() + "_" + rotationIndex.ToString()))
            {
                return ImageRotations[merchStyle + sideIndex.ToString() + "_" + rotationIndex.ToString()];
            }
            else if (Images.ContainsKey(merchStyle + sideIndex.ToString()) || Images.ContainsKey("mock" + merchStyle + sideIndex.ToString()))
            {
                BitmapSource bsc = Images.ContainsKey(merchStyle + sideIndex.ToString()) ? Images[merchStyle + sideIndex.ToString()] : Images["mock" + merchStyle + sideIndex.ToString()];
                switch (rotationIndex)
                {
                    // Rotation 0 returns the source itself and is not cached.
                    case 0:
                        return bsc;
                    case 1:
                        bsc = ImageManipulation.Rotate90(bsc);
                        break;
                    case 2:
                        bsc = ImageManipulation.Rotate180(bsc);
                        break;
                    case 3:
                        bsc = ImageManipulation.Rotate270(bsc);
                        break;
                }
                // A rotation index other than 0–3 stores the unrotated source under its key.
                ImageRotations.Add(merchStyle + sideIndex.ToString() + "_" + rotationIndex.ToString(), bsc);
                return bsc;
            }
            return null;
        }

        /// <summary>
        /// Copies the product into another document. MemberwiseClone copies references, so the
        /// collections replaced below are rebuilt for the copy: classifications remapped to the
        /// target's headings, no positions, an empty rotation cache, cloned bitmaps and copied
        /// matches. Any field not replaced, such as Sales, refers to the same object as the source.
        /// </summary>
        public ProductObj Duplicate(DocumentObj targetDocument)
        {
            ProductObj prod = (ProductObj)this.MemberwiseClone();
            prod.Classifications = ClassificationsFor(targetDocument);
            prod.Doc = targetDocument;
            prod.Positions = new ObservableCollection<PositionObj>();
            prod.ImageRotations = new Dictionary<string, BitmapSource>();
            prod.Images = new Dictionary<string, BitmapSource>();
            foreach (KeyValuePair<string, BitmapSource> kv in Images)
            {
                prod.Images.Add(kv.Key, kv.Value.Clone());
            }
            prod.Matches = new ObservableCollection<string>();
            foreach (string s in Matches)
            {
                prod.Matches.Add(s);
            }
            return prod;
        }

        /// <summary>This product's classifications in the target document's heading order: one a target heading.</summary>
        public ObservableCollection<string> ClassificationsFor(DocumentObj targetDocument)
        {
            // The list starts with one empty string per target heading. Headings the target lacks
            // are dropped, and target headings the source lacks stay empty.
            ObservableCollection<string> classifications = new ObservableCollection<string>();
            foreach (string s in targetDocument.ClassificationHeadings)
            {
                classifications.Add(string.Empty);
            }
            for (int i = 0; i < doc.ClassificationHeadings.Count; i++)
            {
                if (targetDocument.ClassificationHeadings.Contains(doc.ClassificationHeadings[i]))
                {
                    // With source headings [Brand, Size] holding [A, 500g] and target headings
                    // [Size, Colour], the result is [500g, ""].
                    classifications[targetDocument.ClassificationHeadings.IndexOf(doc.ClassificationHeadings[i])] = Classifications[i];
                }
            }
            return classifications;
        }

        /// <summary>
        /// Makes a separate copy: classifications, groupings and sales get their own storage, the
        /// scratch variables and navigator data start empty, and the library identity (UPC,
        /// library, time) is cleared.
        /// </summary>
        public ProductObj Clone(bool withImages)
        {
            ProductObj clone = (ProductObj)this.MemberwiseClone();
            clone.Classifications = new ObservableCollection<string>();
            foreach (string s in Classifications)
            {
                clone.Classifications.Add(s);
            }
            clone.Groupings = new ObservableCollection<string>();
            foreach (string s in Groupings)
            {
                clone.Groupings.Add(s);
            }
            clone.NavigatorSalesData = new ObservableCollection<Tuple<double, string, double>>();
            clone.Sales = Sales.ToArray();
            clone.vars = new List<object>();
            clone.spannerUPC = string.Empty;
            clone.library = string.Empty;
            clone.libraryTime = DateTime.MinValue;
            // The clone has no positions of its own yet; the source keeps its positions.
            clone.Positions = new ObservableCollection<PositionObj>();
            // Without images the clone starts as a fresh product: reinitialised sales, and a new
            // highlight object. It also gets one empty substitution per document substitute.
            if (!withImages)
            {
                // Because InitialiseSales reallocates Sales, the array copied above is replaced
                // here by freshly seeded values.
                clone.Images = new Dictionary<string, BitmapSource>();
                clone.ImageRotations = new Dictionary<string, BitmapSource>();
                clone.Matches = new();
                clone.InitialiseSales();
                clone.highlight = new HighlightValueObj(clone);
                clone.Substitutes = new();
                foreach (string s in doc.Substitutes)
                {
                    clone.Substitutes.Add(new SubstitutionObj());
                }
            }
            else
            {
                // With images, the Images and ImageRotations references stay shared with the
                // source through the memberwise copy; only Matches gets its own list.
                clone.Matches = new();
                Matches.ToList().ForEach(m => { clone.Matches.Add(m); });
            }
            return clone;
        }

        /// <summary>
        /// Gives 12 upper-case letters; Random.Next excludes its upper bound, hence 'Z' + 1.
        /// </summary>
        public string RandomID()
        {
            Random rnd = new Random();
            return new string(Enumerable.Range(0, 12).Select(fn => (char)rnd.Next((int)'A', (int)'Z' + 1)).ToArray());
        }

        /// <summary>
        /// With dimensions, each position's main, cap and side-cap merch styles are switched to
        /// ones with dimensions where needed, and the result is true. Without dimensions, every
        /// position is removed and the result is false.
        /// </summary>
        public bool PositionsMerchStyleHaveDimensions()
        {
            if (hasDimensions)
            {
                foreach (PositionObj po in Positions)
                {
                    if (!po.MerchStyleHasDimensions())
                    {
                        po.ChangeMerchStyleToWithDimensions();
                    }
                    if (!po.CapMerchStyleHasDimensions())
                    {
                        po.ChangeCapMerchStyleToWithDimensions();
                    }
                    if (!po.SideCapMerchStyleHasDimensions())
                    {
                        po.ChangeSideCapMerchStyleToWithDimensions();
                    }
                }
                return true;
            }
            // Iterating a snapshot keeps the loop valid if Remove changes Positions.
            foreach (PositionObj po in Positions.ToList())
            {
                po.Remove();
            }
            return false;
        }

        /// <summary>
        /// The product has dimensions when any one of its unit, tray, case or other dimension sets
        /// is present.
        /// </summary>
        public void CalculateHasDimensions()
        {
            HasDimensions = HasUnitDimensions || HasTrayDimensions || HasCaseDimensions || HasOtherDimensions;
        }

        /// <summary>
        /// Chooses the key used to find the product's image file. A non-empty override wins, then
        /// the UPC, ID or Name key, then a "[n]" classification index, then a classification
        /// heading name; anything else falls back to the UPC.
        /// </summary>
        public string ImageMatchCode(ImageSearchMethodObj imageSearchMethod)
        {
            if (!string.IsNullOrEmpty(imageOverride))
            {
                // An override shaped like a Windows drive path gives its file name up to the first
                // dot, so "C:\img\12345.front.png" becomes "12345". A path ending in a backslash
                // gives the override unchanged.
                if (imageOverride.Length > 2 && imageOverride.Substring(1, 2) == ":\\")
                {
                    string[] str = imageOverride.Split("\\");
                    if (str.Length > 0 && !string.IsNullOrEmpty(str.Last()))
                    {
                        return str.Last().Split(".")[0];
                    }
                    else
                    {
                        return imageOverride;
                    }
                }
                else
                {
                    return imageOverride;
                }
            }
            switch (imageSearchMethod.FileKey)
            {
                case "UPC":
                    return this.UPC;
                case "ID":
                    return this.ID;
                case "Name":
                    return this.Name;
                default:
                    break;
            }
            // Only keys made entirely of digits and brackets take this branch. "[2]" picks
            // classification 2; "[]", an index out of range, or a number too large for int gives
            // the UPC.
            if (imageSearchMethod.FileKey.StartsWith("[") && imageSearchMethod.FileKey.EndsWith("]"))
            {
                if (imageSearchMethod.FileKey.All(c => (c >= '0' && c <= '9') || c == '[' || c == ']'))
                {
                    if (int.TryParse(imageSearchMethod.FileKey.Substring(1, imageSearchMethod.FileKey.Length - 2), out int idx))
                    {
                        if (idx >= 0 && idx < Classifications.Count)
                        {
                            return Classifications[idx];
                        }
                        else
                        {
                            return UPC;
                        }
                    }
                    else
                    {
                        return UPC;
                    }
                }
            }
            // Keys such as "[a]" are not bracketed numbers, so they are looked up here as heading
            // names.
            if (doc.ClassificationHeadings.Contains(imageSearchMethod.FileKey))
            {
                return Classifications[doc.ClassificationHeadings.IndexOf(imageSearchMethod.FileKey)];
            }
            else
            {
                return UPC;
            }
        }
    }
}
