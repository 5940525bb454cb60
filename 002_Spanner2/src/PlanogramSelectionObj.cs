using System.ComponentModel;

namespace Spanner2 {
    /// <summary>A filter on a document's planograms by a classification's values (the planogram filter).</summary>
    public partial class PlanogramSelectionObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        public DocumentObj Doc { get; set; }

        public PlanogramSelectionObj(DocumentObj doc) {
            Doc = doc;
        }

        /// <summary>One value that can be picked.</summary>
        public class OptionObj : INotifyPropertyChanged {
            public event PropertyChangedEventHandler PropertyChanged;

            private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private string option;
            private bool selected;

            public string Option { get => option; set { option = value; NotifyPropertyChanged(); } }
            public bool Selected { get => selected; set { selected = value; NotifyPropertyChanged(); } }
        }
    }
}
