/*
 * Runs one automation command, named in String1, against the app or its selected document, and
 * returns whether it ran. Most cases return false when no document is selected. Any command not
 * matched here goes to AutomationBuildActions.Run, and its result is returned unchanged.
 */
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
            // Null parameters become empty strings, so the Trim, Equals and TryParse calls below
            // never see null.
            string p1 = action.String2 ?? string.Empty, p2 = action.String3 ?? string.Empty;
            DocumentObj doc = app.SelectedDocument;
            switch (action.String1) {
                case "Add Document":
                    app.AddNewDocument();
                    return true;
                case "Open Document":
                    // OpenDocument returning null counts as failure.
                    return app.OpenDocument(SpannerFunctions.FilePathSubstitutions(p1)) != null;
                case "Save Document": {
                    if (doc == null) return false;
                    string path = AppObj.AutomationSavePath(doc, p1);
                    // An empty or null path from AutomationSavePath means nothing is written.
                    if (string.IsNullOrEmpty(path)) return false;
                    doc.WriteOutDocumentFile(path);
                    return true;
                }
                case "Undo":
                case "Redo":
                    // Parameter1 how many (blank one), Parameter2 a pause in milliseconds between each, the window drawn before it.
                    if (doc == null) return false;
                    // The count is p1 when it parses to more than zero, else 1: "3" gives three
                    // steps, while "0", "-2" or "abc" give one.
                    for (int k = 0, times = int.TryParse(p1, out int n) && n > 0 ? n : 1; k < times; k++) {
                        // The pause comes only between steps, never before the first, and is
                        // skipped unless p2 parses to more than zero.
                        if (k > 0 && int.TryParse(p2, out int pause) && pause > 0) {
                            // An empty Invoke at Background priority returns only after queued
                            // work of higher priority, such as rendering, has run, so the last
                            // step is drawn before the sleep; without a WPF Application this is
                            // skipped.
                            System.Windows.Application.Current?.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
                            System.Threading.Thread.Sleep(pause);
                        }
                        if (action.String1 == "Undo") doc.UndoOne(); else doc.RedoOne();
                    }
                    return true;
                case "Calculate":
                    doc?.Calculate();
                    return doc != null;
                case "Select Planogram": {
                    // A name or ID match, ignoring case, wins; only when neither matches is p1
                    // read as First, Last or a 0-based index, so a planogram named "Last" is
                    // chosen over the keyword.
                    PlanogramObj pln = doc?.Planograms.FirstOrDefault(p => string.Equals(p.Name, p1, StringComparison.OrdinalIgnoreCase) || string.Equals(p.ID, p1, StringComparison.OrdinalIgnoreCase))
                        ?? (doc == null ? null : p1.Equals("First", StringComparison.OrdinalIgnoreCase) ? doc.Planograms.FirstOrDefault() : p1.Equals("Last", StringComparison.OrdinalIgnoreCase) ? doc.Planograms.LastOrDefault()
                        : int.TryParse(p1, out int i) && i >= 0 && i < doc.Planograms.Count ? doc.Planograms[i] : null);
                    if (pln == null) return false;
                    doc.SelectedPlanogram = pln;
                    return true;
                }
                case "Deselect All":
                    // This succeeds whenever a document exists, even if no planogram is selected.
                    doc?.SelectedPlanogram?.DeSelectAll();
                    return doc != null;
                case "Clear 3D":
                    app.Clear3D();
                    return true;
                case "Time1":
                    // Non-integer p1 leaves Time1 unchanged and fails; Time2 below follows the
                    // same rule.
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
                case "Load Settings": {
                    // Parameter1 a settings file; Parameter2 Add adds to the settings, blank replaces them; as the settings window's Load, then its tick.
                    string path = SpannerFunctions.FilePathSubstitutions(p1.Trim());
                    if (!File.Exists(path)) return false;
                    SettingsEditor editor = new SettingsEditor(app);
                    editor.LoadSettings(File.ReadAllLines(path), !p2.Trim().Equals("Add", StringComparison.OrdinalIgnoreCase));
                    // The order matters: settings are loaded into the editor, applied to the app,
                    // and only then is the editor closed.
                    editor.UpdateSpanner();
                    editor.Close();
                    return true;
                }
                case "Get MCP Sidecar Path": {
                    // Where Spanner looks for its bridge for AI assistants: on the clipboard and shown, for the assistant's settings.
                    string path = AppEnvironment.GetMcpBridgeExecutablePath();
                    System.Windows.Clipboard.SetText(path);
                    System.Windows.MessageBox.Show(path, "Spanner");
                    return true;
                }
                default:
                    // Unknown names here are tried as build commands, which return false when they
                    // are not known either.
                    return AutomationBuildActions.Run(app, action);
            }
        }
    }
}
