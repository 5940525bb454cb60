using System.ComponentModel;

namespace Spanner2 {
    /// <summary>A measure worked out from a formula over a document's other measures and product values.</summary>
    public partial class CalculatedMeasureObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        public int index;
        private string code;

        public DocumentObj Doc { get; set; }

        public CalculatedMeasureObj() { }

        public string Code { get => code; set { code = value; NotifyPropertyChanged(); } }
    }
}
