using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Spanner2 {
    public partial class AppObj {
        // The preset fittings and points of sale the New menu and the preset panel list: each preset's name (the part of its
        // setting before the first "|") with its place in the setting, which AddShelf, AddBar ... take. Read from the settings
        // each time, so CallPropertyChanged("SettingsShelves") ... after the settings editor saves shows the new presets.
        public List<Tuple<string, int>> SettingsShelves => Presets(Properties.Settings.Default.Shelves);
        public List<Tuple<string, int>> SettingsCurvedShelves => Presets(Properties.Settings.Default.CurvedShelves);
        public List<Tuple<string, int>> SettingsPegboards => Presets(Properties.Settings.Default.Pegboards);
        public List<Tuple<string, int>> SettingsBars => Presets(Properties.Settings.Default.Bars);
        public List<Tuple<string, int>> SettingsChests => Presets(Properties.Settings.Default.Chests);
        public List<Tuple<string, int>> SettingsPalletFittings => Presets(Properties.Settings.Default.PalletFittings);
        public List<Tuple<string, int>> SettingsTableFittings => Presets(Properties.Settings.Default.TableFittings);
        public List<Tuple<string, int>> SettingsPointOfSale => Presets(Properties.Settings.Default.PointsOfSale);

        /// <summary>The planogram automation routines' files (the AutoPlanogramBuild setting, "description|file"), that the
        /// Planogram Automation menu hands to DocumentObj.ReadPlanogramAutomationFile.</summary>
        public List<string> PlanogramAutomation => (Properties.Settings.Default.AutoPlanogramBuild?.OfType<string>() ?? Enumerable.Empty<string>())
            .Where(s => s.IndexOf('|') >= 0).Select(s => s.Substring(s.IndexOf('|') + 1)).Where(f => f.Length > 0).ToList();

        private static List<Tuple<string, int>> Presets(StringCollection settings) {
            List<Tuple<string, int>> presets = new List<Tuple<string, int>>();
            if (settings == null) return presets;
            for (int i = 0; i < settings.Count; i++) {
                if (!string.IsNullOrEmpty(settings[i])) presets.Add(new Tuple<string, int>(settings[i].Split('|')[0], i));
            }
            return presets;
        }
    }
}
