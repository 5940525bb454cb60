using System.ComponentModel;

namespace Spanner2 {
    /// <summary>A named way of showing a measure's numbers: a .NET format string and a scale the value is divided by first.</summary>
    public class NumberFormatObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        private string description;
        private string format = "N0";
        private double scale = 1.0;

        public string Description { get => description; set { description = value; NotifyPropertyChanged(); } }
        public string Format { get => format; set { format = value; NotifyPropertyChanged(); } }
        public double Scale { get => scale; set { scale = value; NotifyPropertyChanged(); } }

        /// <summary>The value divided by the scale, in the format ("N0", "C2", "P1" ...; a bad format shows the plain number).</summary>
        public string ValueString(double value) {
            double v = scale == 0 ? value : value / scale;
            try { return v.ToString(string.IsNullOrEmpty(format) ? "N0" : format, System.Globalization.CultureInfo.CurrentCulture); }
            catch (System.FormatException) { return v.ToString(System.Globalization.CultureInfo.CurrentCulture); }
        }

        public override string ToString() => description;
    }
}
