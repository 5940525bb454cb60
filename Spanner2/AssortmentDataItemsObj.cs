using System;
using System.ComponentModel;
using System.Globalization;

namespace Spanner2
{
    /// <summary>
    /// One column of an assortment product list, held as ID|Code|Width|DisplayType|StringFormat|
    /// Heading|Rotate. The code names what the column shows: a sales code
    /// (measure_OU or CH or outlet_duration_year), a product property or Planogram_ method, a
    /// number, another column's ID with + - * / and a second ID, or CONVERT:ID:type. The display
    /// type is "#" for the value, "Σ" for the column total or "%" for the share of the total.
    /// </summary>
    public class AssortmentDataItemsObj : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string id;
        private string code;
        public double width;
        private string displayType;
        private string stringFormat;
        private string heading;
        private bool rotate;

        public AssortmentDataItemsObj(string definition)
        {
            string[] bits = (definition ?? string.Empty).Split('|');
            id = bits.Length > 0 ? bits[0] : string.Empty;
            code = bits.Length > 1 ? bits[1] : string.Empty;
            width = bits.Length > 2 && double.TryParse(bits[2], NumberStyles.Any, CultureInfo.InvariantCulture, out double w) ? w : 100;
            displayType = bits.Length > 3 && !string.IsNullOrEmpty(bits[3]) ? bits[3] : "#";
            stringFormat = bits.Length > 4 ? bits[4] : string.Empty;
            heading = bits.Length > 5 ? bits[5] : string.Empty;
            rotate = bits.Length > 6 && bits[6] == "1";
        }

        public string ID { get { return id; } set { id = value; NotifyPropertyChanged(); } }
        public string Code { get { return code; } set { code = value; NotifyPropertyChanged(); } }
        public double Width { get { return width; } set { width = Math.Max(0, value); NotifyPropertyChanged(); } }
        public string DisplayType { get { return displayType; } set { displayType = value; NotifyPropertyChanged(); } }
        public string StringFormat { get { return stringFormat; } set { stringFormat = value; NotifyPropertyChanged(); NotifyPropertyChanged("NumberFormat"); } }
        // The format numbers are shown with, as the range tools edit it.
        public string NumberFormat { get { return stringFormat ?? string.Empty; } set { StringFormat = value; } }
        public string WidthString { get { return width.ToString(CultureInfo.InvariantCulture); } }
        /// <summary>
        /// The column's heading; the ID when none is given.
        /// </summary>
        public string Heading { get { return string.IsNullOrEmpty(heading) ? id : heading; } set { heading = value; NotifyPropertyChanged(); } }
        public bool Rotate { get { return rotate; } set { rotate = value; NotifyPropertyChanged(); } }

        public string SettingsString()
        {
            return string.Join("|", id, code, width.ToString(CultureInfo.InvariantCulture), displayType, stringFormat, heading, rotate ? "1" : string.Empty);
        }
    }
}
