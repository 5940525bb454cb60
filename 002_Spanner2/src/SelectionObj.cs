using System.ComponentModel;

namespace Spanner2 {
    /// <summary>A selection of a document's products by classification values, used by the range tools.</summary>
    public partial class SelectionObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        public DocumentObj Doc { get; set; }

        public SelectionObj(DocumentObj doc) {
            Doc = doc;
        }
    }
}
