using System.ComponentModel;

namespace Spanner2 {
    /// <summary>A string with a tick against it, for check lists.</summary>
    public class BoolStringObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises PropertyChanged for any name the caller gives, so bound views can be told to
        /// re-read a property.
        /// </summary>
        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        private bool boolean;
        private string text;

        public BoolStringObj() { }

        public BoolStringObj(bool b, string s) {
            boolean = b;
            text = s;
        }

        public bool Check { get => boolean; set { boolean = value; NotifyPropertyChanged(); } }
        public string Desc { get => text; set { text = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// A list shows only the text, not the tick. It is null when no text was given.
        /// </summary>
        public override string ToString() => text;
    }
}
