using System.ComponentModel;

namespace Spanner2 {
    /// <summary>A sales data measure of a document (units, value, profit ...), with its number formats.</summary>
    public partial class MeasureObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        public int index;
        private string code;

        public MeasureObj() { }

        public string Code { get => code; set { code = value; NotifyPropertyChanged(); } }
    }
}
