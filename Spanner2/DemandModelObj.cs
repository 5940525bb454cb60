/*
 * Holds a demand model: three measure codes, a time slot, demand segments with subgroups and a
 * segment-to-segment substitution table, and reads and writes all of it as one pipe-separated
 * settings string. PredictSales drives the work: SetupEstimationMapSales finds the measures, the
 * Sales offsets for the chosen outlet, channel and time, and a rate of sale ratio, and builds the
 * estimation map. SetupInRangeCount then stores counts, cross-segment opportunity and substitution
 * data on segments and subgroups, PredictedSales turns raw sales into per-product values, and
 * CrossSegmentTransfers spreads each segment's opportunity to its substitutes. The offsets, ratio
 * and measures are cached in fields, so the setup call must come before any method that reads
 * them.
 */
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using Spanner2;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Spanner2
{
    /// <summary>
    /// Bindable model object. Most text setters raise PropertyChanged, and the time properties also
    /// raise it for the index values derived from them.
    /// </summary>
    public class DemandModelObj : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling property's name, so a setter can
        /// call this with no argument.
        /// </summary>
        void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Lets outside code raise PropertyChanged for a name of its choice, for example after it
        /// changes a collection or a public field that has no setter of its own.
        /// </summary>
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        // =========================
        // DemandModelObj Properties
        // =========================
        #region " Properties "
        private string name;

        public string Name
        {
            // A null or empty backing value reads as string.Empty, so SettingsString can call
            // Replace on it without a null check.
            get { return !string.IsNullOrEmpty(name) ? name : string.Empty; }
            set
            {
                name = value;
                NotifyPropertyChanged();
            }
        }

        private string demandMeasureCode;
        public string DemandMeasureCode
        {
            get { return !string.IsNullOrEmpty(demandMeasureCode) ? demandMeasureCode : string.Empty; }
            set
            {
                demandMeasureCode = value;
                // Clears the cached measure so that DemandMeasure(document) looks it up again by
                // the new code instead of returning the old one.
                demandMeasure = null;
                NotifyPropertyChanged();
            }
        }

        public MeasureObj demandMeasure;
        /// <summary>
        /// Returns the measure cached by SetupEstimationMapSales if there is one. Otherwise it
        /// returns the first document measure whose Code matches, or null when none matches. The
        /// lookup result is not stored.
        /// </summary>
        public MeasureObj DemandMeasure(DocumentObj document)
        {
            if (demandMeasure != null)
                return demandMeasure;

            return document.Measures.FirstOrDefault(msr => msr.Code == DemandMeasureCode);
        }

        private string distributionMeasureCode;
        public string DistributionMeasureCode
        {
            get { return !string.IsNullOrEmpty(distributionMeasureCode) ? distributionMeasureCode : string.Empty; }
            set
            {
                distributionMeasureCode = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Set only by SetupEstimationMapSales from DistributionMeasureCode. Changing the code
        /// leaves this value as it is until that method runs again.
        /// </summary>
        public MeasureObj distributionMeasure;

        private string rateOfSaleMeasureCode;
        public string RateOfSaleMeasureCode
        {
            get { return !string.IsNullOrEmpty(rateOfSaleMeasureCode) ? rateOfSaleMeasureCode : string.Empty; }
            set
            {
                rateOfSaleMeasureCode = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Set by SetupEstimationMapSales from RateOfSaleMeasureCode and read by PredictSales to
        /// decide whether the model can run.
        /// </summary>
        public MeasureObj rateOfSaleMeasure;

        /// <summary>
        /// Segments are matched to products in list order. Every method here gives a product the
        /// first segment whose rule evaluates true for it.
        /// </summary>
        public ObservableCollection<DemandSegmentObj> DemandSegments { get; set; }

        private int timeIndex;
        /// <summary>
        /// TimeIndex packs two values, DurationIndex = TimeIndex / 2 and YearIndex = TimeIndex % 2,
        /// so the setter also raises change events for both. For example, TimeIndex 5 reads as
        /// duration 2 and year 1.
        /// </summary>
        public int TimeIndex
        {
            get { return timeIndex; }
            set
            {
                timeIndex = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(DurationIndex));
                NotifyPropertyChanged(nameof(YearIndex));
            }
        }
        public int DurationIndex
        {
            get { return timeIndex / 2; }
            set
            {
                // Replaces the duration and keeps the year. For example, from TimeIndex 5
                // (duration 2, year 1), setting DurationIndex to 0 gives 0 * 2 + 1 = 1.
                timeIndex = (value * 2) + YearIndex;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(TimeIndex));
                NotifyPropertyChanged(nameof(YearIndex));
            }
        }
        public int YearIndex
        {
            get { return timeIndex % 2; }
            set
            {
                // Replaces the year and keeps the duration. From TimeIndex 5, setting YearIndex to
                // 0 gives 2 * 2 + 0 = 4. A value of 2 or more carries over: duration 1 with year 2
                // gives 4, which reads back as duration 2 and year 0.
                timeIndex = (DurationIndex * 2) + value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(TimeIndex));
                NotifyPropertyChanged(nameof(DurationIndex));
            }
        }

        /// <summary>
        /// One entry per distinct segment and subgroup classification combination, built by
        /// SetupEstimationMapSales. map holds the product's classification for each listed
        /// subgroup, in subgroup order. cost is the distribution-weighted rate of sale. subgroups
        /// pairs each subgroup with its position in the classification headings. A null or empty
        /// map makes EstimatedSales return 0.
        /// </summary>
        private List<(DemandSegmentObj segment, List<string> map, double cost, List<(SubGroupTransferObj subgroup, int index)> subgroups)> estimationMap;

        /// <summary>
        /// Scales channel rate of sale before it is blended with outlet rate of sale. It is set by
        /// SetupEstimationMapSales from RateOfSaleRatio.
        /// </summary>
        public double rateOfSaleRatio = 0;
        /// <summary>
        /// These four offsets into ProductObj.Sales are set by SetupEstimationMapSales.
        /// PredictedSales and SetupInRangeCount read them and do not recompute them, so setup must
        /// run first.
        /// </summary>
        int rateOfSaleOutletIndex;
        int rateOfSaleChannelIndex;
        int distributionOutletIndex;
        int distributionChannelIndex;

        /// <summary>
        /// Substitution scores between pairs of demand segments.
        /// </summary>
        public ObservableCollection<SubGroupTransferObj.SubstitutionPairObj> SegmentCrossTab { get; set; }
        #endregion

        /// <summary>
        /// Starts with empty collections so later code can add to them and enumerate them without
        /// null checks.
        /// </summary>
        public DemandModelObj()
        {
            DemandSegments = new ObservableCollection<DemandSegmentObj>();
            SegmentCrossTab = new ObservableCollection<SubGroupTransferObj.SubstitutionPairObj>();
        }

        /// <summary>
        /// Parses the layout that SettingsString writes: name, three measure codes, time index, a
        /// cross-tab count followed by that many triples, then a segment count followed by the
        /// segment fields. Missing trailing fields leave the defaults in place.
        /// </summary>
        public DemandModelObj(string settingsString)
        {
            DemandSegments = new ObservableCollection<DemandSegmentObj>();
            SegmentCrossTab = new ObservableCollection<SubGroupTransferObj.SubstitutionPairObj>();

            // Splits on "|" first and only then turns "<pipe>" back into "|". Because of this
            // order, a pipe escaped inside a field stays inside that field.
            var settings = settingsString.Split("|").Select(s => s.Replace("<pipe>", "|")).ToList();

            if (settings.Count > 0)
                Name = settings[0];
            if (settings.Count > 1)
                DemandMeasureCode = settings[1];
            if (settings.Count > 2)
                DistributionMeasureCode = settings[2];
            if (settings.Count > 3)
                RateOfSaleMeasureCode = settings[3];
            // Convert.ToInt32 throws FormatException when this field is not a number. The parsing
            // of the counts further on uses TryParse instead.
            if (settings.Count > 4)
                TimeIndex = Convert.ToInt32(settings[4]);

            if (settings.Count > 5)
            {
                int i = 5;
                int xtn = 0;
                if (int.TryParse(settings[i], out xtn) && xtn > 0)
                {
                    for (int x = 0; x < xtn; x++)
                    {
                        // Adds a pair only while that pair's first field still lies inside the
                        // list.
                        if (settings.Count > (i + 1 + (x * 3)))
                        {
                            SegmentCrossTab.Add(new SubGroupTransferObj.SubstitutionPairObj()
                            {
                                Classification1 = settings[i + 1 + (x * 3)],
                                Classification2 = settings[i + 2 + (x * 3)],
                                Substitution = BitConverter.ToDouble(Convert.FromBase64String(settings[i + 3 + (x * 3)])),
                            });
                        }
                    }
                    // Moves i to the last field of the final triple. For example, with a count of
                    // 2 at index 5, i becomes 11.
                    i = i + (xtn * 3);
                }
                // Steps onto the segment count. After a count of 2 at index 5 this is index 12.
                // After "0" at index 5 it is index 6.
                i++;

                int dcn = 0;
                // With no valid positive segment count, no segments are read.
                if (int.TryParse(settings[i], out dcn) && dcn > 0)
                {
                    // Moves i onto the first segment's name field.
                    i++;
                    /*
                     GroupDefinitionName
                     GroupDefinitionLevel
                     GroupDefinitionEquation
                     A
                     B
                     SubGroupsCount
                     SubGroupName
                     SubGroupWeight
                     SubstitutionPairCount
                     Classification1After
                     Classification2After
                     SubstitutionAfter*/
                    string mode = "GroupDefinitionName";
                    // The state machine below reads one field per pass, because i++ runs at the
                    // end of each loop. The mode decides what that field means. It cycles name,
                    // level, equation, A, B, subgroup count, and then, per subgroup, name, weight
                    // and pair count, and it ends only when the fields run out.
                    int dc = 0;
                    DemandSegmentObj? ds = null;
                    SubGroupTransferObj? sg = null;
                    int sgc = 0;
                    int sgx = 0;
                    int subx = 0;
                    while (i < settings.Count)
                    {
                        switch (mode)
                        {
                            case "GroupDefinitionName":
                                {
                                    ds = new DemandSegmentObj();
                                    ds.GroupDefinition = new GroupDefinition() { GroupName = settings[i] };
                                    DemandSegments.Add(ds);
                                    dc++;
                                    mode = "GroupDefinitionLevel";
                                }
                                break;
                            case "GroupDefinitionLevel":
                                {
                                    if (ds != null && ds.GroupDefinition != null)
                                    {
                                        int level = 0;
                                        // If the level is not a number, the level keeps its
                                        // default value.
                                        if (int.TryParse(settings[i], out level))
                                            ds.GroupDefinition.Level = level;
                                    }
                                    mode = "GroupDefinitionEquation";
                                }
                                break;
                            case "GroupDefinitionEquation":
                                {
                                    if (ds != null && ds.GroupDefinition != null)
                                    {
                                        ds.GroupDefinition.RuleDescription = settings[i];
                                    }
                                    mode = "A";
                                }
                                break;
                            case "A":
                                {
                                    if (ds != null)
                                    {
                                        try
                                        {
                                            // A bad Base64 or short byte array is swallowed and A
                                            // keeps its default. B and the weights below are
                                            // handled the same way.
                                            ds.A = BitConverter.ToDouble(Convert.FromBase64String(settings[i]));
                                        }
                                        catch { }
                                    }
                                    mode = "B";
                                }
                                break;
                            case "B":
                                {
                                    if (ds != null)
                                    {
                                        try
                                        {
                                            ds.B = BitConverter.ToDouble(Convert.FromBase64String(settings[i]));
                                        }
                                        catch { }
                                    }
                                    mode = "SubGroupsCount";
                                }
                                break;
                            case "SubGroupsCount":
                                {
                                    // If the count does not parse, sgc becomes 0. A subgroup count
                                    // of 0 skips straight to the next segment's name.
                                    int.TryParse(settings[i], out sgc);
                                    sgx = 0;
                                    mode = "SubGroupName";
                                    if (sgc == 0)
                                        mode = "GroupDefinitionName";
                                }
                                break;
                            case "SubGroupName":
                                {
                                    if (ds != null)
                                    {
                                        sg = new SubGroupTransferObj();
                                        // The subgroup is added to the segment before its fields
                                        // are read, so it stays in the segment even if its weight
                                        // or pairs fail to parse.
                                        ds.SubGroups.Add(sg);
                                        sgx++;
                                        sg.Name = settings[i];
                                    }
                                    mode = "SubGroupWeight";
                                }
                                break;
                            case "SubGroupWeight":
                                {
                                    if (sg != null)
                                    {
                                        // A weight field may hold two space-separated Base64
                                        // doubles, the weight and then the coefficient. A field
                                        // with no space sets only the weight.
                                        if (settings[i].Contains(" "))
                                        {
                                            var parts = settings[i].Split(" ");
                                            try
                                            {
                                                sg.Weight = BitConverter.ToDouble(Convert.FromBase64String(parts[0]));
                                            }
                                            catch { }
                                            try
                                            {
                                                sg.Coefficient = BitConverter.ToDouble(Convert.FromBase64String(parts[1]));
                                            }
                                            catch { }
                                        }
                                        else
                                        {
                                            try
                                            {
                                                sg.Weight = BitConverter.ToDouble(Convert.FromBase64String(settings[i]));
                                            }
                                            catch { }
                                        }
                                    }
                                    mode = "SubstitutionPairCount";
                                }
                                break;
                            case "SubstitutionPairCount":
                                {
                                    // subx is parsed even when sg is null, because TryParse is the
                                    // left operand of &&. The skip below therefore stays in step
                                    // with the data.
                                    if (int.TryParse(settings[i], out subx) && sg != null)
                                    {
                                        for (int x = 0; x < subx; x++)
                                        {
                                            // Each pair reads the three fields that follow the
                                            // count. The pair is added only when its score field
                                            // lies inside the list. A bad score leaves
                                            // Substitution at its default, but the pair is still
                                            // added.
                                            if (settings.Count > (i + 3 + (x * 3)))
                                            {
                                                var ss = new SubGroupTransferObj.SubstitutionPairObj(settings[i + 1 + (x * 3)], settings[i + 2 + (x * 3)]);
                                                try
                                                {
                                                    ss.Substitution = BitConverter.ToDouble(Convert.FromBase64String(settings[i + 3 + (x * 3)]));
                                                }
                                                catch { }
                                                sg.SubstitutionScores.Add(ss);
                                            }
                                        }
                                    }
                                    // Jumps over the triples so that the loop's i++ lands on the
                                    // next field. For example, a count of 2 at index 20 covers 21
                                    // to 26, i becomes 26, and the next field read is 27.
                                    i = i + (subx * 3);
                                    // sgx counts the subgroups added for the current segment. Once
                                    // it reaches sgc, the next field is read as a new segment
                                    // name.
                                    if (sgx < sgc)
                                        mode = "SubGroupName";
                                    else
                                        mode = "GroupDefinitionName";
                                }
                                break;
                        }
                        i++;
                    }
                }
            }
        }

        // ==========================
        // DemandModelObj Serializing
        // ==========================
        #region " Serializing "
        public string SettingsString
        {
            get
            {
                // Writes fields in the order the settings-string constructor reads them. The four
                // text fields escape "|" as "<pipe>". Each collection writes its count followed by
                // the items' own strings, or "0" when the collection is empty or null. The
                // constructor reads each segment's fields in the order name, level, equation, A,
                // B, subgroup count and subgroup entries.
                return Name.Replace("|", "<pipe>") + "|" +
                    DemandMeasureCode.Replace("|", "<pipe>") + "|" +
                    DistributionMeasureCode.Replace("|", "<pipe>") + "|" +
                    RateOfSaleMeasureCode.Replace("|", "<pipe>") + "|" +
                    timeIndex.ToString() + "|" +
                    (SegmentCrossTab != null && SegmentCrossTab.Count > 0 ?
                    SegmentCrossTab.Count.ToString() + "|" +
                    string.Join("|", SegmentCrossTab.Select(sct => sct.SettingsString))
                        : "0") + "|" +
                    (DemandSegments != null && DemandSegments.Count > 0 ?
                    DemandSegments.Count.ToString() + "|" +
                    string.Join("|", DemandSegments.Select(ds => ds.SettingsString))
                        : "0");
            }
        }
        #endregion

        /// <summary>
        /// Estimates a product's rate of sale from products of the same segment that had usable
        /// data. An exact match on all subgroup classifications returns that entry's cost.
        /// Otherwise the result is a weighted average of the segment's costs, with weights taken
        /// from substitution scores. It returns 0 when the map is empty, no segment matches, or the
        /// weights sum to zero or less.
        /// </summary>
        public double EstimatedSales(ProductObj product)
        {
            if (estimationMap == null || estimationMap.Count == 0)
                return 0;

            // Uses the first segment whose rule accepts the product, the same choice
            // PredictedSales makes.
            var demandSegment = DemandSegments.FirstOrDefault(ds => ds.GroupDefinition != null && ds.GroupDefinition.Rule != null && ds.GroupDefinition.Rule.Evaluate(product));
            if (demandSegment == null)
                return 0;

            var sameSegmentEstimates = estimationMap.Where(est => est.segment == demandSegment).ToList();
            if (sameSegmentEstimates.Count == 0)
                return 0;

            // FirstOrDefault on a value tuple yields a tuple whose segment is null when nothing
            // matches. The next line tests for that to detect a miss.
            var estimate = sameSegmentEstimates.FirstOrDefault(est => est.subgroups.Select(sg => product.Classifications[sg.index]).SequenceEqual(est.map));
            if (estimate.segment != null)
                return estimate.cost;

            // All entries of one segment share the same subgroups list, so the first entry's list
            // gives the positions that every map uses.
            var subgroups = sameSegmentEstimates[0].subgroups.ToList();
            int index = 0;
            var map = sameSegmentEstimates.Select(est => new { sales = est.cost, classifications = est.map, weights = new List<double>() }).ToList();
            foreach (var subgroup in subgroups)
            {
                var classification = product.Classifications[subgroup.index];
                // Gathers each other classification that has a score with the product's
                // classification in either column, averaging the scores when one classification
                // appears in several pairs. After the GroupBy, each classification appears at most
                // once.
                var allEntries = subgroup.subgroup.SubstitutionScores.Where(ss => ss.Classification1 == classification || ss.Classification2 == classification).Select(ss => new { classification = ss.Classification1 == classification ? ss.Classification2 : ss.Classification1, substitution = ss.Substitution }).GroupBy(ss => ss.classification).Select(g => new { classification = g.Key, substitution = g.Average(ss => ss.substitution) }).ToList();

                var productEntry = allEntries.FirstOrDefault(fn => fn.classification == classification);
                if (productEntry != null)
                    allEntries.Remove(productEntry);
                // The product's own classification gets a score of 1.0, replacing any stored
                // self-score, so an entry that matches on this subgroup is weighted by the
                // subgroup Weight alone.
                allEntries.Add(new { classification = classification, substitution = 1.0 });
                // Each map entry is joined on its classification at this subgroup position. It
                // gets Weight × score when a score exists, and 0 when there is none, which removes
                // that entry from the average.
                map.GroupJoin(allEntries, est => est.classifications[index], vm => vm.classification, (est, vm) => new { est.weights, valueMap = vm.ToList() }).ToList().ForEach(fn =>
                {
                    if (fn.valueMap.Count > 0)
                    {
                        var weight = subgroup.subgroup.Weight * fn.valueMap.Average(vm => vm.substitution);
                        fn.weights.Add(weight);
                    }
                    else
                    {
                        fn.weights.Add(0.0);
                    }
                });
                index++;
            }

            // An entry's weight is the product of its per-subgroup weights. For example, with one
            // subgroup of Weight 1, product class Z, and entries X (cost 10, score 0.5) and Y
            // (cost 20, score 0.25), the result is (10 × 0.5 + 20 × 0.25) / 0.75 = 13.33.
            var maps = map.Select(est => new { sales = est.sales, weight = est.weights.Aggregate(1.0, (n, w) => n * w) }).ToList();
            var denom = maps.Sum(est => est.weight);
            if (denom <= 0)
                return 0;
            return maps.Sum(est => est.sales * est.weight) / denom;
        }

        /// <summary>
        /// Ratio of outlet rate of sale to channel rate of sale across products. It returns 1.0,
        /// meaning no scaling, when a measure is missing, an index is negative, or no product has
        /// all four values finite and positive.
        /// </summary>
        public double RateOfSaleRatio(DocumentObj document, int selectedOutletIndex, int selectedChannelIndex, MeasureObj rateOfSale, MeasureObj distribution)
        {
            if (rateOfSale == null || distribution == null || selectedOutletIndex < 0 || selectedChannelIndex < 0)
                return 1.0;

            //Channel-wide RSR to scale Channel RoS for cross-channel comparability
            int outletRateOfSaleIndex = (document.Measures.Count * selectedOutletIndex * 4) + (document.Measures.Count * this.timeIndex) + rateOfSale.index;
            // Sales offsets follow Measures.Count × (selector × 4 + timeIndex) + measure index.
            // For example, with 5 measures, outlet 2, time 3 and measure 1, the offset is 40 + 15
            // + 1 = 56.
            int channelRateOfSaleIndex = (document.Measures.Count * selectedChannelIndex * 4) + (document.Measures.Count * this.timeIndex) + rateOfSale.index;
            int outletDistributionIndex = (document.Measures.Count * selectedOutletIndex * 4) + (document.Measures.Count * this.timeIndex) + distribution.index;
            int channelDistributionIndex = (document.Measures.Count * selectedChannelIndex * 4) + (document.Measures.Count * this.timeIndex) + distribution.index;

            // Each product kept contributes its outlet rate of sale, its channel rate of sale, and
            // the smaller of its two distributions as a weight.
            var salesValues = document.Products.Select(pr => new double[] { pr.Sales[outletRateOfSaleIndex], pr.Sales[channelRateOfSaleIndex], pr.Sales[outletDistributionIndex], pr.Sales[channelDistributionIndex] }).Where(dbls => dbls.All(dbl => double.IsFinite(dbl) && dbl > 0.0)).Select(dbls => new double[] { dbls[0], dbls[1], Math.Min(dbls[2], dbls[3]) }).ToArray();
            if (salesValues.Length == 0)
                return 1.0;
            
            var outRoSum = salesValues.Sum(dbls => dbls[0] * dbls[2]);
            var chRoSum = salesValues.Sum(dbls => dbls[1] * dbls[2]);
            // For example, one product with outlet rate 4, channel rate 2 and distributions 50 and
            // 80 gives weight 50, so the ratio is 4 × 50 / (2 × 50) = 2.
            return outRoSum / chRoSum;
        }

        #region " Prediction "
        /// <summary>
        /// Returns the outlet distribution when it is at least 30, otherwise the contraharmonic mean of the outlet and channel distributions when that is at least 10, otherwise the channel distribution when it is at least 30, otherwise the contraharmonic mean.  When only one value is finite, that value is returned.
        /// </summary>
        public double Dist(ProductObj product
            , int distributionOutletIndex
            , int distributionChannelIndex
            )
        {
            // The contraharmonic mean (a² + b²) / (a + b) leans toward the larger value. For
            // example, outlet 5 and channel 20 give 425 / 25 = 17, which is at least 10 and is
            // returned. When both values are 0, the mean is NaN, every test fails, and 0 is
            // returned.
            var distOutlet = product.Sales[distributionOutletIndex];
            var distChannel = product.Sales[distributionChannelIndex];

            if (double.IsFinite(distOutlet) && double.IsFinite(distChannel))
            {
                if (distOutlet >= 30.0)
                    return distOutlet;

                else if ((distOutlet * distOutlet + distChannel * distChannel) / (distOutlet + distChannel) >= 10.0)
                    return (distOutlet * distOutlet + distChannel * distChannel) / (distOutlet + distChannel);

                else if (distChannel >= 30.0)
                    return distChannel;
                else if (distOutlet + distChannel > 0.0)
                    return (distOutlet * distOutlet + distChannel * distChannel) / (distOutlet + distChannel);

                else
                    return 0.0;
            }

            else if (double.IsFinite(distOutlet))
                return distOutlet;
            else if (double.IsFinite(distChannel))
                return distChannel;
            else
                return 0.0;
        }

        /// <summary>
        /// A substitute index of 0 or more returns that substitute's totalDemand instead of reading
        /// Sales. A negative index computes sales from the given Sales offsets.
        /// </summary>
        public double RawSales(ProductObj product
            , int rateOfSaleOutletIndex
            , int rateOfSaleChannelIndex
            , int distributionOutletIndex
            , int distributionChannelIndex
            , int selectedSubstituteIndex
            , double rateOfSaleRatio
            )
        {
            if (selectedSubstituteIndex < 0)
                return RawSales(product, rateOfSaleOutletIndex, rateOfSaleChannelIndex, distributionOutletIndex, distributionChannelIndex, rateOfSaleRatio);
            else
                return product.Substitutes[selectedSubstituteIndex].totalDemand;
        }

        /// <summary>
        /// Reads the four Sales values and scales the channel rate of sale by rateOfSaleRatio, so
        /// that both rates are on the outlet's scale before blending.
        /// </summary>
        public double RawSales(ProductObj product
            , int rateOfSaleOutletIndex
            , int rateOfSaleChannelIndex
            , int distributionOutletIndex
            , int distributionChannelIndex
            , double rateOfSaleRatio)
        {
            var rateOfSaleOutlet = product.Sales[rateOfSaleOutletIndex];
            var rateOfSaleChannel = product.Sales[rateOfSaleChannelIndex] * rateOfSaleRatio;
            var distributionOutlet = product.Sales[distributionOutletIndex];
            var distributionChannel = product.Sales[distributionChannelIndex];

            return RawSales(product, rateOfSaleOutlet, rateOfSaleChannel, distributionOutlet, distributionChannel);
        }

        /// <summary>
        /// Picks a rate of sale by distribution. Outlet distribution of at least 30 uses the outlet
        /// rate. At least 10 uses a distribution-weighted average. Channel distribution of at least
        /// 30 uses the channel rate, and at least 10 uses the weighted average. Below those
        /// thresholds it blends with EstimatedSales.
        /// </summary>
        public double RawSales(ProductObj product
            , double rateOfSaleOutlet
            , double rateOfSaleChannel
            , double distributionOutlet
            , double distributionChannel
            )
        {
            if (double.IsFinite(rateOfSaleOutlet) && double.IsFinite(rateOfSaleChannel) && double.IsFinite(distributionOutlet) && double.IsFinite(distributionChannel))
            {
                // The outlet tests come first, so outlet distribution of at least 10 always wins
                // over channel. For example, outlet 12 with rate 10 and channel 40 with rate 20
                // gives (120 + 800) / 52 = 17.69.
                if (distributionOutlet >= 30.0)
                    return rateOfSaleOutlet;

                else if (distributionOutlet >= 10.0)
                    return (rateOfSaleOutlet * distributionOutlet + rateOfSaleChannel * distributionChannel) / (distributionOutlet + distributionChannel);

                else if (distributionChannel >= 30.0)
                    return rateOfSaleChannel;

                else if (distributionChannel >= 10.0)
                    //Weighted Average
                    return (rateOfSaleOutlet * distributionOutlet + rateOfSaleChannel * distributionChannel) / (distributionOutlet + distributionChannel);

                else
                    //Regression towards average
                    return EstimatedSales(product) * (1 - (double.IsFinite(distributionOutlet) ? distributionOutlet / 100.0 : 0) - (double.IsFinite(distributionChannel) ? distributionChannel / 100.0 : 0)) + (double.IsFinite(rateOfSaleOutlet) && double.IsFinite(distributionOutlet) ? rateOfSaleOutlet * distributionOutlet / 100.0 : 0) + (double.IsFinite(rateOfSaleChannel) && double.IsFinite(distributionChannel) ? rateOfSaleChannel * distributionChannel / 100.0 : 0);
            }
            else if (double.IsFinite(rateOfSaleOutlet) && !double.IsFinite(rateOfSaleChannel))
            {
                // Reached when the channel rate is not finite and the outlet rate is. If both
                // rates are finite but a distribution is not, neither branch applies and the
                // result is 0.
                return rateOfSaleOutlet;
            }
            else if (!double.IsFinite(rateOfSaleOutlet) && double.IsFinite(rateOfSaleChannel))
            {
                return rateOfSaleChannel;
            }
            else
                return 0.0;
        }

        /// <summary>
        /// Same result as the offset-based overload, except the offsets are worked out here from
        /// the product's document, the given outlet and channel, and this model's timeIndex. The
        /// substitute case returns before the measures are used.
        /// </summary>
        public double RawSales(ProductObj product
            , int selectedOutletIndex
            , int selectedChannelIndex
            , int selectedSubstituteIndex
            , MeasureObj rateOfSaleMeasure
            , MeasureObj distributionMeasure
            , double rateOfSaleRatio
            )
        {
            if (selectedSubstituteIndex >= 0)
            {
                return product.Substitutes[selectedSubstituteIndex].totalDemand;
            }
            else
            {
                int rateOfSaleOutletIndex = (product.Doc.Measures.Count * selectedOutletIndex * 4) + (product.Doc.Measures.Count * this.timeIndex) + rateOfSaleMeasure.index;
                int rateOfSaleChannelIndex = (product.Doc.Measures.Count * selectedChannelIndex * 4) + (product.Doc.Measures.Count * this.timeIndex) + rateOfSaleMeasure.index;
                int distributionOutletIndex = (product.Doc.Measures.Count * selectedOutletIndex * 4) + (product.Doc.Measures.Count * this.timeIndex) + distributionMeasure.index;
                int distributionChannelIndex = (product.Doc.Measures.Count * selectedChannelIndex * 4) + (product.Doc.Measures.Count * this.timeIndex) + distributionMeasure.index;
                return RawSales(product, rateOfSaleOutletIndex, rateOfSaleChannelIndex, distributionOutletIndex, distributionChannelIndex, rateOfSaleRatio);
            }
        }

        /// <summary>
        /// This computes the projected Sales and incremental Sales for each Product on the Planogram.  These are stored on the ProductObj.incrementalSales and ProductObj.predictedSales properties.
        /// </summary>
        public void PredictSales(PlanogramObj planogram)
        {
            // The distinct products placed on the planogram form the range.
            var inPlanogram = planogram.Positions().Select(psn => psn.Product).Distinct().ToList();
            PredictSales(planogram, inPlanogram);
        }

        public void PredictSales(PlanogramObj planogram, List<ProductObj> inRange)
        {
            PredictSales(planogram.Doc, inRange, planogram.SelectedOutletIndex, planogram.SelectedChannelIndex);
        }

        /// <summary>
        /// Sets predictedSales and incrementalSales on every document product. Negative outlet or
        /// channel indices, or a missing measure, set both to zero. Otherwise the steps run in a
        /// fixed order: setup, in-range counts, per-product values, cross-segment transfers, and
        /// finally clamping at zero.
        /// </summary>
        public void PredictSales(DocumentObj document, List<ProductObj> inRange, int selectedOutletIndex, int selectedChannelIndex)
        {
            if (selectedOutletIndex < 0 || selectedChannelIndex < 0)
            {
                document.Products.ToList().ForEach(pr =>
                {
                    pr.incrementalSales = 0;
                    pr.predictedSales = 0;
                });

                return;
            }

            // Must run first. It fills the measure fields, the offsets, the ratio and the
            // estimation map that every later step reads.
            SetupEstimationMapSales(document, selectedOutletIndex, selectedChannelIndex);
            // Without its three measures the model has no sales to read, so every product's
            // predicted and incremental sales are set to zero, as with no outlet or channel.
            if (rateOfSaleMeasure == null || distributionMeasure == null || demandMeasure == null)
            {
                PredictSales(document, inRange, -1, -1);
                return;
            }
            // Need to ensure Products is up to date ahead of time
            SetupInRangeCount(document, inRange);

            // The dictionary holds an entry for every document product, so the lookups below never
            // miss. Each value is [predicted, incremental].
            var predictedSales = PredictedSales(document, inRange);
            document.Products.ToList().ForEach(pr =>
            {
                pr.predictedSales = predictedSales[pr][0];
                pr.incrementalSales = predictedSales[pr][1];
            });

            // Each segment maps to three values produced by CrossSegmentTransfers. Index 0 and 1
            // are paired for in-range products, and index 1 and 2 for products outside the range.
            var transfers = CrossSegmentTransfers();
            foreach (var grp in inRange.GroupBy(pr => DemandSegments.FirstOrDefault(ds => ds.GroupDefinition != null && ds.GroupDefinition.Rule != null && ds.GroupDefinition.Rule.Evaluate(pr))))
            {
                if (grp.Key == null)
                    continue;

                var segTransfers = transfers[grp.Key];
                // A segment's transfer at index 1 is shared among its in-range products in
                // proportion to their predicted sales. For example, with a transfer of 30 and
                // predicted sales of 10 and 30, the products gain 7.5 and 22.5. With no positive
                // total, nothing is shared.
                var segmentInRange = grp.Intersect(predictedSales.Select(ps => ps.Key)).Sum(pr => predictedSales[pr][0]);
                foreach (var product in grp)
                {
                    if (double.IsFinite(segmentInRange) && segmentInRange > 0.0)
                        product.predictedSales += segTransfers[1] * predictedSales[product][0] / segmentInRange;
                    // Every in-range product of the segment gets the same difference, index 0
                    // minus index 1, added to its incremental sales.
                    product.incrementalSales += segTransfers[0] - segTransfers[1];
                }
            }

            foreach (var grp in document.Products.Except(inRange).GroupBy(pr => DemandSegments.FirstOrDefault(ds => ds.GroupDefinition != null && ds.GroupDefinition.Rule != null && ds.GroupDefinition.Rule.Evaluate(pr))))
            {
                // Assumption: since not in range, all the cost of transferring to target segment is incremental since no competition with segment (incremental cost = added demand - lost demand)
                if (grp.Key == null)
                    continue;

                var segTransfers = transfers[grp.Key];
                foreach (var product in grp)
                {
                    // Products outside the range get index 1 minus index 2 of their segment's
                    // transfers.
                    product.incrementalSales += segTransfers[1] - segTransfers[2];
                }
            }

            document.Products.ToList().ForEach(pr =>
            {
                // Transfers and remove costs can drive values below zero, so both figures are
                // floored at 0.
                if (pr.incrementalSales < 0)
                    pr.incrementalSales = 0;
                if (pr.predictedSales < 0)
                    pr.predictedSales = 0;
            });
        }

        /// <summary>
        /// This is the specific computations used to derive the SKU level 'predict' values.
        /// </summary>
        public Dictionary<ProductObj, double[]> PredictedSales(DocumentObj document
            , List<ProductObj> inRange
            , int selectedSubstituteIndex = -1
            )
        {
            // Determine the demand segment of each product
            var productsSegments = document.Products.Select(pr => new { product = pr, segment = DemandSegments.FirstOrDefault(ds => ds.GroupDefinition != null && ds.GroupDefinition.Rule != null && ds.GroupDefinition.Rule.Evaluate(pr)) }).ToList();

            // Segment Map for SKUs that are not in the product range, but where SKUs in the product range would be substituted for SKUs not in range (incremental), or SKUs not in range might be substituted for an SKU in range (competitive)
            var predictionDictionary = document.Products.Select(pr => new { pr, vals = new double[2] }).ToDictionary(vl => vl.pr, vl => vl.vals);

            foreach (var groupings in productsSegments.GroupBy(ps => ps.segment))
            {
                if (groupings.Key != null)
                {
                    // Store the products of this segment on the segment
                    groupings.Key.products = groupings.Select(ps => ps.product).ToList();

                    // Create a map of raw demand
                    var productRawSales = groupings.Key.products.Select(pr => (product: pr, sales: RawSales(pr, rateOfSaleOutletIndex, rateOfSaleChannelIndex, distributionOutletIndex, distributionChannelIndex, selectedSubstituteIndex, rateOfSaleRatio))).ToList();
                    // baseSales holds the raw sales whether or not the product is in range.
                    productRawSales.ForEach(ps => { ps.product.baseSales = ps.sales; });

                    // Get a map in which we know if the product is in the product range.  This, and all subsequent values are, by definition, zero if not in product range.
                    productRawSales.GroupJoin(inRange, ps => ps.product, ir => ir, (ps, ir) => (productsSales: ps, inRange: ir.Any())).ToList().ForEach(fn =>
                    {
                        // Predicted sales start at the raw sales for products in range and at 0
                        // otherwise. Incremental sales start at the raw sales either way.
                        predictionDictionary[fn.productsSales.product][0] = fn.inRange ? fn.productsSales.sales : 0.0;
                        predictionDictionary[fn.productsSales.product][1] = fn.productsSales.sales;
                    });

                    var sameSegProds = productRawSales.IntersectBy(inRange, ps => ps.product).ToList();
                    var notSegProds = productRawSales.ExceptBy(inRange, ps => ps.product).ToList();

                    foreach (var subGroup in groupings.Key.SubGroups)
                    {
                        // Now for each product we know the subgroup, and it's relative demand for that subgroup, and potentially how the demand for that subgroup can change across the model due to substitution on that subgroup
                        if (subGroup.index > -1 && subGroup.Weight > 0.0001)
                        {
                            sameSegProds.GroupBy(pr => pr.product.Classifications[subGroup.index]).Select(g => (classification: g.Key, products: g.ToList())).ToList().ForEach(cp =>
                            {
                                // Allocate incremental sales to this subgroup in this segment for products in range, based on Rate of Sale and Distribution, and based on the cross-model sales weight for this subgroup and model
                                var rangeIncrement = subGroup.IncrementalSalesTo(cp.classification);
                                var removeCost = subGroup.IncrementalChangeRemove(cp.classification);
                                var inRangeDenom = cp.products.Sum(pr => double.IsFinite(pr.sales) && pr.sales > 0.0 ? pr.sales : 0.0);
                                cp.products.ForEach(pr =>
                                {
                                    // The subgroup's increment for a classification is split among
                                    // the in-range products that share it, in proportion to their
                                    // positive raw sales. For example, an increment of 12 with
                                    // sales 1 and 3 gives 3 and 9. A lone product takes the whole
                                    // increment even if its sales are not positive.
                                    predictionDictionary[pr.product][0] += cp.products.Count == 1 ? rangeIncrement : inRangeDenom > 0.0 && double.IsFinite(rangeIncrement) ? pr.sales * rangeIncrement / inRangeDenom : 0.0;

                                    // Every in-range product in the classification gets the full
                                    // remove cost, not a share of it.
                                    if (double.IsFinite(removeCost))
                                        predictionDictionary[pr.product][1] += removeCost;
                                });
                            });

                            // Allocate 'opportunistic' opportunity of increasing demand due to substitution into subgroup segment for products not in range, based on rate of sale and distribution, in proportion to 'opportunity' to exclusively select this subgroup from substitution model (any difference is to opportunity of selecting from another subgroup)
                            notSegProds.GroupBy(pr => pr.product.Classifications[subGroup.index]).Select(g => (classification: g.Key, products: g.ToList())).ToList().ForEach(cp =>
                            {
                                var opportunity = subGroup.IncrementalChangeAdd(cp.classification);
                                if (double.IsFinite(opportunity))
                                {
                                    cp.products.ForEach(pr =>
                                    {
                                        // Each product outside the range gets the full add
                                        // opportunity of its classification added to its
                                        // incremental sales.
                                        predictionDictionary[pr.product][1] += opportunity; //Incremental Sales
                                    });
                                }
                            });
                        }
                    }
                }

                else
                {
                    // Products that are not segmented keep their raw sales as base sales, with no predicted or incremental sales
                    groupings.Select(ps => ps.product).Select(pr => (product: pr, sales: RawSales(pr, rateOfSaleOutletIndex, rateOfSaleChannelIndex, distributionOutletIndex, distributionChannelIndex, selectedSubstituteIndex, rateOfSaleRatio))).ToList().ForEach(fn =>
                    {
                        // These values are set on the product directly. PredictSales then
                        // overwrites predicted and incremental with this method's dictionary
                        // values, which remain 0 for these products.
                        fn.product.baseSales = fn.sales;
                        fn.product.incrementalSales = double.NaN;
                        fn.product.predictedSales = double.NaN;
                    });
                }
            }

            return predictionDictionary;
        }

        /// <summary>
        /// For each segment, stores how many in-range products it has and its cross-segment
        /// opportunity. For each usable subgroup, it stores per-classification in-range counts,
        /// distribution-weighted sales, and score lookups by row and column. Segments without a
        /// rule are reset so that later steps skip them.
        /// </summary>
        public void SetupInRangeCount(DocumentObj document, List<ProductObj> inRange, int selectedSubstituteIndex = -1)
        {
            foreach (var demandSegment in DemandSegments)
            {
                if (demandSegment.GroupDefinition != null && demandSegment.GroupDefinition.Rule != null)
                {
                    var demandSegmentProducts = document.Products.Where(pr => demandSegment.GroupDefinition.Rule.Evaluate(pr)).ToList();
                    var segmentInRange = inRange.Intersect(demandSegmentProducts).ToList();
                    // Counts are taken over the segment's in-range products only. Sales further
                    // down use every product of the segment.
                    var values = ClassificationsValues(document, segmentInRange);
                    var raws = demandSegmentProducts.Select(pr => (product: pr, sales: RawSales(pr, rateOfSaleOutletIndex, rateOfSaleChannelIndex, distributionOutletIndex, distributionChannelIndex, selectedSubstituteIndex, rateOfSaleRatio), dist: Dist(pr, distributionOutletIndex, distributionChannelIndex))).ToList();
                    demandSegment.count = raws.Select(vt => vt.product).Intersect(inRange).Count();
                    // Distribution-weighted sales for products with positive sales and
                    // distribution in (0, 100]. For example, sales 20 at distribution 50 adds 10.
                    var totalCrossSegment = raws.Sum(vt => double.IsFinite(vt.sales) && double.IsFinite(vt.dist) && vt.dist > 0 && vt.dist <= 100 && vt.sales > 0 ? vt.sales * vt.dist / 100.0 : 0);

                    // f(n) = A + A / (1 − B) × (n^(1−B) − 1), with the B ≈ 1 case taking its limit
                    // A + A ln n. The opportunity is total × max(0, 1 − f(count)). For example, A
                    // = 0.1, B = 1, count 3 gives f = 0.21, so a total of 100 yields 79.0.
                    demandSegment.crossSegmentOpportunity = demandSegment.count > 0
                        ? totalCrossSegment *
                        Math.Max(0.0, 1.0 - (
                            Math.Abs(demandSegment.B - 1.0) < 0.001
                            ? (demandSegment.A + demandSegment.A * Math.Log(demandSegment.count))
                            : (demandSegment.A + demandSegment.A / (1 - demandSegment.B) * (Math.Pow(demandSegment.count, 1 - demandSegment.B) - 1))
                        )
                        )
                        : 0.0;

                    foreach (var subGroup in demandSegment.SubGroups)
                    {
                        // Index used to test individual items
                        subGroup.SetIndex(document);
                        // The index is used both as a position in each product's Classifications
                        // and as a position in the per-heading list returned by
                        // ClassificationsValues.
                        if (subGroup.index >= 0 && subGroup.Weight > 0.0)
                        {
                            // FirstOrDefault on a value tuple gives (null, 0) when a
                            // classification has no in-range products, so the count becomes 0.
                            subGroup.SubstitutionScores.GroupJoin(values[subGroup.index].Item2, ss => ss.Classification1, v => v.Item1, (ss, v) => new { ss = ss, value = v.FirstOrDefault() }).Select(fn => new { ss = fn.ss, count = fn.value.Item1 != null || fn.value.Item2 != 0 ? fn.value.Item2 : 0 }).ToList().ForEach(fn => fn.ss.count1 = fn.count);
                            subGroup.SubstitutionScores.GroupJoin(values[subGroup.index].Item2, ss => ss.Classification2, v => v.Item1, (ss, v) => new { ss = ss, value = v.FirstOrDefault() }).Select(fn => new { ss = fn.ss, count = fn.value.Item1 != null || fn.value.Item2 != 0 ? fn.value.Item2 : 0 }).ToList().ForEach(fn => fn.ss.count2 = fn.count);

                            // Sums distribution-weighted sales per classification over all segment
                            // products, in range or not. Unlike totalCrossSegment, this sum has no
                            // upper limit of 100 on distribution.
                            var sales = raws.GroupBy(vt => vt.product.Classifications[subGroup.index]).Select(g => (cls: g.Key, sales: g.Sum(vt => double.IsFinite(vt.sales) && double.IsFinite(vt.dist) && vt.sales > 0 && vt.dist > 0 ? vt.sales * vt.dist / 100.0 : 0.0))).ToList();

                            subGroup.SubstitutionScores.GroupJoin(sales, ss => ss.Classification1, vs => vs.cls, (ss, vs) => new { ss = ss, vs = vs.FirstOrDefault() }).ToList().ForEach(fn =>
                            {
                                fn.ss.sales1 = (fn.vs.cls == null && fn.vs.sales == 0) ? 0.0 : fn.vs.sales;
                            });

                            subGroup.SubstitutionScores.GroupJoin(sales, ss => ss.Classification2, vs => vs.cls, (ss, vs) => new { ss = ss, vs = vs.FirstOrDefault() }).ToList().ForEach(fn =>
                            {
                                fn.ss.sales2 = (fn.vs.cls == null && fn.vs.sales == 0) ? 0.0 : fn.vs.sales;
                            });

                            // Maps each classification that the segment's products hold to the
                            // pairs that name it first (lines) or second (columns). GroupBy makes
                            // the keys unique, so ToDictionary does not throw on duplicates.
                            subGroup.substitutionLines = sales.GroupJoin(subGroup.SubstitutionScores, vs => vs.cls, ss => ss.Classification1, (vs, ss) => new KeyValuePair<string, List<SubGroupTransferObj.SubstitutionPairObj>>(vs.cls, ss.ToList())).ToDictionary();
                            subGroup.substitutionColumns = sales.GroupJoin(subGroup.SubstitutionScores, vs => vs.cls, ss => ss.Classification2, (vs, ss) => new KeyValuePair<string, List<SubGroupTransferObj.SubstitutionPairObj>>(vs.cls, ss.ToList())).ToDictionary();
                        }
                    }
                }
                else
                {
                    demandSegment.count = 0;
                    demandSegment.crossSegmentOpportunity = 0.0;
                    foreach (var sgt in demandSegment.SubGroups)
                    {
                        // An index of -1 makes PredictedSales skip these subgroups.
                        sgt.index = -1;
                    }
                }
            }
        }

        /// <summary>
        /// This returns a map of cross-segment transfers, and the sales and incremental sales that are expected if all products in range are on the shelf.
        /// </summary>
        public Dictionary<DemandSegmentObj, double[]> CrossSegmentTransfers()
        {
            // Starts every segment at [0, 0, 0], so lookups by segment in PredictSales never miss,
            // even for segments with no cross-tab entries.
            var results = DemandSegments.Select(ds => new KeyValuePair<DemandSegmentObj, double[]>(ds, new double[3])).ToDictionary();
            // Group names must be unique among segments that have a definition, because
            // ToDictionary throws on a duplicate key.
            var segments = DemandSegments.Where(ds => ds.GroupDefinition != null).ToDictionary(ds => ds.GroupDefinition.GroupName, ds => ds);

            // Cache values to minimize iterative calculation and integer conversions
            var segmentSalesAndIncrementalSales = DemandSegments.Select(ds => new KeyValuePair<DemandSegmentObj, double[]>(ds, new double[] { ds.count > 1 ? (Math.Abs(ds.B - 1.0) < 0.001 ? ds.A + ds.A * Math.Log(ds.count - 1) : ds.A + ds.A / (1 - ds.B) * (Math.Pow(ds.count - 1, 1-ds.B) - 1)) : 0.0, ds.count > 0 ? (Math.Abs(ds.B - 1.0) < 0.001 ? ds.A + ds.A * Math.Log(ds.count) : ds.A + ds.A / (1 - ds.B) * (Math.Pow(ds.count, 1 - ds.B) - 1)) : 0.0, Math.Abs(ds.B - 1.0) < 0.001 ? ds.A + ds.A * Math.Log(ds.count + 1) : ds.A + ds.A / (1 - ds.B) * (Math.Pow(ds.count + 1, 1 - ds.B) - 1)})).ToDictionary();

            // Each group holds the cross-tab rows of one source segment, keyed by Classification1.
            // Rows whose source name matches no segment are ignored.
            foreach (var segmentDefinition in SegmentCrossTab.GroupBy(xt => xt.Classification1))
            {
                if (segments.TryGetValue(segmentDefinition.Key, out var defaultSegment))
                {
                    // Cache initial values
                    var transfers = segmentSalesAndIncrementalSales.Select(kvp => new KeyValuePair<DemandSegmentObj, double[]>(kvp.Key, kvp.Value.ToArray())).ToDictionary();

                        foreach (var subs in segmentDefinition)
                    {
                        if (segments.TryGetValue(subs.Classification2, out var transferDemandSegment))
                        {
                            // This is the overall change to the segment, and the specific incremental change and sales change transfers to this segment
                            transfers[transferDemandSegment] = transfers[transferDemandSegment].Select(d => d * subs.Substitution).ToArray();
                        }
                    }

                    // Each of the three columns is divided by its Euclidean length over all
                    // segments. Worked example with two segments whose index-1 values are 0.3 and
                    // 0.15: the length is 0.335, so 0.15 becomes 0.447.
                    var denoms = new double[] { Math.Sqrt(transfers.Sum(kvp => kvp.Value[0] * kvp.Value[0])), Math.Sqrt(transfers.Sum(kvp => kvp.Value[1] * kvp.Value[1])), Math.Sqrt(transfers.Sum(kvp => kvp.Value[2] * kvp.Value[2])) };
                    foreach (var kvp in DemandSegments)
                    {
                        if (denoms[0] > 0.0)
                            transfers[kvp][0] /= denoms[0];
                        if (denoms[1] > 0.0)
                            transfers[kvp][1] /= denoms[1];
                        if (denoms[2] > 0.0)
                            transfers[kvp][2] /= denoms[2];
                    }

                    if (denoms.All(d => double.IsFinite(d)))
                    {
                        // Only target segments receive the source's opportunity multiplied by
                        // their normalised value. Continuing the example, an opportunity of 50
                        // adds 22.4 at index 1.
                        foreach (var subs in segmentDefinition)
                        {
                            // Multiply the normalized transfer values by the cross-segment opportunity of the source segment.
                            if (segments.TryGetValue(subs.Classification2, out var transferDemandSegment))
                            {
                                if (double.IsFinite(transfers[transferDemandSegment][0]))
                                    results[transferDemandSegment][0] += defaultSegment.crossSegmentOpportunity * transfers[transferDemandSegment][0];
                                if (double.IsFinite(transfers[transferDemandSegment][1]))
                                    results[transferDemandSegment][1] += defaultSegment.crossSegmentOpportunity * transfers[transferDemandSegment][1];
                                if (double.IsFinite(transfers[transferDemandSegment][2]))
                                    results[transferDemandSegment][2] += defaultSegment.crossSegmentOpportunity * transfers[transferDemandSegment][2];
                            }
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Counts, for every classification heading, how many of the given products hold each
        /// value. Values appear in dictionary enumeration order. Each product's Classifications
        /// must have at least as many entries as there are headings.
        /// </summary>
        public List<(string classificationName, List<(string classification, int count)>)> ClassificationsValues(DocumentObj document, List<ProductObj> products)
        {
            var acc = document.ClassificationHeadings.Count;
            var dicts = new Dictionary<string, int>[acc];
            for (int i = 0; i < acc; i++)
                dicts[i] = new Dictionary<string, int>(StringComparer.Ordinal);

            // The span views the list's backing array, so the list must not be modified while the
            // loop runs.
            var items = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(products);

            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];
                var itemClass = item.Classifications;

                for (int j = 0; j < acc; j++)
                {
                    // GetValueRefOrAddDefault inserts 0 for a new value and returns a reference to
                    // it, so the increment below updates the count without a second lookup.
                    ref var count = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrAddDefault(dicts[j], itemClass[j], out _);
                    count++;
                }
            }

            var result = new List<(string classificationName, List<(string classification, int count)>)>(acc);
            for (int i = 0; i < acc; i++)
            {
                var dict = dicts[i];
                var values = new List<(string classification, int count)>(dict.Count);
                foreach (var kv in dict)
                    values.Add((kv.Key, kv.Value));

                result.Add((document.ClassificationHeadings[i], values));
            }

            return result;
        }
        #endregion

        /// <summary>
        /// Works out subgroup indexes, caches the three measures, the rate of sale ratio and the
        /// Sales offsets, and rebuilds estimationMap. When a measure is missing or no product has
        /// usable data, it returns early with the map cleared; a missing measure also keeps the
        /// previous offsets, so PredictSales then sets no sales from them.
        /// </summary>
        public void SetupEstimationMapSales(DocumentObj document, int selectedOutletIndex, int selectedChannelIndex, int selectedSubstituteIndex = -1)
        {
            foreach (var demandSegment in DemandSegments)
            {
                foreach (var subGroup in demandSegment.SubGroups)
                {
                    // Subgroup indexes must be current before anything below reads product
                    // classifications by them.
                    subGroup.SetIndex(document);
                }
            }

            // Cleared before the measure checks, so an early return leaves EstimatedSales
            // returning 0 rather than using a map from an earlier run.
            estimationMap = null;
            rateOfSaleMeasure = document.Measures.FirstOrDefault(m => m.Code == RateOfSaleMeasureCode);
            distributionMeasure = document.Measures.FirstOrDefault(m => m.Code == DistributionMeasureCode);
            demandMeasure = document.Measures.FirstOrDefault(m => m.Code == DemandMeasureCode);

            if (rateOfSaleMeasure == null || distributionMeasure == null || demandMeasure == null)
            {
                return;
            }

            rateOfSaleRatio = RateOfSaleRatio(document, selectedOutletIndex, selectedChannelIndex, rateOfSaleMeasure, distributionMeasure);
            rateOfSaleOutletIndex = (document.Measures.Count * selectedOutletIndex * 4) + (document.Measures.Count * this.timeIndex) + rateOfSaleMeasure.index;
            rateOfSaleChannelIndex = (document.Measures.Count * selectedChannelIndex * 4) + (document.Measures.Count * this.timeIndex) + rateOfSaleMeasure.index;
            distributionOutletIndex = (document.Measures.Count * selectedOutletIndex * 4) + (document.Measures.Count * this.timeIndex) + distributionMeasure.index;
            distributionChannelIndex = (document.Measures.Count * selectedChannelIndex * 4) + (document.Measures.Count * this.timeIndex) + distributionMeasure.index;

            // Collect rate of sale and distribution of each segment product, keyed by segment and the product's subgroup classifications
            var estimation = DemandSegments.Select(ds => new
            {
                segment = ds,
                products = document.Products.Where(pr => ds.GroupDefinition != null && ds.GroupDefinition.Rule != null && ds.GroupDefinition.Rule.Evaluate(pr)).ToList(),
                subgroups = ds.SubGroups.GroupJoin(document.ClassificationHeadings, sg => sg.Name, ch => ch, (sg, ch) => new { subGroup = sg, heading = ch.FirstOrDefault() }).Where(fn => !string.IsNullOrEmpty(fn.heading)).Select(fn => (subgroup: fn.subGroup, index: document.ClassificationHeadings.IndexOf(fn.heading))).ToList()
            }).ToList().SelectMany(fn => fn.products.Select(pr => new
            {
                pr = pr,
                segment = fn.segment,
                subgroups = fn.subgroups,
                key = fn.segment.GroupDefinition.GroupName.Replace("|", "<pipe>") + "|" + String.Join("|", fn.subgroups.Select(sg => pr.Classifications[sg.index].Replace("|", "<pipe>"))),
                ros = pr.Sales[rateOfSaleOutletIndex],
                rosc = pr.Sales[rateOfSaleChannelIndex] * rateOfSaleRatio,
                dst = pr.Sales[distributionOutletIndex],
                dstc = pr.Sales[distributionChannelIndex]
            })).Where(ps => double.IsFinite(ps.ros) && double.IsFinite(ps.rosc) && double.IsFinite(ps.dst) && double.IsFinite(ps.dstc) && (ps.dst >= 10 || ps.dstc >= 10)).ToList();

            if (estimation.Count == 0)
                return;

            // A key's cost is Σ(ros × dst + rosc × dstc) / Σ(dst + dstc). For example, rows (10,
            // 20, 8, 30) and (12, 10, 9, 40) give 920 / 100 = 9.2. The map is the key's
            // classification parts after the group name.
            estimationMap = estimation.GroupBy(ps => ps.key).Select(g => (segment: g.First().segment, map: g.Key.Split("|").Skip(1).Select(s => s.Replace("<pipe>", "|")).ToList(), cost: g.Sum(fn => fn.ros * fn.dst + fn.rosc * fn.dstc) / g.Sum(fn => fn.dst + fn.dstc), subgroups: g.First().subgroups)).ToList();
        }
    }
}
