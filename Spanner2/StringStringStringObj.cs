using System.ComponentModel;

namespace Spanner2 {
    /// <summary>Three strings shown together (a text, its colour and its width in a report cell, for example).</summary>
    public class StringStringStringObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        private string string1;
        private string string2;
        private string string3;

        public StringStringStringObj() { }

        public StringStringStringObj(string s1, string s2, string s3) {
            string1 = s1;
            string2 = s2;
            string3 = s3;
        }

        public string String1 { get => string1; set { string1 = value; NotifyPropertyChanged(); } }
        public string String2 { get => string2; set { string2 = value; NotifyPropertyChanged(); } }
        public string String3 { get => string3; set { string3 = value; NotifyPropertyChanged(); } }

        /// <summary>True when any of the three strings is null or empty.</summary>
        public bool AnyNullOrEmpty => string.IsNullOrEmpty(string1) || string.IsNullOrEmpty(string2) || string.IsNullOrEmpty(string3);

        public override string ToString() => string1;
    }
}
