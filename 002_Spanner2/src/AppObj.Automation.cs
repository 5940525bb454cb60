using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Spanner2 {
    /// <summary>Runs one automation command (SpannerFunctions.AutomationCommandInfos lists them): String1 the command, String2 and
    /// String3 its parameters.</summary>
    public static class AutomationActions {

        /// <summary>False when the command isn't known here.</summary>
        public static bool Run(AppObj app, StringStringStringObj action) {
            string p1 = action.String2 ?? string.Empty, p2 = action.String3 ?? string.Empty;
            DocumentObj doc = app.SelectedDocument;
            switch (action.String1) {
                case "Add Document":
                    app.AddNewDocument();
                    return true;
                case "Open Document":
                    return app.OpenDocument(SpannerFunctions.FilePathSubstitutions(p1)) != null;
                case "Save Document": {
                    if (doc == null) return false;
                    string path = AppObj.AutomationSavePath(doc, p1);
                    if (string.IsNullOrEmpty(path)) return false;
                    doc.WriteOutDocumentFile(path);
                    return true;
                }
                case "Undo":
                    doc?.UndoOne();
                    return doc != null;
                case "Redo":
                    doc?.RedoOne();
                    return doc != null;
                case "Calculate":
                    doc?.Calculate();
                    return doc != null;
                case "Select Planogram": {
                    PlanogramObj pln = doc?.Planograms.FirstOrDefault(p => string.Equals(p.Name, p1, StringComparison.OrdinalIgnoreCase) || string.Equals(p.ID, p1, StringComparison.OrdinalIgnoreCase))
                        ?? (int.TryParse(p1, out int i) && doc != null && i > 0 && i <= doc.Planograms.Count ? doc.Planograms[i - 1] : null);
                    if (pln == null) return false;
                    doc.SelectedPlanogram = pln;
                    return true;
                }
                case "Deselect All":
                    doc?.SelectedPlanogram?.DeSelectAll();
                    return doc != null;
                case "Clear 3D":
                    app.Clear3D();
                    return true;
                case "Time1":
                    if (doc == null || !int.TryParse(p1, out int t1)) return false;
                    doc.Time1 = t1;
                    return true;
                case "Time2":
                    if (doc == null || !int.TryParse(p1, out int t2)) return false;
                    doc.Time2 = t2;
                    return true;
                case "Set Latest":
                    if (doc == null) return false;
                    doc.Latest = p1;
                    return true;
                case "Set Previous":
                    if (doc == null) return false;
                    doc.Previous = p1;
                    return true;
                case "Save Image": {
                    string path = AppObj.AutomationImagePath(p1);
                    PlanogramObj pln = doc?.SelectedPlanogram;
                    if (pln == null || path == null) return false;
                    app.SaveImage(pln.FrontOnDrawingsImage(4096), path);
                    return true;
                }
                default:
                    return AutomationBuildActions.Run(app, action);
            }
        }
    }
}
