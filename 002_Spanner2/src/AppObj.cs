using System.ComponentModel;

namespace Spanner2 {
    /// <summary>The running Spanner: its open documents and the selected one, libraries, interfaces, settings that are loaded
    /// once, paths, and the AI and MCP state. MainWindow makes one and binds to it.</summary>
    public partial class AppObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        public MainWindow Main { get; set; }

        public AppObj(MainWindow main) {
            Main = main;
        }
    }
}
