/*
 * Models one demand segment: a group definition that selects products, a fitted pair of parameters
 * A and B, and per-heading subgroups of substitution scores. The property setters raise change
 * notifications. Demand figures come from each product's Substitutes entry at a chosen
 * substitution index. ProductRangeSales and ProductsEachSales credit a range with its own demand
 * plus demand moved in from products left out, either directly or through one intermediate
 * product. DemandDist walks longer and longer prefixes of the demand-ranked products to build
 * points, CalculateAB fits A and B to those points, and SettingsString packs the segment into
 * pipe-delimited text.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Spanner2
{
  public class DemandSegmentObj : INotifyPropertyChanged
  {

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters pass no argument. Handlers
    /// fire even when the new value equals the old one.
    /// </summary>
    private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    /// <summary>
    /// Lets outside code raise a notification for any name, for example after writing the public
    /// fields below, which notify nothing themselves.
    /// </summary>
    public void CallPropertyChanged(string propertyName)
    {
      NotifyPropertyChanged(propertyName);
    }

    private GroupDefinition? groupDefinition;
    public GroupDefinition? GroupDefinition
    {
      get { return groupDefinition; }
      set { groupDefinition = value; NotifyPropertyChanged(); }
    }

    private double a;

    public double A
    {
      get { return a; }
      set { a = value; NotifyPropertyChanged(); }
    }

    private double b;

    public double B
    {
      get { return b; }
      set { b = value; NotifyPropertyChanged(); }
    }

    public int count;

    public double crossSegmentOpportunity;

    public List<ProductObj>? products;

    /// <summary>
    /// The setter is public and can store null, which is why CalculateSubGroups and CreateSubGroups
    /// test for null before clearing.
    /// </summary>
    public ObservableCollection<SubGroupTransferObj> SubGroups { get; set; }

    /// <summary>
    /// Fields are joined by '|'. They are the group's settings text (or "||" without a group), then
    /// A and B each as Base64 of their eight raw bytes in the machine's byte order, then the
    /// subgroup count followed by each subgroup's text, or a lone "0" when there are none. Two
    /// subgroups give "...|2|s1|s2".
    /// </summary>
    public string SettingsString
    {
      get
      {
        return (this.GroupDefinition != null ? this.GroupDefinition.SettingsString : "||") + "|" +
          Convert.ToBase64String(BitConverter.GetBytes(A)) + "|" +
          Convert.ToBase64String(BitConverter.GetBytes(B)) + "|" +
          ((SubGroups != null && SubGroups.Count > 0) ? (SubGroups.Count.ToString() + "|" + String.Join("|", SubGroups.Select(sg => sg.SettingsString))) : "0");
      }
    }

    public DemandSegmentObj()
    {
      SubGroups = new ObservableCollection<SubGroupTransferObj>();
    }

    /// <summary>
    /// Rebuilds SubGroups with one candidate per heading, and all headings together share a weight
    /// of 0.5, so 4 headings give 0.125 each. A candidate is kept only if one of its scores has a
    /// positive Substitution, so the kept weights can sum to less than 0.5.
    /// </summary>
    public void CalculateSubGroups(DocumentObj doc, DemandSegmentObj demandSegment, int substitutionIndex)
    {
      if (SubGroups == null)
      {
        SubGroups = new ObservableCollection<SubGroupTransferObj>();
      }
      else
      {
        SubGroups.Clear();
      }
      // With no headings this division gives infinity, but the loop then never runs, so the value
      // is never used.
      double subGroupWeight = 0.5 / doc.ClassificationHeadings.Count;
      for (int i = 0; i < doc.ClassificationHeadings.Count; i++)
      {
        var subGr = new SubGroupTransferObj(doc, demandSegment, substitutionIndex, i)
        {
          Weight = subGroupWeight
        };
        if (subGr.SubstitutionScores.Count > 0)
        {
          if (subGr.SubstitutionScores.Any(ss => ss.Substitution > 0.0))
          {
            SubGroups.Add(subGr);
          }
        }
      }
    }

    /// <summary>
    /// Credits a product with moderator times its own total demand. For each substitute not yet in
    /// the range, it adds moderator times that substitute's own potential demand, computed
    /// recursively with a scaled moderator. It returns 0 when the index is out of bounds or the
    /// product's demand is not finite.
    /// </summary>
    public double PotentialDemand(ProductObj product, List<ProductObj> inRange, int substitutionIndex, double moderator)
    {
      if (product.Substitutes == null ||
        substitutionIndex < 0 || substitutionIndex >= product.Substitutes.Count ||
        !Double.IsFinite(product.Substitutes[substitutionIndex].totalDemand))
      {
        return 0.0;
      }
      double result = moderator * product.Substitutes[substitutionIndex].totalDemand;
      // Works on a copy, so the caller's list is unchanged. Adding the product itself stops a
      // substitute that points back to it from being followed.
      List<ProductObj> expandedRange = inRange.ToList();
      if (!expandedRange.Contains(product))
      {
        expandedRange.Add(product);
      }
      // All new substitutes join the range before any recursion, so siblings are not revisited
      // through each other. Each level is handed a strictly larger range, which bounds the depth
      // by the number of distinct products.
      var newSubstitutes = product.Substitutes[substitutionIndex].Substitutes.Where(sv => sv.Product != null && !expandedRange.Contains(sv.Product)).ToList();
      expandedRange.AddRange(newSubstitutes.Select(sv => sv.Product));
      foreach (var substitute in newSubstitutes)
      {
        // The share is the transferred amount over the substitute's own total demand: 30
        // transferred to a substitute with total demand 120 gives 0.25 times moderator.
        double partial = moderator * substitute.transferredDemand / substitute.Product.Substitutes[substitutionIndex].totalDemand;
        result += moderator * (PotentialDemand(substitute.Product, expandedRange, substitutionIndex, partial));
      }
      return result;
    }

    /// <summary>
    /// Returns, for each product in inRange, its own total demand plus demand moved to it from
    /// ordered products outside the range. inRange must hold no duplicates, because ToDictionary
    /// rejects repeated keys, and every product needs an entry at substitutionIndex.
    /// </summary>
    public Dictionary<ProductObj, double> ProductsEachSales(List<ProductObj> orderedProducts, List<ProductObj> inRange, int substitutionIndex)
    {
      var subs = orderedProducts.Except(inRange).SelectMany(
          pr => pr.Substitutes[substitutionIndex].Substitutes.Select(
            sv => new { from = pr, substitute = sv }
          )
        ).Where(fn => fn.substitute.Product != null).ToList();

      var result = inRange.Select(pr => new KeyValuePair<ProductObj, double>(pr, pr.Substitutes[substitutionIndex].totalDemand)).ToDictionary();

      // Pairs each substitution edge with the in-range product it lands on, or with null when its
      // target is outside the range.
      var substitutiionMapping =
          subs
          .GroupJoin(inRange,
              fn => fn.substitute.Product,
              pr => pr,
              (fn, pr) => new { product = pr.FirstOrDefault(), substitution = fn }).ToList();

      var notInRangeSubstitutions = substitutiionMapping.Where(fn => fn.product != null).ToList();

      foreach (var item in notInRangeSubstitutions)
      {
        result[item.product] += item.substitution.substitute.TransferredDemand;
      }

      // These are the outside sources with at least one edge landing in the range. Second-hop
      // paths through these products are dropped below.
      List<ProductObj> productsNotInRange = notInRangeSubstitutions.Select(fn => fn.substitution.from).Distinct().ToList();


      // If an outside product with demand 100 sends 20 to Y, Y is not one of those direct sources,
      // and Y sends 10 to in-range Z, then per is 0.2 and Z gains 2.
      foreach (var item in substitutiionMapping
          .Where(fn => fn.product == null)
          .Select(fn =>
            new { per = fn.substitution.substitute.transferredDemand / fn.substitution.from.Substitutes[substitutionIndex].totalDemand, product = fn.substitution.substitute.Product })
          .GroupJoin(productsNotInRange,
            fn => fn.product,
            pr => pr,
            (fn, pr) => pr.Any() ? null : fn)
          .Where(fn => fn != null)
          .SelectMany(fn => fn.product.Substitutes[substitutionIndex].Substitutes.Select(sv => new { fn.per, substitute = sv }))
          .GroupJoin(inRange,
            fn => fn.substitute.Product,
            pr => pr,
            (fn, pr) => new { fn.per, fn.substitute, product = pr.FirstOrDefault() })
        )
      {
        // Second-hop targets that are again outside the range add nothing, so paths go at most two
        // hops.
        if (item.product != null)
        {
          result[item.product] += item.substitute.TransferredDemand * item.per;
        }
      }

      return result;
    }

    /// <summary>
    /// Mirrors the join steps of ProductsEachSales but returns one total: the range's own demand,
    /// plus direct transfers into the range, plus two-hop transfers scaled by each source's share.
    /// </summary>
    public double ProductRangeSales(List<ProductObj> orderedProducts, List<ProductObj> inRange, int substitutionIndex)
    {
      var substitutiionMapping =
        orderedProducts.Except(inRange).SelectMany(
          pr => pr.Substitutes[substitutionIndex].Substitutes.Select(
            sv => new { from = pr, substitute = sv }
          )
        ).Where(fn => fn.substitute.Product != null)
        .ToList()
        .GroupJoin(inRange,
            fn => fn.substitute.Product,
            pr => pr,
            (fn, pr) => new { product = pr.FirstOrDefault(), substitution = fn }).ToList();

      var substitutionsOutsideRange = substitutiionMapping.Where(fn => fn.product != null).ToList();

      double extraSubstitution = substitutionsOutsideRange.Sum(fn => fn.substitution.substitute.transferredDemand);

      List<ProductObj> productsNotInRange = substitutionsOutsideRange.Select(fn => fn.substitution.from).Distinct().ToList();

      // Each second-hop edge contributes per times its transferred demand when it lands in the
      // range, and zero otherwise.
      double partslySubstitutions = substitutiionMapping
          .Where(fn => fn.product == null)
          .Select(fn =>
            new { per = fn.substitution.substitute.transferredDemand / fn.substitution.from.Substitutes[substitutionIndex].totalDemand, product = fn.substitution.substitute.Product })
          .GroupJoin(productsNotInRange,
            fn => fn.product,
            pr => pr,
            (fn, pr) => pr.Any() ? null : fn)
          .Where(fn => fn != null)
          .SelectMany(fn => fn.product.Substitutes[substitutionIndex].Substitutes.Select(sv => new { fn.per, substitute = sv }))
          .GroupJoin(inRange,
            fn => fn.substitute.Product,
            pr => pr,
            (fn, pr) => pr.Any() ? fn.per * fn.substitute.transferredDemand : 0.0)
          .Sum();

      return inRange.Sum(pr => pr.Substitutes[substitutionIndex].totalDemand) + extraSubstitution + partslySubstitutions;
    }

    /// <summary>
    /// Builds one point per prefix: Item1 is the running sum of distribution values, Item2 is
    /// ProductRangeSales for the prefix, Item3 is the prefix's own demand, and Item4 is its newest
    /// product. The list is empty without a group rule, the distribution measure, a valid index and
    /// an outlet.
    /// </summary>
    public List<System.Tuple<double, double, double, ProductObj>> DemandDist(DemandModelObj demandModel, DocumentObj document, int substitutionIndex)
    {
      List<System.Tuple<double, double, double, ProductObj>> result = new List<System.Tuple<double, double, double, ProductObj>>();

      MeasureObj? distributionMeasure = document.Measures.FirstOrDefault(m => m.Code == demandModel.DistributionMeasureCode);

      if (groupDefinition != null &&
        groupDefinition.Rule != null &&
        distributionMeasure != null &&
        (substitutionIndex > -1) && (substitutionIndex < document.Substitutes.Count))
      {
        // The planogram's outlet is used when it has one selected (index above -1), otherwise the
        // document default. The next test skips all work when neither is set.
        int usedOutletIndex = (document.SelectedPlanogram != null && document.SelectedPlanogram.SelectedOutletIndex > -1) ? document.SelectedPlanogram.SelectedOutletIndex : document.DefaultSelectedOutletIndex;

        if ((document.SelectedPlanogram != null && document.SelectedPlanogram.SelectedOutletIndex > -1) ||
            (document.DefaultSelectedOutletIndex > -1))
        {
          // Products are ranked highest demand first, so prefix k holds the k strongest products
          // of the group.
          List<ProductObj> orderedProducts = document.Products.Where(pr =>
                pr.Substitutes[substitutionIndex].totalDemand > 0 && groupDefinition.Rule.Evaluate(pr)
                ).OrderByDescending(pr => pr.Substitutes[substitutionIndex].totalDemand).ToList();
          // n products give n lists of sizes 1 to n.
          List<List<ProductObj>> allLists = new List<List<ProductObj>>();
          for (int i = 1; i <= orderedProducts.Count; i++)
          {
            List<ProductObj> list = new List<ProductObj>();
            for (int j = 0; j < i; j++)
            {
              list.Add(orderedProducts[j]);
            }
            allLists.Add(list);
          }
          foreach (var listStep in allLists)
          {
            double maxSales = ProductRangeSales(orderedProducts, listStep, substitutionIndex);
            var worstProduct = listStep[listStep.Count - 1];
            // This is the distribution value of the newest product only, at the chosen outlet,
            // duration, year and measure.
            double minSales = worstProduct.GetSalesValue(usedOutletIndex, demandModel.DurationIndex, demandModel.YearIndex, distributionMeasure.index);
            // A prefix fails when its newest product lacks a positive finite distribution or its
            // range sales are not positive and finite. A failing prefix yields no point and adds
            // nothing to the running sum.
            if (Double.IsFinite(minSales) && minSales > 0 && Double.IsFinite(maxSales) && maxSales > 0)
            {
              double optimizeSales = listStep.Sum(pr => pr.Substitutes[substitutionIndex].totalDemand);
              if (result.Count == 0)
              {
                // Item4 is the prefix's own last product, even when earlier prefixes were skipped.
                result.Add(new System.Tuple<double, double, double, ProductObj>(minSales, maxSales, optimizeSales, worstProduct));
              }
              else
              {
                // Item1 accumulates, so newest products with distribution 40 and then 30 give 40
                // and then 70.
                result.Add(new System.Tuple<double, double, double, ProductObj>(minSales + result.Last().Item1, maxSales, optimizeSales, worstProduct));
              }
            }
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Builds an older curve from PotentialDemand. Products must also have a positive distribution,
    /// and at least two must qualify. The demand and rate-of-sale measures only have to exist.
    /// </summary>
    public List<System.Tuple<double, double>> DemandDistOLD(DemandModelObj demandModel, DocumentObj document, int substitutionIndex)
    {
      List<System.Tuple<double, double>> result = new List<System.Tuple<double, double>>();

      MeasureObj? demandMeasure = document.Measures.FirstOrDefault(m => m.Code == demandModel.DemandMeasureCode);
      MeasureObj? distributionMeasure = document.Measures.FirstOrDefault(m => m.Code == demandModel.DistributionMeasureCode);
      MeasureObj? rateOfSaleMeasure = document.Measures.FirstOrDefault(m => m.Code == demandModel.RateOfSaleMeasureCode);

      if (groupDefinition != null &&
        groupDefinition.Rule != null &&
        demandMeasure != null &&
        distributionMeasure != null &&
        rateOfSaleMeasure != null &&
        (substitutionIndex > -1) && (substitutionIndex < document.Substitutes.Count))
      {
        int outletIndex = (document.SelectedPlanogram != null && document.SelectedPlanogram.SelectedOutletIndex > -1) ? document.SelectedPlanogram.SelectedOutletIndex : document.DefaultSelectedOutletIndex;

        if ((document.SelectedPlanogram != null && document.SelectedPlanogram.SelectedOutletIndex > -1) ||
            (document.DefaultSelectedOutletIndex > -1))
        {
          List<ProductObj> orderedProducts = document.Products.Where(pr =>
                groupDefinition.Rule.Evaluate(pr) && pr.Substitutes[substitutionIndex].totalDemand > 0 &&
                (pr.GetSalesValue(outletIndex, demandModel.DurationIndex, demandModel.YearIndex, distributionMeasure.index) > 0)
                ).OrderByDescending(pr => pr.Substitutes[substitutionIndex].totalDemand).ToList();
          if (orderedProducts.Count > 1)
          {
            List<ProductObj> inRange = new List<ProductObj>();
            List<double> potDemand = new List<double>();
            List<double> distribution = new List<double>();
            foreach (var pr in orderedProducts)
            {
              if (!inRange.Contains(pr))
              {
                inRange.Add(pr);
                potDemand.Add(inRange.Sum(pr => PotentialDemand(pr, inRange, substitutionIndex, 1)));
                // dist already sums the whole range scaled by 0.01 and is then added to the
                // previous entry, so values 40 and 30 give 0.4 and then 0.4 + 0.7 = 1.1.
                double dist = 0.01 * inRange.Sum(pr => pr.GetSalesValue(outletIndex, demandModel.DurationIndex, demandModel.YearIndex, distributionMeasure.index));
                if (distribution.Count == 0)
                {
                  distribution.Add(dist);
                }
                else
                {
                  distribution.Add(dist + distribution.Last());
                }
              }
            }
            for (int i = 0; i < potDemand.Count; i++)
            {
              // Only points that are positive on both axes are returned.
              if (distribution[i] > 0 && potDemand[i] > 0)
              {
                result.Add(new System.Tuple<double, double>(distribution[i], potDemand[i]));
              }
            }
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Fits only to points with finite values and positive Item1 and Item2. Item3 must be finite
    /// but does not feed the fit. Fewer than three such points set the defaults A = 5 and B = 0.75.
    /// </summary>
    public void CalculateAB(List<System.Tuple<double, double, double, ProductObj>> demandDist)
    {
      var newdemandDist = demandDist.Where(tpl =>
          !double.IsNaN(tpl.Item1) && !double.IsNaN(tpl.Item2) && !double.IsNaN(tpl.Item3) &&
          double.IsFinite(tpl.Item1) && double.IsFinite(tpl.Item2) && double.IsFinite(tpl.Item3) && 
          tpl.Item1 > 0 && tpl.Item2 > 0).ToList();
      if (newdemandDist.Count < 3)
      {
        this.A = 5.0;
        this.B = 0.75;
        return;
      }
      double[] distributionPercents = new double[newdemandDist.Count];
      double[] maxPotential = new double[newdemandDist.Count];

      for (int i = 0; i < newdemandDist.Count; i++)
      {
        // Item1 is divided by 100 before fitting, and the same scaling is used for x below.
        distributionPercents[i] = newdemandDist[i].Item1 / 100.0;
        maxPotential[i] = newdemandDist[i].Item2;
      }
      (double A, double B) = SpannerFunctions.SpaceElasticityService.FitSpaceElasticity(distributionPercents, maxPotential);
      // m is A + A·(x^(1−B) − 1)/(1 − B), where x is the last point's scaled Item1, so the
      // expression with the stored A equals 1. With A = 2, B = 0.5 and x = 4, m = 2 + 4·1 = 6, and
      // the stored A is 1/3.
      double m;
      // Near B = 1 the formula would divide by almost zero, so its limit A(1 + ln x) is used
      // instead.
      if (Math.Abs(B - 1.0) < 0.001)
      {
        m = A * (1.0 + Math.Log(newdemandDist.Last().Item1 / 100.0));
      }
      else
      {
        m = A + (A / (1.0 - B)) * (Math.Pow(newdemandDist.Last().Item1 / 100.0, 1.0 - B) - 1.0);
      }
      // The locals A and B shadow the properties. Writing through this sets the properties,
      // raising two notifications.
      this.A = A / m;
      this.B = B;
    }

    public void CalculateAB(DemandModelObj demandModel, DocumentObj document, int substitutionIndex)
    {
      CalculateAB(DemandDist(demandModel, document, substitutionIndex));
    }

    /// <summary>
    /// Rebuilds SubGroups with one subgroup of weight 1 per heading, scoring every ordered pair of
    /// distinct values at that heading, so 4 values give 12 pairs. Scoring happens only when
    /// products outnumber three times the distinct values: 30 products with 4 values qualify (30
    /// &gt; 12), but 10 would not, and the subgroup is then added with no scores.
    /// </summary>
    public void CreateSubGroups(DocumentObj document, int substitutionIndex)
    {
      if (SubGroups == null)
      {
        SubGroups = new ObservableCollection<SubGroupTransferObj>();
      }
      else
      {
        SubGroups.Clear();
      }
      // indx follows the heading position, so each product's Classifications must have an entry
      // for every heading.
      int indx = 0;
      foreach (var heading in document.ClassificationHeadings)
      {
        var subGr = new SubGroupTransferObj()
        {
          Name = heading,
          Weight = 1
        };
        var classifications = document.Products.Select(pr => pr.Classifications[indx]).Distinct().ToList();
        if (document.Products.Count > 3 * classifications.Count)
        {
          foreach (var val1 in classifications)
            foreach (var val2 in classifications)
            {
              if (val1 != val2)
              {
                subGr.SubstitutionScores.Add(new SubGroupTransferObj.SubstitutionPairObj(document, substitutionIndex, indx, val1, val2));
              }
            }
        }
        SubGroups.Add(subGr);
        indx++;
      }
    }
  }
}
