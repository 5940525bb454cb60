using System.ComponentModel;

namespace Spanner2 {
    /// <summary>Two strings shown and edited side by side (a label and its value, a code and its description).</summary>
    public class StringStringObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        private string string1;
        private string string2;

        public StringStringObj() { }

        public StringStringObj(string s1, string s2) {
            string1 = s1;
            string2 = s2;
        }

        public string String1 { get => string1; set { string1 = value; NotifyPropertyChanged(); } }
        public string String2 { get => string2; set { string2 = value; NotifyPropertyChanged(); } }

        /// <summary>True when either string is null or empty.</summary>
        public bool AnyNullOrEmpty => string.IsNullOrEmpty(string1) || string.IsNullOrEmpty(string2);

        public override string ToString() => string1;
    }
}
