using System;
using System.Globalization;
using System.IO;

namespace Spanner2 {
    public partial class AppObj {
        /// <summary>Reports an error as ProcessError does; with show false it is only written to the error log.</summary>
        public void ProcessError(Exception ex, string extra, bool show) {
            if (show) {
                ProcessError(ex, extra);
                return;
            }
            if (ex == null) return;
            try {
                File.AppendAllText(Path.Combine(SpannerFolder, "spanner error.log"), DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + " " + ex.GetType().Name + ": " + ex.Message + (extra == null ? string.Empty : " (" + extra + ")") + "\r\n" + ex.StackTrace + "\r\n");
            }
            catch { }
        }
    }
}
