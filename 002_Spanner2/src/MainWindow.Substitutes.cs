using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using static Spanner2.MainWindow;

namespace Spanner2
{
    // "Substitutes" Tab -- What-If: If some products were not there, what would the value of other products be?
    public partial class MainWindow
    {
        private void SaveAndRefreshSubstitutes()
        {
            // The sales column is saved before the refresh so the rebuilt tab reads the edited
            // values.
            SaveSubstitutesSalesColumn();
            RefreshSubstitutesTab();
        }

        /// <summary>
        /// Tag and CommandParameter are only set when given, so null leaves the defaults untouched.
        /// </summary>
        internal static MenuItem CreateMenuItem(string header, string tag = null, object parameter = null)
        {
            MenuItem item = new MenuItem { Header = header, Foreground = Brushes.Black };
            if (tag != null)
                item.Tag = tag;
            if (parameter != null)
                item.CommandParameter = parameter;
            return item;
        }

    }
}
