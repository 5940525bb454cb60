using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Spanner2 {
    // Members the settings editor and licence views call on the app (part I).
    public partial class AppObj {
        /// <summary>
        /// Decodes an activation code against an installation code (the manage licences window).
        /// Part of the licence stand-in: the key scheme isn't part of this code, so no code decodes
        /// and this gives null, as LKC(string) does.
        /// </summary>
        public int[] LKC(string activationCode, string installationCode) => null;

        /// <summary>Which planograms and products the range tools read (0 the selected planogram ...).</summary>
        public int RangeToolsPlanogramScopeIndex { get; set; }
        public int RangeToolsScatterProductScopeIndex { get; set; }

        /// <summary>
        /// The inventory model's case rule, minimum days cover and desired days cover from its
        /// setting ("caseRule|minimum|desired"); a missing or unreadable part keeps its default
        /// (1 case, 3 days, 7 days), as a new document has.
        /// </summary>
        public List<double> DefaultInventoryValues(string inventoryModelString) {
            List<double> values = new List<double> { 1, 3, 7 };
            string[] parts = (inventoryModelString ?? string.Empty).Split('|');
            for (int i = 0; i < values.Count && i < parts.Length; i++)
                if (double.TryParse(parts[i], NumberStyles.Any, CultureInfo.InvariantCulture, out double v) && v >= 0)
                    values[i] = v;
            return values;
        }

        /// <summary>A shape read from a *.spanner-shape file, named by the file, as the shapes folders are read.</summary>
        public ShapeObj ShapeFromFile(string fileName) {
            return new ShapeObj(File.ReadAllLines(fileName).ToList(), Path.GetFileNameWithoutExtension(fileName));
        }
    }
}
