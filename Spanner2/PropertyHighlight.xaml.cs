/*
 * Shows a dialog listing the readable Int32, Double and Int64 properties of one of five object
 * types, chosen by an index, as names spaced at capitals and sorted, and lets the user narrow that
 * list by typed words before confirming or cancelling. Setting Indx rebuilds the Properties
 * collection. Typing rebuilds the word filter and refreshes the CollectionViewSource, whose Filter
 * handler applies it. The buttons set DialogResult and close, and exceptions go to the shared
 * error handler.
 */
using Spanner2;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Spanner2
{
    public partial class PropertyHighlight : Window
    {
        /// <summary>
        /// Typed filter words; null before any typing, which accepts every item.
        /// </summary>
        private List<string> fltr;

        public string PName { get; set; }
        private int indx;
        /// <summary>
        /// The setter rebuilds the list at once, so assigning Indx after construction replaces the
        /// index-0 list built by the constructor.
        /// </summary>
        public int Indx { get { return indx; } set 
            { 
                indx = value;
                GetProperties();
            } }
        public ObservableCollection<string> Properties { get; set; } = new ObservableCollection<string>();
        public PropertyHighlight()
        {
            InitializeComponent();
            GetProperties();
        }

        private void GetProperties()
        {
            Properties.Clear();
            // An index outside 0 to 4 leaves the list empty.
            switch (indx)
            {
                // Types are matched by simple name, so a nullable property such as int? (named
                // Nullable`1) is left out.
                case 0: typeof(PositionObj).GetProperties().Where(p => p.CanRead && (p.PropertyType.Name == "Int32" || p.PropertyType.Name == "Double" || p.PropertyType.Name == "Int64")).Select(p => SpannerFunctions.SpaceByCapitals(p.Name)).OrderBy(s => s).ToList().ForEach(s => { Properties.Add(s); }); break;
                case 1: typeof(ProductObj).GetProperties().Where(p => p.CanRead && (p.PropertyType.Name == "Int32" || p.PropertyType.Name == "Double" || p.PropertyType.Name == "Int64")).Select(p => SpannerFunctions.SpaceByCapitals(p.Name)).OrderBy(s => s).ToList().ForEach(s => { Properties.Add(s); }); break;
                case 2: typeof(FittingObj).GetProperties().Where(p => p.CanRead && (p.PropertyType.Name == "Int32" || p.PropertyType.Name == "Double" || p.PropertyType.Name == "Int64")).Select(p => SpannerFunctions.SpaceByCapitals(p.Name)).OrderBy(s => s).ToList().ForEach(s => { Properties.Add(s); }); break;
                case 3: typeof(BayObj).GetProperties().Where(p => p.CanRead && (p.PropertyType.Name == "Int32" || p.PropertyType.Name == "Double" || p.PropertyType.Name == "Int64")).Select(p => SpannerFunctions.SpaceByCapitals(p.Name)).OrderBy(s => s).ToList().ForEach(s => { Properties.Add(s); }); break;
                case 4: typeof(PlanogramObj).GetProperties().Where(p => p.CanRead && (p.PropertyType.Name == "Int32" || p.PropertyType.Name == "Double" || p.PropertyType.Name == "Int64")).Select(p => SpannerFunctions.SpaceByCapitals(p.Name)).OrderBy(s => s).ToList().ForEach(s => { Properties.Add(s); }); break;
            }
        }

        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the window was not opened with ShowDialog, setting DialogResult throws, and
                // the catch passes that to ProcessError.
                this.DialogResult = false;
                this.Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try 
            {
            this.DialogResult = true;
            this.Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        {
            if (fltr == null || fltr.Count == 0)
            {
                e.Accepted = true;
                return;
            }
            // Every word must appear, in any order and case: "wid sq" accepts "Square Width".
            e.Accepted = fltr.All(s => ((string)e.Item).Contains(s, StringComparison.OrdinalIgnoreCase));
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (sender is TextBox txt)
                {
                    // Repeated spaces give empty pieces, which are dropped; blank text gives an
                    // empty list that accepts all.
                    fltr = txt.Text.Split(" ").Where(s => !string.IsNullOrEmpty(s)).ToList();
                    // The key must match the XAML resource; if it is absent, nothing refreshes.
                    var cvs = Resources["CollectionViewSource_Properties"] as CollectionViewSource;
                    if (cvs != null && cvs.View != null)
                    {
                        cvs.View.Refresh();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
