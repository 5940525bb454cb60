using System.Globalization;

namespace Spanner2 {
    public partial class SegmentExportObj {
        /// <summary>A segment read back from the fields SettingsString writes (type, x, x2, y, y2, the specification count and
        /// pairs), starting at p[i]; i moves past them.</summary>
        public static SegmentExportObj FromSettings(VisualExportObj ve, string[] p, ref int i) {
            SegmentExportObj seg = new SegmentExportObj(ve);
            seg.type = p[i++];
            double.TryParse(p.Length > i ? p[i++] : "0", NumberStyles.Any, CultureInfo.InvariantCulture, out seg.x);
            double.TryParse(p.Length > i ? p[i++] : "0", NumberStyles.Any, CultureInfo.InvariantCulture, out seg.x2);
            double.TryParse(p.Length > i ? p[i++] : "0", NumberStyles.Any, CultureInfo.InvariantCulture, out seg.y);
            double.TryParse(p.Length > i ? p[i++] : "0", NumberStyles.Any, CultureInfo.InvariantCulture, out seg.y2);
            int.TryParse(p.Length > i ? p[i++] : "0", out int count);
            for (int s = 0; s < count && i < p.Length; s++) seg.Specifications.Add(new StringStringObj(p[i++], p.Length > i ? p[i++] : string.Empty));
            // With no specifications, SettingsString leaves one empty field.
            if (count == 0 && i < p.Length && p[i] == string.Empty) i++;
            return seg;
        }
    }
}
