using System.ComponentModel;

namespace Spanner2 {
    /// <summary>An open Spanner document: its planograms, products, measures, outlets, classifications, filters, highlights,
    /// undos and comparison state. It is saved to and opened from a .spanner file.</summary>
    public partial class DocumentObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        public AppObj SpannerApp { get; set; }

        public DocumentObj(AppObj app, string name) {
            SpannerApp = app;
        }
    }
}
