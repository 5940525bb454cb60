/*
 * Turns a set of products into rows of a grid cell: each product gets a list of raw values, one
 * for each entry of AssortmentProductList.routine, and each routine entry also gets a column
 * total. Update is the entry point. It makes sure the product list is compiled, then runs GetData,
 * MakeTotals, SortData and DisplayData in that order. These steps pass their work along through
 * the shared fields sourceData and totals. DisplayItem formats each value as text with a colour
 * name and a width, and the public SortData overload re-sorts rows that are already displayed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Spanner2;

/// <summary>
/// Holds the computed rows for one cell. The sort column, sort direction, scope filter and column
/// definitions come from the shared AssortmentProductList, not from this object.
/// </summary>
public class AssortmentCellObj
{
    public AssortmentProductListObj AssortmentProductList { get; set; }

    /// <summary>
    /// Rows bound for display: product, formatted cells and raw values. Item3 is the same list
    /// object as the matching sourceData Item2, because DisplayData passes tpl.Item2 through
    /// directly.
    /// </summary>
    public ObservableCollection<Tuple<ProductObj, ObservableCollection<StringStringStringObj>, List<Object>>> ProductData { get; set; }

    /// <summary>
    /// Each product paired with its raw values. Item2[i] is read as the value for routine[i] and
    /// cast to that entry's dataType.
    /// </summary>
    public List<Tuple<ProductObj, List<Object>>> sourceData;
    /// <summary>
    /// Column totals, set by MakeTotals. DisplayLine reads totals[i] next to each row's value i.
    /// </summary>
    public List<Object> totals;
    /// <summary>
    /// The records from the last Update call, kept so the parameterless Update can rebuild from
    /// them.
    /// </summary>
    public IEnumerable<ProductObj> recs;

    public AssortmentCellObj(AssortmentProductListObj assortmentProductList)
    {
        AssortmentProductList = assortmentProductList;
        ProductData = new ObservableCollection<Tuple<ProductObj, ObservableCollection<StringStringStringObj>, List<Object>>>();
    }

    /// <summary>
    /// Rebuilds from the stored records. It does nothing if Update(records) has never been called.
    /// </summary>
    public void Update()
    {
        if (recs != null)
        {
            Update(recs);
        }
    }

    public void Update(IEnumerable<ProductObj> records)
    {
        recs = records;

        // An empty sequence skips compilation. If a compile is already under way, this waits for
        // it; otherwise it compiles using the first record's Doc.
        if (AssortmentProductList.isCompiled == false && records.FirstOrDefault() != null)     // won't make it in before or during the compile phase
        {
            if (AssortmentProductList.startCompile == true)
            {
                // Polls at most 10 times, 100 ms apart, so it waits about one second at most. It
                // stops early once isCompiled turns true.
                for (int i = 0; i < 10 && AssortmentProductList.isCompiled == false; i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            else
            {
                AssortmentProductList.ComplileA(records.First().Doc);
            }
        }

        // If the compile is still unfinished after the wait, nothing is rebuilt and ProductData
        // keeps its earlier rows.
        if (AssortmentProductList.isCompiled == true)
        {
            // The order matters. MakeTotals reads sourceData, SortData reorders it before
            // DisplayData copies it into ProductData, and DisplayData needs totals for
            // DisplayLine.
            GetData(recs);
            MakeTotals();
            SortData();
            DisplayData();
        }
    }

    /// <summary>
    /// Refills ProductData from sourceData in its current, already sorted order, filtered by
    /// ScopeIndex.
    /// </summary>
    public void DisplayData()
    {
        if (ProductData == null)
        {
            ProductData = new();
        }
        else
        {
            ProductData.Clear();
        }
        // With ScopeIndex 0, every product is shown without checking the plan.
        if (AssortmentProductList.ScopeIndex == 0) 
        { 
            sourceData.ForEach(tpl => ProductData.Add(new Tuple<ProductObj, ObservableCollection<StringStringStringObj>, List<Object>>(tpl.Item1, DisplayLine(tpl.Item2), tpl.Item2))); 
        }
        else
        {
            // Collects every product placed in any position of any fitting across the main plans
            // of lastDoc, with each product listed once.
            List<ProductObj> assortmentList = AssortmentProductList.lastDoc.RangeToolsMainPlans.SelectMany(pln => pln.Fittings).SelectMany(ft => ft.Positions).Select(psn => psn.Product).Distinct().ToList();
            // GroupJoin keeps sourceData order and marks a row as on plan when at least one plan
            // product is equal to it.
            var joined = sourceData.GroupJoin(assortmentList, sd => sd.Item1, pr => pr, (sd, pr) => new { tpl = sd, inOnPlan = pr.Count() > 0 }).ToList();
            // Only ScopeIndex 1 keeps on-plan products. Any other nonzero value, such as 2, keeps
            // the products that are not on the plan.
            bool onPlan = AssortmentProductList.ScopeIndex == 1;
            joined.ForEach(fn => { if (fn.inOnPlan == onPlan) ProductData.Add(new Tuple<ProductObj, ObservableCollection<StringStringStringObj>, List<Object>>(fn.tpl.Item1, DisplayLine(fn.tpl.Item2), fn.tpl.Item2)); });
        }
    }

    /// <summary>
    /// Gives each product a new empty values list, then fills it through PopulateData, one routine
    /// entry at a time.
    /// </summary>
    public void GetData(IEnumerable<ProductObj> records)
    {
        sourceData = records.Select(pr => new Tuple<ProductObj, List<Object>>(pr, new List<Object>())).ToList();
        sourceData.ForEach(tpl => PopulateData(tpl));
    }

    /// <summary>
    /// Saves the sort choice so the next Update reuses it, then re-sorts the rows already
    /// displayed. An unknown sortID saves the choice but leaves ProductData untouched.
    /// </summary>
    public void SortData(String sortID, Boolean isDesc)
    { 
        AssortmentProductList.sortID = sortID;
        AssortmentProductList.sortDesc = isDesc;
        
        if (AssortmentProductList.routine != null && AssortmentProductList.routine.Any(fn => fn.ID == sortID))
        {
            var p2 = AssortmentProductList.routine.First(fn => fn.ID == sortID);
            // The position of the first matching routine entry is also the index into each row's
            // values list.
            var indx = AssortmentProductList.routine.IndexOf(p2);

            // Copies the rows first because ProductData is cleared and refilled below. An
            // unhandled dataType refills it in the same order.
            List<Tuple<ProductObj, ObservableCollection<StringStringStringObj>, List<Object>>> sorted = ProductData.ToList();

            switch (p2.dataType)
            {
                case "Boolean":
                    if (isDesc)
                    {
                        // Each cast unboxes, so the stored value must be exactly this type or an
                        // InvalidCastException follows. Ties are ordered by product name,
                        // ascending.
                        sorted = sorted.OrderByDescending(tpl => (Boolean)tpl.Item3[indx]).ThenBy(tpl => tpl.Item1.Name).ToList(); 
                    }
                    else
                    {
                        sorted = sorted.OrderBy(tpl => (Boolean)tpl.Item3[indx]).ThenBy(tpl => tpl.Item1.Name).ToList(); 
                    }
                    break;
                case "Double":
                    if (isDesc)
                    {
                        sorted = sorted.OrderByDescending(tpl => (Double)tpl.Item3[indx]).ThenBy(tpl => tpl.Item1.Name).ToList(); 
                    }
                    else
                    {
                        sorted = sorted.OrderBy(tpl => (Double)tpl.Item3[indx]).ThenBy(tpl => tpl.Item1.Name).ToList(); 
                    }
                    break;
                case "Int32":
                    if (isDesc)
                    {
                        sorted = sorted.OrderByDescending(tpl => (Int32)tpl.Item3[indx]).ThenBy(tpl => tpl.Item1.Name).ToList(); 
                    }
                    else
                    {
                        sorted = sorted.OrderBy(tpl => (Int32)tpl.Item3[indx]).ThenBy(tpl => tpl.Item1.Name).ToList();
                    }
                    break;
                case "Int64":
                    if (isDesc)
                    {
                        sorted = sorted.OrderByDescending(tpl => (Int64)tpl.Item3[indx]).ThenBy(tpl => tpl.Item1.Name).ToList(); 
                    }
                    else
                    {
                        sorted = sorted.OrderBy(tpl => (Int64)tpl.Item3[indx]).ThenBy(tpl => tpl.Item1.Name).ToList(); 
                    }
                    break;
                default:
                    break;
            }

            ProductData.Clear();

            sorted.ForEach(tpl => ProductData.Add(tpl));
        }
    }

    /// <summary>
    /// Sorts sourceData using the saved sortID and sortDesc. routine must not be null.
    /// </summary>
    public void SortData()
    {
        if (AssortmentProductList.routine!.Count > 0)
        {
            // If the saved sortID matches no routine entry, the sort falls back to column 0.
            var sortIndex = 0;
            if (AssortmentProductList.routine.Any(r => r.ID == AssortmentProductList.sortID))
            {
                sortIndex = AssortmentProductList.routine.IndexOf(AssortmentProductList.routine.First(r => r.ID == AssortmentProductList.sortID));
            }

            switch (AssortmentProductList.routine[sortIndex].dataType)
            {
                case "Boolean":
                    if (AssortmentProductList.sortDesc == true)
                    {
                        // Ties within equal values are broken by product name, ascending,
                        // whichever direction is chosen.
                        sourceData = sourceData.OrderByDescending(tpl => (Boolean)tpl.Item2[sortIndex]).ThenBy(tpl => tpl.Item1.Name).ToList();
                    }
                    else
                    {
                        sourceData = sourceData.OrderBy(tpl => (Boolean)tpl.Item2[sortIndex]).ThenBy(tpl => tpl.Item1.Name).ToList();
                    }
                    break;
                case "Double":
                    if (AssortmentProductList.sortDesc == true)
                    {
                        sourceData = sourceData.OrderByDescending(tpl => (Double)tpl.Item2[sortIndex]).ThenBy(tpl => tpl.Item1.Name).ToList();
                    }
                    else
                    {
                        sourceData = sourceData.OrderBy(tpl => (Double)tpl.Item2[sortIndex]).ThenBy(tpl => tpl.Item1.Name).ToList();
                    }
                    break;
                case "Int32":
                    if (AssortmentProductList.sortDesc == true)
                    {
                        sourceData = sourceData.OrderByDescending(tpl => (Int32)tpl.Item2[sortIndex]).ThenBy(tpl => tpl.Item1.Name).ToList();
                    }
                    else
                    {
                        sourceData = sourceData.OrderBy(tpl => (Int32)tpl.Item2[sortIndex]).ThenBy(tpl => tpl.Item1.Name).ToList();
                    }
                    break;
                case "Int64":
                    if (AssortmentProductList.sortDesc == true)
                    {
                        sourceData = sourceData.OrderByDescending(tpl => (Int64)tpl.Item2[sortIndex]).ThenBy(tpl => tpl.Item1.Name).ToList();
                    }
                    else
                    {
                        sourceData = sourceData.OrderBy(tpl => (Int64)tpl.Item2[sortIndex]).ThenBy(tpl => tpl.Item1.Name).ToList();
                    }
                    break;
                default:
                    break;
            }
        }
        else
        {
            // With no columns there are no values to sort by, so rows are ordered by name only.
            sourceData = sourceData.OrderBy(tpl => tpl.Item1.Name).ToList();
        }
    }

    /// <summary>
    /// Totals per type are as follows. Boolean is true when any row is true. Double sums only
    /// finite values. Int32 and Int64 are plain sums. With no rows, Any gives false and Sum gives
    /// 0.
    /// </summary>
    public void MakeTotals()
    {
        // totals is built with one entry per routine index so that DisplayLine can read totals[i]
        // next to objs[i]. A data type not handled in the switch adds a null entry, so every later
        // index stays aligned.
        totals = new List<Object>();

        for (int i = 0; i < AssortmentProductList.routine.Count; i++)
        {
            switch (AssortmentProductList.routine[i].dataType)
            {
                case "Boolean":
                    totals.Add(sourceData.Any(tpl => (Boolean)tpl.Item2[i]));
                    break;
                case "Double":
                    // NaN and infinities are skipped. For example, values 2.5, NaN and 1.0 total
                    // 3.5.
                    totals.Add(sourceData.Where(tpl => Double.IsFinite((Double)tpl.Item2[i])).Sum(tpl => (Double)tpl.Item2[i]));
                    break;
                case "Int32":
                    // Enumerable.Sum on integers uses checked arithmetic, so a total past
                    // Int32.MaxValue throws OverflowException.
                    totals.Add(sourceData.Sum(tpl => (Int32)tpl.Item2[i]));
                    break;
                case "Int64":
                    totals.Add(sourceData.Sum(tpl => (Int64)tpl.Item2[i]));
                    break;
                default:
                    totals.Add(null);
                    break;
            }
        }
    }

    /// <summary>
    /// Builds the visible cells for one row, stopping at whichever is shorter: the values list or
    /// routine.
    /// </summary>
    public ObservableCollection<StringStringStringObj> DisplayLine(List<Object> objs)
    {
        ObservableCollection<StringStringStringObj> lines = new ObservableCollection<StringStringStringObj>();

        for (int i = 0; i < Math.Min(objs.Count, AssortmentProductList.routine!.Count); i++)
        {
            // Columns with width 0 or less produce no cell, so a cell's position in lines can
            // differ from its routine index.
            if (AssortmentProductList.routine[i].width > 0)
            {
                lines.Add(DisplayItem(AssortmentProductList.routine[i], objs[i], totals[i]));
            }
        }

        return lines;
    }

    /// <summary>
    /// Returns the text, a colour name and the width as an invariant-culture string. "Σ" shows the
    /// column total instead of the row value, and "%" shows the row value relative to the total.
    /// True or non-negative values are Black, false or negative ones are Red.
    /// </summary>
    public StringStringStringObj DisplayItem(AssortmentProductListObj.RoutineObj r, Object obj, Object ttl)
    {
        switch (r.dataType)
        {
            case "Boolean":
                if (r.displayType == "Σ")
                {
                    // Shows whether any row in the column is true.
                    String st = ((Boolean)ttl).ToString();
                    String color = ((Boolean)ttl) ? "Black" : "Red";
                    return new StringStringStringObj(st, color, r.width.ToString(CultureInfo.InvariantCulture)); 
                }
                else
                {
                    if (r.displayType == "%")
                    {
                        // XOR with the any-true total. A false row next to a true total gives true
                        // and Black. A true row gives false and Red. When the total is false every
                        // row is false, so the result is false.
                        Boolean b = (Boolean)obj ^ (Boolean)ttl;
                        return new StringStringStringObj(b.ToString(), b ? "Black" : "Red", r.width.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        return new StringStringStringObj(((Boolean)obj).ToString(), ((Boolean)obj) ? "Black" : "Red", r.width.ToString(CultureInfo.InvariantCulture)); 
                    }
                }
            case "Double":
                if (r.displayType == "Σ")
                {
                    // stringFormat is placed inside a composite format string, so "N2" becomes
                    // "{0:N2}". Formatting uses the current culture.
                    String st = String.Format("{0:" + r.stringFormat + "}", (Double)ttl);
                    String color = ((Double)ttl >= 0) ? "Black" : "Red";
                    return new StringStringStringObj(st, color, r.width.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    if (r.displayType == "%")
                    {
                        // Plain double division. For example, 25 / 200 = 0.125, which P1 shows as
                        // 12.5%. A zero total gives infinity or NaN instead of an exception.
                        Double b = (Double)obj / (Double)ttl;
                        if (String.IsNullOrEmpty(r.stringFormat))
                        {
                            return new StringStringStringObj(String.Format("{0:P1}", b), b >= 0 ? "Black" : "Red", r.width.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            return new StringStringStringObj(String.Format("{0:" + r.stringFormat + "}", b), b >= 0 ? "Black" : "Red", r.width.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    else
                    {
                        return new StringStringStringObj(String.Format("{0:" + r.stringFormat + "}", (Double)obj), (Double)obj >= 0 ? "Black" : "Red", r.width.ToString(CultureInfo.InvariantCulture));
                    }
                }
            case "Int32":
                if (r.displayType == "Σ")
                {
                    if (String.IsNullOrEmpty(r.stringFormat))
                    {
                        // With no stringFormat, the integer's default ToString is used.
                        String st = ((Int32)ttl).ToString();
                        String color = ((Int32)ttl >= 0) ? "Black" : "Red";
                        return new StringStringStringObj(st, color, r.width.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        String st = String.Format("{0:" + r.stringFormat + "}", (Int32)ttl);
                        String color = ((Int32)ttl >= 0) ? "Black" : "Red";
                        return new StringStringStringObj(st, color, r.width.ToString(CultureInfo.InvariantCulture));
                    }
                }
                else
                {
                    if (r.displayType == "%")
                    {
                        // Both sides become doubles so the share is not cut off by integer
                        // division. For example, 3 / 4 = 0.75, shown as 75.0% with P1.
                        Double b = (Double)System.Convert.ToDouble((Int32)obj) / (Double)System.Convert.ToDouble((Int32)ttl);
                        if (String.IsNullOrEmpty(r.stringFormat))
                        {
                            return new StringStringStringObj(String.Format("{0:P1}", b), b >= 0 ? "Black" : "Red", r.width.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            return new StringStringStringObj(String.Format("{0:" + r.stringFormat + "}", b), b >= 0 ? "Black" : "Red", r.width.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    else
                    {
                        if (String.IsNullOrEmpty(r.stringFormat))
                        {
                            String st = ((Int32)obj).ToString();
                            String color = ((Int32)obj >= 0) ? "Black" : "Red";
                            return new StringStringStringObj(st, color, r.width.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            return new StringStringStringObj(String.Format("{0:" + r.stringFormat + "}", (Int32)obj), (Int32)obj >= 0 ? "Black" : "Red", r.width.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                }
            case "Int64":
                if (r.displayType == "Σ")
                {
                    // Format names are compared after ToLower, so "Area" and "AREA" also match.
                    // This path passes 2 as the extra argument to the measurement conversion.
                    if (String.IsNullOrEmpty(r.stringFormat) == false && r.stringFormat.ToLower() == "area")
                    {
                        String st = MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement((Int64)ttl, 2);
                        String color = ((Int64)ttl >= 0) ? "Black" : "Red";
                        return new StringStringStringObj(st, color, r.width.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        // Any format starting with "cub" shows the value divided by 10^15, with
                        // one decimal and an "L" suffix.
                        if (String.IsNullOrEmpty(r.stringFormat) == false && r.stringFormat.ToLower().StartsWith("cub"))
                        {
                            // For example, a total of 2,500,000,000,000,000 gives 2.5, shown as
                            // "2.5L".
                            String st = ((double)((Int64)ttl / (double)1000000000000000.0)).ToString("N1") + "L";
                            String color = ((Int64)ttl >= 0) ? "Black" : "Red";
                            return new StringStringStringObj(st, color, r.width.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            // Any other Int64 format, including none, goes through the default
                            // measurement conversion.
                            String st = MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement((Int64)ttl);
                            String color = ((Int64)ttl >= 0) ? "Black" : "Red";
                            return new StringStringStringObj(st, color, r.width.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                }
                else
                {
                    if (r.displayType == "%")
                    {
                        // Same ratio as the Int32 case, converting to double before dividing.
                        Double b = (Double)System.Convert.ToDouble((Int64)obj) / (Double)System.Convert.ToDouble((Int64)ttl);
                        if (String.IsNullOrEmpty(r.stringFormat))
                        {
                            return new StringStringStringObj(String.Format("{0:P1}", b), b >= 0 ? "Black" : "Red", r.width.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            return new StringStringStringObj(String.Format("{0:" + r.stringFormat + "}", b), b >= 0 ? "Black" : "Red", r.width.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    else
                    {
                        if (String.IsNullOrEmpty(r.stringFormat) == false && r.stringFormat.ToLower() == "area")
                        {
                            String st = MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement((Int64)obj, 2);
                            String color = ((Int64)obj >= 0) ? "Black" : "Red";
                            return new StringStringStringObj(st, color, r.width.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            if (String.IsNullOrEmpty(r.stringFormat) == false && r.stringFormat.ToLower().StartsWith("cub"))
                            {
                                // Same cubic scaling as the total, applied to this row's own
                                // value.
                                String st = ((double)((Int64)obj / (double)1000000000000000.0)).ToString("N1") + "L";
                                String color = ((Int64)obj >= 0) ? "Black" : "Red";
                                return new StringStringStringObj(st, color, r.width.ToString(CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                String st = MainWindow.SharedApp.SpannerMeasurementToPhysicalMeasurement((Int64)obj);
                                String color = ((Int64)obj >= 0) ? "Black" : "Red";
                                return new StringStringStringObj(st, color, r.width.ToString(CultureInfo.InvariantCulture));
                            }
                        }
                    }
                }
            default:
                // A dataType not handled above gets blank text but still keeps its column width.
                return new StringStringStringObj("", "Black", r.width.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Calls PopulateDataItem once for each routine entry, in routine order, passing the shared
    /// product list each time. routine must not be null.
    /// </summary>
    public void PopulateData(Tuple<ProductObj, List<Object>> tpl)
    {
        foreach (var r in AssortmentProductList.routine!)
        {
            SpannerFunctions.PopulateDataItem(tpl, r, AssortmentProductList);
        }
    }

}
