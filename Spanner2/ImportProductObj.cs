using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Spanner2
{
    /// <summary>
    /// A product read from a sales data source: its ID and name, its values laid out measure by
    /// outlet by time, the cell operations that fed them and the classification texts it carried.
    /// </summary>
    public class ImportProductObj : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string ID { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The ID is the code that a matched Spanner product keeps in its Matches.
        /// </summary>
        public string UPC
        {
            get { return ID; }
        }

        public List<double> Sales { get; set; } = new List<double>();

        /// <summary>
        /// Each imported value with the import's measure, outlet and time indices.
        /// </summary>
        public List<(int measureIndex, int outletIndex, int timeIndex, double Value)> importOperations { get; set; } = new List<(int measureIndex, int outletIndex, int timeIndex, double Value)>();

        /// <summary>
        /// Each imported classification text with the index of its classification heading.
        /// </summary>
        public List<(int, string)> importProperties { get; set; } = new List<(int, string)>();

        /// <summary>
        /// The imported values four to a measure, one for each time period (1P, 1L, 2P, 2L), each
        /// with the (measure, outlet, time) entries that make it up; a period with no entry has
        /// no value and one placeholder entry.
        /// </summary>
        public List<ImportMetricObj> Metrics
        {
            get
            {
                List<ImportMetricObj> metrics = new List<ImportMetricObj>();
                int measureCount = importOperations.Count > 0 ? importOperations.Max(op => op.measureIndex) + 1 : 0;
                for (int m = 0; m < measureCount; m++)
                {
                    for (int t = 0; t < 4; t++)
                    {
                        var entries = importOperations.Where(op => op.measureIndex == m && op.timeIndex == t && double.IsFinite(op.Value)).ToList();
                        metrics.Add(new ImportMetricObj
                        {
                            importOutletTimes = entries.Count > 0 ? entries.Select(op => new Tuple<int, int, int>(op.measureIndex, op.outletIndex, op.timeIndex)).ToList() : new List<Tuple<int, int, int>> { new Tuple<int, int, int>(m, 0, t) },
                            StoreSales = entries.Count > 0 ? entries.Sum(op => op.Value) : null
                        });
                    }
                }
                return metrics;
            }
        }

        private bool addMe;
        public bool AddMe
        {
            get { return addMe; }
            set
            {
                addMe = value;
                NotifyPropertyChanged();
            }
        }

        private bool amMatched;
        public bool AmMatched
        {
            get { return amMatched; }
            set
            {
                amMatched = value;
                NotifyPropertyChanged();
            }
        }
    }

    /// <summary>
    /// One imported value of a product: the (measure, outlet, time) entries it sums.
    /// </summary>
    public class ImportMetricObj
    {
        public List<Tuple<int, int, int>> importOutletTimes { get; set; } = new List<Tuple<int, int, int>>();
        public double? StoreSales { get; set; }
    }
}
