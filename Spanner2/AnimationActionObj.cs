using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Spanner2
{
    /// <summary>
    /// A timed action in an animation (PlanogramChange, Text, HidePosition, Highlight, Gray-Out,
    /// CustomHighlight ...), from startFrame for durationFrames frames at 30 frames a second.
    /// Its target is kept as objectReference, a string that survives saving and that the document's
    /// undo steps renumber: "p" for planogram p of the document, "p:B:i" for bay i, "p:P:i" for
    /// point of sale i and "p:F:f:i" for position i of fitting f on planogram p; "CCH:name:heading:
    /// value:colour..." for a custom classification highlight (":" and "|" inside a part written
    /// as "&lt;colon&gt;" and "&lt;pipe&gt;"); and the text itself for a caption or a classification heading.
    /// Parameters hold the action's options (String1 to String3).
    /// </summary>
    public class AnimationActionObj : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private readonly AnimationObj animation;
        private string action = string.Empty;
        public int startFrame;
        public int durationFrames = 30;
        public string objectReference = string.Empty;
        public StringStringStringObj Parameters { get; } = new StringStringStringObj();

        public AnimationActionObj(AnimationObj animation)
        {
            this.animation = animation;
        }

        public AnimationObj Animation => animation;
        public string Action { get => action; set { action = value; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(Target)); } }
        public int StartFrame { get => startFrame; set { startFrame = Math.Max(0, value); NotifyPropertyChanged(); } }
        public int DurationFrames { get => durationFrames; set { durationFrames = Math.Max(0, value); NotifyPropertyChanged(); } }

        /// <summary>True for the actions whose target is a piece of text rather than an object.</summary>
        private bool TextTarget => action == "Text" || action == "Highlight" || action == "Gray-Out" || action == "Un-Gray-Out" || action == "CustomHighlight" || action == "ClearCustomHighlight";

        /// <summary>
        /// The object that objectReference names in the animation's document, or null when it names
        /// nothing there any more. Setting it writes objectReference.
        /// </summary>
        public object Target
        {
            get
            {
                if (string.IsNullOrEmpty(objectReference)) return null;
                if (TextTarget) return objectReference;
                DocumentObj doc = animation?.Doc;
                if (doc == null) return null;
                string[] refs = objectReference.Split(":");
                if (!int.TryParse(refs[0], out int p) || p < 0 || p >= doc.Planograms.Count) return null;
                PlanogramObj plan = doc.Planograms[p];
                if (refs.Length == 1) return plan;
                if (refs.Length == 3 && int.TryParse(refs[2], out int i) && i >= 0)
                {
                    if (refs[1] == "B") return plan.Bays.Skip(i).FirstOrDefault();
                    if (refs[1] == "P") return plan.PointsOfSale.Skip(i).FirstOrDefault();
                }
                if (refs.Length == 4 && refs[1] == "F" && int.TryParse(refs[2], out int f) && int.TryParse(refs[3], out int j) && f >= 0 && j >= 0)
                {
                    FittingObj fitting = plan.Fittings.Skip(f).FirstOrDefault();
                    return fitting?.Positions.Skip(j).FirstOrDefault();
                }
                return null;
            }
            set
            {
                objectReference = Reference(value) ?? string.Empty;
                NotifyPropertyChanged();
            }
        }

        private string Reference(object target)
        {
            DocumentObj doc = animation?.Doc;
            switch (target)
            {
                case null:
                    return null;
                case string text:
                    return text;
                case Tuple<string, string, List<StringStringObj>> cch:
                    IEnumerable<string> cchParts = new List<string> { "CCH", cch.Item1, cch.Item2 }.Concat((cch.Item3 ?? new List<StringStringObj>()).SelectMany(vc => new[] { vc.String1, vc.String2 }));
                    return string.Join(":", cchParts.Select(s => (s ?? string.Empty).Replace("|", "<pipe>").Replace(":", "<colon>")));
                case PlanogramObj plan:
                    return doc == null || doc.Planograms.IndexOf(plan) < 0 ? null : doc.Planograms.IndexOf(plan).ToString();
                case BayObj bay:
                    return PlanIndex(doc, bay.Planogram) is string pb ? pb + ":B:" + bay.Planogram.Bays.ToList().IndexOf(bay) : null;
                case PointOfSaleObj pointOfSale:
                    return PlanIndex(doc, pointOfSale.Planogram) is string pp ? pp + ":P:" + pointOfSale.Planogram.PointsOfSale.ToList().IndexOf(pointOfSale) : null;
                case PositionObj position:
                    return position.Fitting != null && PlanIndex(doc, position.Planogram) is string pf
                        ? pf + ":F:" + position.Planogram.Fittings.ToList().IndexOf(position.Fitting) + ":" + position.Fitting.Positions.ToList().IndexOf(position) : null;
                default:
                    return target.ToString();
            }
        }

        private static string PlanIndex(DocumentObj doc, PlanogramObj plan)
        {
            int p = doc == null || plan == null ? -1 : doc.Planograms.IndexOf(plan);
            return p < 0 ? null : p.ToString();
        }

        /// <summary>
        /// The action's settings joined by "|", starting "Action=", as AnimationObj.SettingsString
        /// lists them and ApplySetting reads them back; "|" and "=" inside a value are written as
        /// "&lt;pipe&gt;" and "&lt;eq&gt;".
        /// </summary>
        public string SettingsString()
        {
            static string Esc(string s) => (s ?? string.Empty).Replace("|", "<pipe>").Replace("=", "<eq>");
            return string.Join("|", new List<string>
            {
                "Action=" + Esc(action),
                "StartFrame=" + startFrame.ToString(),
                "DurationFrames=" + durationFrames.ToString(),
                "ObjectReference=" + Esc(objectReference),
                "String1=" + Esc(Parameters.String1),
                "String2=" + Esc(Parameters.String2),
                "String3=" + Esc(Parameters.String3)
            });
        }

        /// <summary>Applies one "name=value" setting; a number that fails to parse leaves the setting as it was.</summary>
        public void ApplySetting(string setting)
        {
            int eq = setting.IndexOf('=');
            if (eq < 0) return;
            string name = setting.Substring(0, eq);
            string value = setting.Substring(eq + 1).Replace("<pipe>", "|").Replace("<eq>", "=");
            switch (name)
            {
                case "Action": Action = value; break;
                case "StartFrame": if (int.TryParse(value, out int s)) { StartFrame = s; } break;
                case "DurationFrames": if (int.TryParse(value, out int d)) { DurationFrames = d; } break;
                case "ObjectReference": objectReference = value; NotifyPropertyChanged(nameof(Target)); break;
                case "String1": Parameters.String1 = value; break;
                case "String2": Parameters.String2 = value; break;
                case "String3": Parameters.String3 = value; break;
            }
        }
    }
}
