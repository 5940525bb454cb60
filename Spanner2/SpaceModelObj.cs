/*
 * Holds a space model: a named set of law groups plus the measure, time slot and incremental
 * setting used to pick base sales. PredictSales and MerchandisingIndices group planogram positions
 * by product and multiply every group's index into one merchandising index per product.
 * GetBaseSales copies one entry of each product's sales array into baseSales. The string
 * constructor reads back the text that SettingsString writes, and Clone copies groups and entries
 * through the same per-entry strings. DoubleDoubleObj is the bindable pair of doubles that holds
 * law parameters and value-index rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Spanner2
{
    public class SpaceModelObj : INotifyPropertyChanged
    {
        private string name;
        public ObservableCollection<SpaceLawGroupObj> SpaceLawGroups { get; } = new ObservableCollection<SpaceLawGroupObj>();
        private string measureCode;
        /// <summary>
        /// Time slot that GetBaseSales uses to select a measure block, with four slots per outlet.
        /// </summary>
        private Int32 timeIndex = 3;
        /// <summary>
        /// The setter keeps this between 0 and 1; the default is one third.
        /// </summary>
        private double incremental = 1 / 3.0;
        /// <summary>
        /// Set to null whenever MeasureCode changes.
        /// </summary>
        public MeasureObj measure;

        // Define an event to allow custom property change notifications
        public event PropertyChangedEventHandler? PropertyChanged;

        // Method to raise PropertyChanged event
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Public method to manually invoke PropertyChanged
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        public string Name { get => string.IsNullOrEmpty(name) ? string.Empty : name;
            set
            {
                name = value;
                NotifyPropertyChanged();
            }
        }

        public string MeasureCode { get => string.IsNullOrEmpty(measureCode) ? string.Empty : measureCode;
            set
            {
                measureCode = value;
                measure = null;
                NotifyPropertyChanged();
            }
        }

        public Int32 TimeIndex
        {
            get => timeIndex;
            set
            {
                timeIndex = value;
                NotifyPropertyChanged();
            }
        }

        public double Incremental
        {
            get => incremental;
            set
            {
                // Out-of-range or non-finite values are ignored, but the notification still fires
                // so a bound editor shows the kept value again.
                if (double.IsFinite(value) && value >= 0.0 && value <= 1.0)
                    incremental = value;
                NotifyPropertyChanged();
            }
        }
        public SpaceModelObj() { }

        /// <summary>
        /// Reads the name, measure code, time field and group count, then three fields per group
        /// and two per entry. The split on | runs before &lt;pipe&gt; is restored, so escaped pipes
        /// never split a field.
        /// </summary>
        public SpaceModelObj(string settingsString)
        {
            var splitted = settingsString.Split("|")
                .Select(s => s.Replace("<pipe>", "|")).ToList();

            Name = splitted[0];
            MeasureCode = splitted[1];
            // The time field is either a time index and a Base64 incremental separated by a space,
            // or a bare time index, in which case Incremental keeps its default.
            if (splitted[2].Contains(" "))
            {
                var splitted2 = splitted[2].Split(" ");
                TimeIndex = Convert.ToInt32(splitted2[0]);
                Incremental = BitConverter.ToDouble(Convert.FromBase64String(splitted2[1]));
            }
            else
                TimeIndex = Convert.ToInt32(splitted[2]);

            // ignore the count of groups
            var idxForString = Convert.ToInt32(splitted[3]);

            int idxForLines = 0;
            int idxString = 4;
            SpaceLawGroupObj? group = null;
            string phase = "Group";
            // Two-phase reader. Group reads three fields and moves to Indices only when the group
            // has entries; Indices reads two fields per entry and then returns to Group. Example:
            // "P|2|1|r|x" after the header yields one group with one entry.
            while (idxString < splitted.Count)
            {
                switch (phase)
                {
                    case "Group":
                        group = new SpaceLawGroupObj();
                        SpaceLawGroups.Add(group);
                        group.PropertyName = splitted[idxString];
                        // The law type is set before any entries are read, because it decides how
                        // each entry's second field is parsed.
                        group.LawTypeIndex = Convert.ToInt32(splitted[idxString + 1]);
                        idxForLines = Convert.ToInt32(splitted[idxString + 2]);
                        if (idxForLines > 0)
                            phase = "Indices";
                        idxString += 3;
                        break;
                    case "Indices":
                        if (group == null)
                        {
                            phase = "Group";
                            break;
                        }
                        for (int linei = 0; linei < idxForLines; linei += 1)
                        {
                            // Group is assigned first so the entry is linked to its group before
                            // its data strings are set.
                            var index = new SpaceIndexLawObj() { Group = group };
                            group.SpaceIndices.Add(index);
                            index.RuleDescription = splitted[idxString++];
                            if (group.LawType == SpaceLawType.ValueIndexed)
                                index.PropertyValuesIndicesString = splitted[idxString++];
                            else
                                index.ParametersString = splitted[idxString++];
                        }
                        phase = "Group";
                        break;
                    default:
                        idxString += 1;
                        break;
                }
            }
        }

        /// <summary>
        /// Entries are copied through their rule description and data strings, so doubles copy
        /// exactly. A clone's Indices collections stay empty until GetPropertyValuesIndices runs.
        /// </summary>
        public SpaceModelObj Clone()
        {
            // MeasureCode, TimeIndex and Incremental are copied along with the name.
            var clone = new SpaceModelObj()
            { Name = Name, MeasureCode = MeasureCode, TimeIndex = TimeIndex, Incremental = Incremental };
            foreach (var group in SpaceLawGroups)
            {
                var clonedGroup = new SpaceLawGroupObj()
                { LawType = group.LawType, PropertyName = group.PropertyName };
                clone.SpaceLawGroups.Add(clonedGroup);
                foreach (var index in group.SpaceIndices)
                {
                    var clonedIndex = new SpaceIndexLawObj() { Group = clonedGroup };
                    clonedGroup.SpaceIndices.Add(clonedIndex);
                    clonedIndex.RuleDescription = index.RuleDescription;
                    if (group.LawType == SpaceLawType.ValueIndexed)
                        clonedIndex.PropertyValuesIndicesString = index.PropertyValuesIndicesString;
                    else
                        clonedIndex.ParametersString = index.ParametersString;
                }
            }
            return clone;
        }

        /// <summary>
        /// Takes the selected outlet, or the document default when none is selected, and copies the
        /// matching sales entry of each product into baseSales.
        /// </summary>
        public void GetBaseSales(PlanogramObj planogram)
        {
            var msr = planogram.Doc.Measures.FirstOrDefault((msr) => { return msr.Code == MeasureCode; });
            var outletIdx = planogram.SelectedOutletIndex;
            if (outletIdx < 0)
                outletIdx = planogram.Doc.DefaultSelectedOutletIndex;

            // An unknown measure code or no usable outlet sets every product's base sales to 0.
            if (msr == null || outletIdx < 0)
            {
                foreach (var prd in planogram.Doc.Products)
                    prd.baseSales = 0.0;
            }
            else
            {
                var measureCount = planogram.Doc.Measures.Count;
                // Example: with 5 measures, measure index 2, time 3 and outlet 1, the index is 2 +
                // 5*3 + 1*5*4 = 37.
                var tempBaseSalesIndex = msr.index + measureCount * timeIndex + outletIdx * measureCount * 4;
                foreach (var prd in planogram.Doc.Products)
                {
                    // A product whose sales array is too short keeps its previous baseSales.
                    if (tempBaseSalesIndex < prd.Sales.Length)
                        prd.baseSales = prd.Sales[tempBaseSalesIndex];
                }
            }
        }

        /// <summary>
        /// Sets each placed product's merchandisingIndex to the product of all groups' indices over
        /// its positions, which is 1.0 when there are no groups.
        /// </summary>
        public void PredictSales(PlanogramObj planogram)
        {
            // Precompute positions grouped by product once.
            var productGroups = planogram.Positions()
                .Where(psn => psn.Product != null)
                .GroupBy(psn => psn.Product)
                .Select(g => new { Product = g.Key, Positions = g.ToList() })
                .ToList();

            // Set merchandisingIndex to NaN for products that are not placed on the planogram.
            planogram.Doc.Products
                .Except(productGroups.Select(fn => fn.Product))
                .ToList()
                .ForEach(pr => pr.merchandisingIndex = double.NaN);

            // Example: two groups returning 1.2 and 0.9 give 1.2 * 0.9 = 1.08.
            foreach (var prodPlanPos in productGroups)
            {
                double predictMerchandisedSales = 1.0;
                // If there's exactly one position, bypass the allocation of a list/aggregation.
                if (prodPlanPos.Positions.Count == 1)
                {
                    // A single position has the law applied to its own value. Several positions
                    // have the law applied once to their summed or averaged value, not per
                    // position.
                    var position = prodPlanPos.Positions[0];
                    foreach (double spaceIndex in SpaceLawGroups.Select(slg => slg.SpaceIndex(position)))
                        predictMerchandisedSales *= spaceIndex;
                }
                else
                {
                    foreach (double spaceIndex in SpaceLawGroups.Select(slg => slg.SpaceIndex(prodPlanPos.Positions)))
                        predictMerchandisedSales *= spaceIndex;
                }
                prodPlanPos.Product.merchandisingIndex = predictMerchandisedSales;
            }
        }

        /// <summary>
        /// Does the same calculation as PredictSales but returns the results keyed by product and
        /// leaves products unchanged; unplaced products are absent.
        /// </summary>
        public Dictionary<ProductObj, double> MerchandisingIndices(PlanogramObj planogram)
        {
            var pidxs = new Dictionary<ProductObj, double>();
            var productGroups = planogram.Positions()
                .Where(psn => psn.Product != null)
                .GroupBy(psn => psn.Product);
            foreach (var productGroup in productGroups)
            {
                var positions = productGroup.ToList();
                double predictMerchandisedSales = 1.0;
                // If there's exactly one position, bypass the allocation of a list/aggregation.
                if (positions.Count == 1)
                {
                    foreach (double spaceIndex in SpaceLawGroups.Select(slg => slg.SpaceIndex(positions[0])))
                        predictMerchandisedSales *= spaceIndex;
                }
                else
                {
                    foreach (double spaceIndex in SpaceLawGroups.Select(slg => slg.SpaceIndex(positions)))
                        predictMerchandisedSales *= spaceIndex;
                }
                pidxs[productGroup.Key] = predictMerchandisedSales;
            }
            return pidxs;
        }

        public void GettAllGroupsValuesIndices()
        {
            foreach (var slg in SpaceLawGroups)
                slg.GetAllPrarmetersIndices();
        }

        /// <summary>
        /// Writes edited tables back into sorted arrays; run this before predicting after table
        /// edits.
        /// </summary>
        public void SettAllGroupsValuesIndices()
        {
            foreach (var slg in SpaceLawGroups)
                slg.SetAllPrarmetersIndices();
        }

        /// <summary>
        /// Only the name is escaped here, because each entry escapes its own rule text. The
        /// incremental is stored in the same field as the time index, after a space.
        /// </summary>
        public string SettingsString()
        {
            var lines = new List<string>()
            {
                Name.Replace("|", "<pipe>"),
                MeasureCode,
                timeIndex.ToString() + " " + Convert.ToBase64String(BitConverter.GetBytes(incremental)),
                SpaceLawGroups.Count.ToString()
            };
            lines.AddRange(SpaceLawGroups.Select(slg => slg.SettingsString()));
            return String.Join("|", lines);
        }
    }

    /// <summary>
    /// Bindable pair of doubles: law parameters use only Double1, and value-index rows use both.
    /// </summary>
    public class DoubleDoubleObj : INotifyPropertyChanged
    {
        private double double1;
        private double double2;

        // Define an event to allow custom property change notifications
        public event PropertyChangedEventHandler? PropertyChanged;

        // Method to raise PropertyChanged event
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Public method to manually invoke PropertyChanged
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        public DoubleDoubleObj() { }

        public double Double1
        {
            get => double1;
            set
            {
                double1 = value;
                NotifyPropertyChanged();
            }
        }

        public double Double2
        {
            get => double2;
            set
            {
                double2 = value;
                NotifyPropertyChanged();
            }
        }

        public string DoublesString
        {
            get
            {
                // Packs both doubles into 16 bytes and encodes them as a single Base64 string.
                Span<byte> bytes = stackalloc byte[16];
                BitConverter.TryWriteBytes(bytes.Slice(0, 8), double1);
                BitConverter.TryWriteBytes(bytes.Slice(8, 8), double2);
                return Convert.ToBase64String(bytes);
            }
            set
            {
                // Blank text, or text that decodes to fewer than 16 bytes, leaves both values
                // unchanged. Values are set through the properties, so their notifications fire.
                if (string.IsNullOrWhiteSpace(value)) return;
                var bytes = Convert.FromBase64String(value);
                if (bytes.Length >= 16)
                {
                    Double1 = BitConverter.ToDouble(bytes, 0);
                    Double2 = BitConverter.ToDouble(bytes, 8);
                }
            }
        }
    }
}
