/*
 * Sorts a document's products into ordered group nodes by each node's rule, proposes
 * classification-based rules from an existing product grouping, fits a saturating curve, and draws
 * normalised points and fit lines. Each UI handler changes GroupNodes or a node's active rule,
 * then calls AssignProductsToGroupNodes. That method assigns products first-match in list order,
 * puts the leftovers in the default node (Level below 0), finds products matched by more than one
 * rule, and redraws. Rule candidates are built by GenerateRulecandidates, extended in place by
 * RefineRuleCandidates, then filtered and sorted by RankBestRules. State is shared through
 * GroupNodes, Document, ProductGrouping and the Fit/Legend/Incoherence collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.Sqlite;

namespace Spanner2;


public partial class ManageSubstituteData : Window, INotifyPropertyChanged
{
  /// <summary>
  /// Rebuilds the plot collections from scratch, so it must run after every reassignment; points
  /// and lines are scaled so each group fits a unit range on both axes.
  /// </summary>
  private void DrawPointsAndLines()
  {
    FitPoints.Clear();
    
    FitLines.Clear();
    
    LegendPoints.Clear();
    
    LegendLines.Clear();

    // Colours are matched to nodes by position, so grpColours[i] always belongs to GroupNodes[i].
    var grpColours = SpannerFunctions.GetColours(GroupNodes.Count);

    for (var i = 0; i < GroupNodes.Count; i++)
    {
      var groupNode = GroupNodes[i];
      // Groups with fewer than two values on either axis get no legend entry, points or line.
      if (groupNode.Xs.Count > 1 && groupNode.Ys.Count > 1)
      {
        LegendPoints.Add(new Tuple<string, string>(grpColours[i].ToString(), groupNode.GroupDefinition.GroupName));
        
        // Each point is divided by its own group's maxima, so a group's largest x and largest y
        // both land at 1.
        var xMax = groupNode.Xs.Max();
        var yMax = groupNode.Ys.Max();

        for (var j = 0; j < Math.Min(groupNode.Xs.Count, groupNode.Ys.Count); j++)
        {
          FitPoints.Add(new Tuple<double, double, string, string>(
            groupNode.Xs[j]/xMax, 
            groupNode.Ys[j]/yMax, grpColours[i].ToString(), groupNode.GroupDefinition.GroupName));
        }

        
        // The curve is y = a + a/(1-b)(x^(1-b) - 1). kMin is its value at xMax and is used to
        // scale the line so it reaches 1 at xMax.
        if (groupNode.FitYs.Count > 1 && groupNode.AB.Count > 1)
        {
          var a = groupNode.AB[0];
          var b = groupNode.AB[1];
          //compute kmin
          var kMin = a + a / (1 - b) * (Math.Pow(xMax, 1 - b) - 1);
          // When b is within 0.01 of 1, the power form divides by nearly zero, so the limiting
          // form a + a·ln(x) is used instead.
          if (Math.Abs(1 - b) < 0.01)
            kMin = a + a * Math.Log(xMax);
          
          LegendLines.Add(new Tuple<string, string>(grpColours[i].ToString(), $"{groupNode.GroupDefinition.GroupName} A={groupNode.AB[0].ToString("N2")}, B={groupNode.AB[1].ToString("N2")}"));
          
          //100 lines to reduce rounding
          for (var j = 1; j < 101; j++)
          {
            // The range 0..xMax is split into 100 equal segments. For example, with xMax = 200,
            // segment j = 5 runs from x = 8 to x = 10.
            var newXVal = xMax * j / 100;
            var oldXVal = xMax * (j - 1) / 100;

            var newYVal = a + a / (1 - b) * (Math.Pow(newXVal, 1 - b) - 1);
            var oldYVal = a + a / (1 - b) * (Math.Pow(oldXVal, 1 - b) - 1);
           
            if (Math.Abs(1 - b) < 0.01)
            {
              newYVal = a + a * Math.Log(newXVal);
              oldYVal = a + a * Math.Log(oldXVal);
            }
            
            //adjust to maximum
            newYVal /= kMin;
            oldYVal /= kMin;

            // Segments that start below x = 1 are dropped. This also leaves out x = 0, where the
            // log form and powers with b > 1 are not finite. If xMax is below 1, no segment is
            // added.
            if (oldXVal >= 1)
            {
              // Y values are stored as 1 minus the scaled curve, and each segment is stored with
              // its new end before its old end.
              FitLines.Add(new Tuple<double, double, double, double, string, string>(
                newXVal / xMax, oldXVal / xMax, (1 - newYVal), (1 - oldYVal), grpColours[i].ToString(), groupNode.GroupDefinition.GroupName));
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Finds the b that best fits y = x/(b + x) by golden-section search over [0.0001, 100]. This
  /// assumes the error has a single minimum in that range. It returns NaN when the arrays differ in
  /// length or are empty.
  /// </summary>
  public double SolveForB(double[] xData, double[] yData)
  {
    if (xData.Length != yData.Length || xData.Length == 0)
      return double.NaN;

    // Golden-section search range for b
    var goldenRatio = (1 + Math.Sqrt(5)) / 2;
    var invGoldenRatio = 2 - goldenRatio; // Approximately 0.382
    
    // Define lower and upper bounds for b
    var lowerBound = 0.0001;
    var upperBound = 100d;

    // Internal search points
    var c = lowerBound + invGoldenRatio * (upperBound - lowerBound);
    var d = upperBound - invGoldenRatio * (upperBound - lowerBound);

    // Only these two evaluations happen before the loop; after this, each iteration computes the
    // error at one new point.
    var fc = CalculateSSE(xData, yData, c);
    var fd = CalculateSSE(xData, yData, d);

    // Iterate until convergence
    for (int i = 0; i < 100; i++)
    {
      // The side with the larger error is cut off. Because the interior points sit at golden-ratio
      // positions, the surviving point keeps its place in the smaller interval and its error is
      // reused. Each pass shrinks the interval to about 0.618 of its width.
      if (fc < fd)
      {
        upperBound = d;
        d = c;
        fd = fc;
        c = lowerBound + invGoldenRatio * (upperBound - lowerBound);
        fc = CalculateSSE(xData, yData, c);
      }
      else
      {
        lowerBound = c;
        c = d;
        fc = fd;
        d = upperBound - invGoldenRatio * (upperBound - lowerBound);
        fd = CalculateSSE(xData, yData, d);
      }
    }

    // After 100 passes the interval is about 100·0.618^100 wide, so the midpoint is effectively
    // the minimiser.
    return (lowerBound + upperBound) / 2; // Return the optimized b
  }
  
  /// <summary>
  /// Sum of squared differences between yData and x/(b + x). For example, x = 2, b = 2 models 0.5,
  /// so an observed 0.6 adds 0.01.
  /// </summary>
  private double CalculateSSE(double[] xData, double[] yData, double currentB)
  {
    double sse = 0;
    for (int i = 0; i < xData.Length; i++)
    {
      double modelledY = xData[i] / (currentB + xData[i]);
      double residual = yData[i] - modelledY;
      sse += residual * residual; // Square of the residual
    }
    return sse;
  }

  private void AssignProductsToGroupNodes()
  {
    // Working copy of the products. Each product claimed by a node is removed from it, so a
    // product goes to the first node in list order whose rule matches, and later nodes cannot
    // claim it.
    var docProds = Document.Products.ToList();
    foreach (var groupNode in GroupNodes.Where(gn => gn.GroupDefinition.Level >= 0))
    {
      groupNode.Products.Clear();
      
      if (groupNode.GroupDefinition.Rule is not null)
      {
        groupNode.GroupDefinition.Rule.SetIndex(Document);
        // ToList is taken before ForEach because the loop removes items from docProds, which the
        // Where is reading.
        docProds.Where(pr => groupNode.GroupDefinition.Rule.Evaluate(pr))
          .OrderBy(pr => pr.Name).ToList().ForEach(pr =>
        {
          groupNode.Products.Add(pr);
          docProds.Remove(pr);
        });
        
        // Only nodes that have a rule get their fit data recalculated here; nodes without a rule
        // are cleared but their fit data is left as it was.
        AssignABXsYsToNode(groupNode);
      }
    }

    //Assign unfilled to default group
    var defNode = GroupNodes.FirstOrDefault(gn => gn.GroupDefinition.Level < 0);
    // Only the first node with Level below 0 receives the products no rule claimed. If there is no
    // such node, those products are left out of every node.
    if (defNode is not null)
    {
      defNode.Products.Clear();
      docProds.ForEach(pr =>
      {
        defNode.Products.Add(pr);
      });
    }

    // This must run after assignment, and drawing must run last, because DrawPointsAndLines reads
    // the refreshed node data.
    IdentifyIncoherency();

    DrawPointsAndLines();
  }

  
  /// <summary>
  /// Evaluates every rule against every document product, ignoring the first-match order. Any
  /// product matched by two or more rules is counted, and the nodes involved are paired up.
  /// </summary>
  private void IdentifyIncoherency()
  {
    Incoherence.Clear();
    
    IncoherentGroupNodes.Clear();
    
    //Get all group nodes where a product is filtered by more than one rule
    var incoherentProducts = Document.Products.Select(
      pr => new { product = pr, groupNodes = GroupNodes.Where(
        gn => gn.GroupDefinition.Rule is null == false &&
              gn.GroupDefinition.Rule.Evaluate(pr)).ToList() }).Where(fn => fn.groupNodes.Count > 1).ToList();

    IncoherentProducts = incoherentProducts.Count;
    
    if (incoherentProducts.Count > 0)
    {
      // Each node that shares at least one product with another node appears once in this list;
      // its index here is used to set the pair offsets.
      var duplicatedNodes = incoherentProducts.SelectMany(fn => fn.groupNodes).Distinct().ToList();

      for (var i = 0; i < duplicatedNodes.Count; i++)
      {
        for (var j = 0; j < duplicatedNodes.Count; j++)
        {
          if (i != j)
          {
            //Get all products that are allocated to 2 nodes
            var brd = incoherentProducts.Where(dup => dup.groupNodes.Contains(duplicatedNodes[i]) && dup.groupNodes.Contains(duplicatedNodes[j])).Select(fn => fn.product).ToList();
            // brd holds the products matched by both node i and node j. Pairs with nothing in
            // common add nothing.
            if (brd.Count > 0)
            {
              if (!IncoherentGroupNodes.Contains(duplicatedNodes[i]))
              {
                IncoherentGroupNodes.Add(duplicatedNodes[i]);
              }
              if (!IncoherentGroupNodes.Contains(duplicatedNodes[j]))
              {
                IncoherentGroupNodes.Add(duplicatedNodes[j]);
              }
              
              // Each pair is stored in both directions, with the two doubles set to 150 times each
              // node's index in duplicatedNodes.
              Incoherence.Add(new Tuple<GroupNode, GroupNode, double, double, List<ProductObj>>(duplicatedNodes[i], duplicatedNodes[j], 150 * i, 150 * j, brd));
              Incoherence.Add(new Tuple<GroupNode, GroupNode, double, double, List<ProductObj>>(duplicatedNodes[j], duplicatedNodes[i], 150 * j, 150 * i, brd));
              
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Builds rule candidates for the grouping records at one level and index. Each column in
  /// classificationIndices can yield one candidate per value and one multi-value candidate. It
  /// returns an empty list when the group has no records.
  /// </summary>
  private List<RuleCandidateRecord> GenerateRulecandidates(
    string groupName, int level, int index, List<int> classificationIndices)
  {
    var ruleCandidates = new List<RuleCandidateRecord>();
    var grouped = ProductGrouping.Where(gn => gn.level == level && gn.index == index)
      .Select(gn => gn.product).ToList();
    // N counts grouping records, while the value tallies below sum Quantity, so dominance compares
    // total quantity with the record count.
    var N = grouped.Count;
    
    if (N == 0)
      return ruleCandidates;
    
    foreach (var idx in classificationIndices)
    {
      // 1. Build value → count map within the group
      var groupValueCounts = grouped
        .Where(pr => pr.Classifications[idx] != null && pr.Classifications[idx] != "")
        .GroupBy(pr => pr.Classifications[idx])
        .ToDictionary(g => g.Key, g => g.Sum(pr => pr.Quantity));

      // 2. Global value → count map
      var globalValueCounts = ProductGrouping
        .Select(gn => gn.product)
        .Where(pr => pr.Classifications[idx] != null && pr.Classifications[idx] != "")
        .GroupBy(pr => pr.Classifications[idx])
        .ToDictionary(g => g.Key, g => g.Sum(pr => pr.Quantity));

      // 1. Single-value candidate per value
      foreach (var kvp in globalValueCounts)
      {
        var value = kvp.Key;
        var globalCount = kvp.Value;
        
        // Example: a value with a global quantity of 50, of which 40 is in the group, with N = 40,
        // gives bleed 0.2 and dominance 1.0. Because bleed is above 0.1, the candidate is flagged
        // for refinement.
        if (groupValueCounts.TryGetValue(value, out var groupCount) && groupCount != 0)
        {
          var outsideCount = globalCount - groupCount;
          double bleed = (double)outsideCount / globalCount;
          var dominance = (double)groupCount / N;
          ruleCandidates.Add(new RuleCandidateRecord(
            groupName, 
            Document.ClassificationHeadings[idx], 
            idx, 
            value, 
            dominance, 
            bleed){RequiresRefinement = bleed > 0.1});

        }
      }

      // 2. Aggregate multi-value candidate
      var orderedValues = groupValueCounts.OrderByDescending(kvp => kvp.Value).ToList();
      // Values are taken by descending group quantity until they cover at least 85% of N.
      // totalOutsideInReturn is the sum of the global quantities of the accepted values.
      var acceptedValues = new List<string>();
      double cumulativeInside = 0;
      double totalOutsideInReturn = 0;

      const double dominanceThreshold = 0.85;

      foreach (var kvp in orderedValues)
      {
        string value = kvp.Key;
        var groupCount = kvp.Value;

        var globalCount = globalValueCounts[value];
        acceptedValues.Add(value);
        cumulativeInside += groupCount;
        totalOutsideInReturn += globalCount;

        if (cumulativeInside / N >= dominanceThreshold)
          break;
      }

      // A single accepted value is skipped because the per-value loop above already added it.
      if (acceptedValues.Count > 1)
      {
        var dominance = cumulativeInside / N;
        // Example: with N = 100, A (60 in the group, 70 globally) and B (30 in the group, 40
        // globally) reach 0.9. Bleed is (110 - 90)/110 ≈ 0.18, and the value becomes "A | B".
        double bleed = (totalOutsideInReturn - cumulativeInside) / totalOutsideInReturn;
        var joinedValue = string.Join(" | ", acceptedValues);
        ruleCandidates.Add(new RuleCandidateRecord(
          groupName,
          Document.ClassificationHeadings[idx],
          idx,
          joinedValue, 
          dominance,
          bleed){RequiresRefinement = bleed > 0.1});

      }
    }

    return ruleCandidates;
  }

  /// <summary>
  /// Splits a candidate's value on " | " and returns every grouping record, at any level, whose
  /// classification in that column is non-empty and equals one of the parts.
  /// </summary>
  private List<ProductGroupingRecord> GetProductsMatchingRule(RuleCandidateRecord ruleCandidate)
  {
    var acceptedValues = ruleCandidate.Value.Split(" | ", StringSplitOptions.RemoveEmptyEntries);

    return ProductGrouping.Where(rcd =>
      string.IsNullOrEmpty(rcd.product.Classifications[ruleCandidate.ClassificationIndex]) == false &&
      acceptedValues.Contains(rcd.product.Classifications[ruleCandidate.ClassificationIndex])).ToList();
  }

  /// <summary>
  /// For each flagged candidate, tries to add a condition on a second column. Accepted combinations
  /// are appended to initialCandidates itself. The flagged set is copied first, so new entries are
  /// not refined in the same call.
  /// </summary>
  private void RefineRuleCandidates(
    List<RuleCandidateRecord> initialCandidates, 
    List<int> classificationIndices)
  {
    var newAggregatedCandidates = new List<RuleCandidateRecord>();

    //Get agregate rule candidates and attempt to refine them with a second attribute
    foreach (var baseRule in initialCandidates.Where(cnd => cnd.RequiresRefinement).ToList())
    {
      //Get all products that fall under the base rule
      var listProductsForBaseRule = GetProductsMatchingRule(baseRule);
      if (listProductsForBaseRule.Count == 0)
        continue;
      
      //Get products that fall under the base rule and also have a higher level grouping
      var listProductsForBaseRuleWithHigherGrouping = listProductsForBaseRule.Where(
        rcd => rcd.level < baseRule.Group.Split('.').Length - 1).ToList();
      // Records are kept only if their level is below the number of dot-separated parts in the
      // group name minus one. For example, "1.2.3" keeps levels 0 and 1.
      var N = listProductsForBaseRuleWithHigherGrouping.Count;
      if (N == 0)
        continue;
      
      //Try to add an extra level of refinement - adding a different classification
      foreach (var nextColIndex in classificationIndices)
      {
        // The base rule's own column is skipped because a second condition on it would add
        // nothing.
        if (nextColIndex == baseRule.ClassificationIndex)
          continue;

        // 1. Build value → count map of value in next column within the group
        // with parent rule if candidate group is base, otherwise examine similarly
        var groupValueCounts = listProductsForBaseRule
          .Select(gn => gn.product)
          .Where(pr => pr.Classifications[nextColIndex] != null && pr.Classifications[nextColIndex] != "")
          .GroupBy(pr => pr.Classifications[nextColIndex])
          .ToDictionary(g => g.Key, g => g.Sum(pr => pr.Quantity));

        // 2. Build value → count map of value in next column within the group, with the same higher level
        // and exclude values already present in the higher level category
        var globalValueCounts = listProductsForBaseRuleWithHigherGrouping
          .Select(gn => gn.product)
          .Where(pr => pr.Classifications[nextColIndex] != null && pr.Classifications[nextColIndex] != "")
          .GroupBy(pr => pr.Classifications[nextColIndex])
          .ToDictionary(g => g.Key, g => g.Sum(pr => pr.Quantity));
        
        //Now do the same as in the initial rule generation function - get all values in the child selection
        //that are over-represented in the group
        //Examine single candidates first
        foreach (var kvp in groupValueCounts)
        {
          var value = kvp.Key;
          var groupCount = kvp.Value;
        
          // Here the full rule match is the outer set and the level-filtered subset is the inner
          // one. Example: 100 in the outer set and 97 in the subset gives bleed 0.03, which is
          // accepted if 97/N is above 0.7.
          if (globalValueCounts.TryGetValue(value, out var globalCount) && globalCount != 0)
          {
            var outsideCount = groupCount - globalCount;
            double bleed = (double)outsideCount / groupCount;
            var dominance = (double)globalCount / N;
        
            //refinement criteria
            if (bleed <= 0.05)
            {
              if (dominance > 0.7)
              {
                // The combined rule gets classification index -1 because it spans two columns, and
                // its dominance is the product of the two dominances.
                string refinedClassification = baseRule.Classification + " AND " + Document.ClassificationHeadings[nextColIndex];
                string refinedValue = $"({baseRule.Value}) AND ({value})";
                double refinedDominance = baseRule.Dominance * dominance;

                newAggregatedCandidates.Add(new RuleCandidateRecord(
                  baseRule.Group, refinedClassification, -1, refinedValue, refinedDominance, bleed));
              }
            }
          }
        }
      }
    }

    initialCandidates.AddRange(newAggregatedCandidates);
  }
  
  /// <summary>
  /// Keeps candidates with bleed at most 0.1 and dominance at least 0.5. The bonus of 0.5 divided
  /// by the number of "|"-separated parts favours simpler rules: one value adds 0.5, two values add
  /// 0.25. Ties go to the lower bleed.
  /// </summary>
  private List<GroupRule> RankBestRules(List<RuleCandidateRecord> allCandidates, int currentLevel = 0)
    {
      var aggregated = allCandidates.Where(c => c.Bleed <= 0.1 && c.Dominance >= 0.5)
        .OrderByDescending(c => c.Dominance + 0.5 / (c.Value.Split("|").Length)).ThenBy(c => c.Bleed)
        .Select(c => ParseRuleCandidate(c)).ToList();
        
      return aggregated;
    }
  
  /// <summary>
  /// Makes the clicked rule the active rule of the node whose rule list contains it, then reassigns
  /// all products.
  /// </summary>
  private void JellyButton_UseRule_Click(object sender, RoutedEventArgs e)
  {
    try
    {
      if (sender is JellyButton button && button.DataContext is GroupRule rule)
      {
        //Find the Grouping Definition containing the rule
        var node = GroupNodes.FirstOrDefault(gn => gn.GroupRules.Contains(rule));
        if (node is not null)
        {
          node.GroupDefinition.Rule = rule;
          AssignProductsToGroupNodes();
        }
      }
    }
    catch (Exception ex)
    {
      MainWindow.SharedApp.ProcessError(ex);
    }
  }

  /// <summary>
  /// Only removes the rule from the node's list; products are not reassigned here.
  /// </summary>
  private void JellyButtonMaroon_DeleteRule_Click(object sender, RoutedEventArgs e)
  {
    try
    {
      if (sender is JellyButtonMaroon button && button.DataContext is GroupRule rule)
      {
        var node = GroupNodes.FirstOrDefault(gn => gn.GroupRules.Contains(rule));
        if (node is not null)
        {
          node.GroupRules.Remove(rule);
        }
      }
    }
    catch (Exception ex)
    {
      MainWindow.SharedApp.ProcessError(ex);
    }
  }
  
  /// <summary>
  /// Re-runs the full assignment each time the text box loses focus.
  /// </summary>
  private void TextBox_RuleDescription_LostFocus(object sender, RoutedEventArgs e)
  {
    try
    {
      AssignProductsToGroupNodes();
    }
    catch (Exception ex)
    {
      MainWindow.SharedApp.ProcessError(ex);
    }
  }
  
  /// <summary>
  /// Node order decides which rule claims a product first, so any move or delete is followed by a
  /// full reassignment.
  /// </summary>
  private void Button_GroupNode_Move_Click(object sender, RoutedEventArgs e)
  {
    try
    {
      if (sender is Button button && button.DataContext is GroupNode groupNode && button.Tag as string is not null)
      {
        var currentIndex = GroupNodes.IndexOf(groupNode);
        if (currentIndex > -1)
        {
          switch (button.Tag as string)
          {
            case "Up":
              if (currentIndex > 0)
              {
                GroupNodes.Remove(groupNode);
                GroupNodes.Insert(currentIndex - 1, groupNode);
              }

              break;
            case "Down":
              // Moving down needs at least two nodes after this one, so a node never moves into
              // the last position. For example, with 5 nodes, index 2 can move down but index 3
              // cannot.
              if (currentIndex < GroupNodes.Count-2)
              {
                GroupNodes.Remove(groupNode);
                GroupNodes.Insert(currentIndex + 1, groupNode);
              }
              break;
            // Removes any node, including the default node.
            case "Delete":
              GroupNodes.Remove(groupNode);
              break;
          }
          AssignProductsToGroupNodes();
        }
      }
    }
    catch (Exception ex)
    {
      MainWindow.SharedApp.ProcessError(ex);
    }
  }
  
  private void JellyButton_AddGroupDefinition_Click(object sender, RoutedEventArgs e)
  {    
    try{
      var groupDef = new GroupDefinition();
      groupDef.GroupName = SpannerLanguage.New + " " + SpannerLanguage.Group + " " + SpannerLanguage.Definition;
      groupDef.Level = 0;
      
      var groupNode = new GroupNode(groupDef, new ObservableCollection<GroupRule>(), new ObservableCollection<ProductObj>(),
        new ObservableCollection<double>(), new ObservableCollection<double>(),                                
        new ObservableCollection<double>(), new ObservableCollection<double>());
      
      // The new node is inserted just before the first default node, so leftovers still go into
      // the default node after the new rule is tried. If there is no default node, the new node
      // goes at the end.
      var defNode = GroupNodes.FirstOrDefault(gn => gn.GroupDefinition.Level < 0);
      if (defNode == null)
        GroupNodes.Add(groupNode);
      else
        GroupNodes.Insert(GroupNodes.IndexOf(defNode), groupNode);

      AssignProductsToGroupNodes();
    }
    catch (Exception ex)
    {
      MainWindow.SharedApp.ProcessError(ex);
    }
  }
}
