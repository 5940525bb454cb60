/*
 * Dialog that builds a new bay for a planogram, starting from a blank BayObj that a chosen preset
 * can overwrite. Picking a preset reads the matching settings string, splits it into name=value
 * pairs and passes each to the shared app to set on Bay. The tick and cross close with true or
 * false, so the caller can decide whether to use Bay.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for BaySelectorX.xaml
    /// </summary>
    public partial class BaySelectorX : Window
    {
        /// <summary>
        /// Read through on every access, so it reflects the shared app's current settings list.
        /// </summary>
        public ObservableCollection<Tuple<string, int>> PresetBays => MainWindow.SharedApp.SettingsBays;

        public BayObj Bay { get; set; }

        private int presetOrNot = 0;

        public double Tolerance { get; set; } = 0.9;

        public BaySelectorX(PlanogramObj planogram)
        {           
            // Bay is created before InitializeComponent, so it already exists when the window's
            // content is built.
            Bay = new BayObj(planogram);
            InitializeComponent();
        }

        public int PresetOrNot
        {
            get => presetOrNot;
            set
            {
                presetOrNot = value;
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

        private double matchThreshold = 90.0;
        public double MatchThreshold
        {
            get => matchThreshold;
            set
            {
                // Values outside 0 to 100 are ignored and the previous threshold is kept.
                if (value >= 0.0 && value <= 100.0)
                {
                    matchThreshold = value;
                }
            }
        }

        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.DialogResult = false;
                this.Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }

        }

        private void ComboBox_PresetBays_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox combo = sender as ComboBox; if (combo != null)
                {
                    // The selected index picks the raw preset string straight from settings, so
                    // the combo's items must be in the same order as Settings.Bays.
                    string bay = Properties.Settings.Default.Bays[combo.SelectedIndex];

                    if (bay != null)
                    {
                        // Pairs are split on "|", and "<pipe>" then restores literal pipes. For
                        // example, "Width=1200|Name=A<pipe>B" yields Width=1200 and Name=A|B.
                        List<string> kvParts = bay.Split("|").Select(s => s.Trim().Replace("<pipe>", "|")).ToList();

                        foreach (string kv in kvParts)
                        {
                            if (kv.Contains("="))
                            {
                                // Splitting at the first "=" lets a value itself contain "=".
                                // Parts with no "=" are skipped.
                                int x = kv.IndexOf("=");

                                string refObj = kv.Substring(0, x);
                                string refVal = kv.Substring(x + 1);

                                MainWindow.SharedApp.UpdateObjectValue(Bay, refObj, refVal);
                            }
                        }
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
