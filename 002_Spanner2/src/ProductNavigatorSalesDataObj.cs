using System.ComponentModel;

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

        public ProductNavigatorSalesDataObj() { }

        public string MeasureCode { get => measureCode; set { measureCode = value; NotifyPropertyChanged(); } }
    }
}
