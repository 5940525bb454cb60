using System.Collections.Generic;
using System.ComponentModel;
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
}
