using System.ComponentModel;

namespace Spanner2 {
    /// <summary>The highlight chosen for a document's planograms: its type and the option (tag) that goes with it.</summary>
    public class HighlightSettingsObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        private string type = "None";
        private object tag;

        public string Type { get => type; set { type = value; NotifyPropertyChanged(); } }
        public object Tag { get => tag; set { tag = value; NotifyPropertyChanged(); } }
    }
}
