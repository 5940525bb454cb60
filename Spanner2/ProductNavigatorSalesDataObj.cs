using System.ComponentModel;
using System.Linq;

namespace Spanner2 {
    /// <summary>A sales data column shown in the product navigator, kept in the ProdNavSalesData setting.</summary>
    public partial class ProductNavigatorSalesDataObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        private string measureCode = string.Empty;
        private int previousLatest = 1, time1Time2;
        private double width = 80;
        private bool outlet = true;

        public ProductNavigatorSalesDataObj() { }

        /// <summary>A column from its SettingsString: measure code, previous (0) or latest (1), time 1 (0) or time 2 (1), width, and
        /// O for the outlet or C for the channel.</summary>
        public ProductNavigatorSalesDataObj(string settings) {
            string[] p = (settings ?? string.Empty).Split('|');
            measureCode = p.ElementAtOrDefault(0) ?? string.Empty;
            if (int.TryParse(p.ElementAtOrDefault(1), out int pl)) previousLatest = pl;
            if (int.TryParse(p.ElementAtOrDefault(2), out int tt)) time1Time2 = tt;
            if (double.TryParse(p.ElementAtOrDefault(3), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double w)) width = w;
            outlet = p.ElementAtOrDefault(4) != "C";
        }

        public string SettingsString() => string.Join("|", measureCode, previousLatest, time1Time2, width.ToString(System.Globalization.CultureInfo.InvariantCulture), outlet ? "O" : "C");

        public string MeasureCode { get => measureCode; set { measureCode = value; NotifyPropertyChanged(); } }
        /// <summary>0 for the previous data, 1 for the latest.</summary>
        public int PreviousLatest { get => previousLatest; set { previousLatest = value; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(isPrevious)); } }
        /// <summary>0 for the first period (Time1), 1 for the second.</summary>
        public int Time1Time2 { get => time1Time2; set { time1Time2 = value; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(isTime1)); } }
        public double Width { get => width; set { width = value; NotifyPropertyChanged(); } }
        /// <summary>True to show the selected outlet's sales, false the selected channel's.</summary>
        public bool isOutlet { get => outlet; set { outlet = value; NotifyPropertyChanged(); } }
        public bool isPrevious { get => previousLatest == 0; set => PreviousLatest = value ? 0 : 1; }
        public bool isTime1 { get => time1Time2 == 0; set => Time1Time2 = value ? 0 : 1; }

        public override string ToString() => measureCode;
    }
}
