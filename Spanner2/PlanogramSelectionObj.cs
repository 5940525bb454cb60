using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Spanner2 {
    /// <summary>A filter on a document's planograms by one of their classifications ("Planogram" for their names): the values
    /// picked, whether planograms with them are kept (InOut true) or left out, and the values there are to pick from.</summary>
    public partial class PlanogramSelectionObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        public DocumentObj Doc { get; set; }

        private string classification = "Planogram";
        private bool inOut = true;
        private bool singleSelection = true;

        public string Classification { get => classification; set { classification = value; Selections.Clear(); NotifyPropertyChanged(); UpdateOptions(); } }
        /// <summary>The classification as the user reads it.</summary>
        public string ClassificationDisplay => Doc?.App != null ? Doc.App.LanguageSubstitution(Doc.App.SpacedName(classification)) : classification;
        public bool InOut { get => inOut; set { inOut = value; NotifyPropertyChanged(); } }
        public bool SingleSelection { get => singleSelection; set { singleSelection = value; NotifyPropertyChanged(); } }
        /// <summary>True when the filter has values picked, so it takes part in filtering.</summary>
        public bool Checked => Selections.Count > 0;
        public ObservableCollection<string> Selections { get; } = new ObservableCollection<string>();
        public ObservableCollection<OptionObj> Options { get; } = new ObservableCollection<OptionObj>();

        public PlanogramSelectionObj(DocumentObj doc) {
            Doc = doc;
            Selections.CollectionChanged += (s, e) => NotifyPropertyChanged(nameof(Checked));
        }

        private string ValueOf(PlanogramObj pln) => classification == "Planogram" ? pln.Name : pln.Classification(classification);

        /// <summary>True when the planogram passes this filter (a filter with nothing picked passes every planogram).</summary>
        public bool Passes(PlanogramObj pln) => Selections.Count == 0 || Selections.Contains(ValueOf(pln) ?? string.Empty) == inOut;

        /// <summary>Rebuilds the options from the planograms that the filters before this one keep.</summary>
        public void UpdateOptions() {
            if (Doc == null) return;
            List<PlanogramSelectionObj> before = Doc.PlanogramFilter.TakeWhile(f => f != this).ToList();
            List<string> values = Doc.Planograms.Where(pln => before.All(f => f.Passes(pln))).Select(pln => ValueOf(pln) ?? string.Empty).Distinct().OrderBy(v => v).ToList();
            Options.Clear();
            foreach (string v in values) Options.Add(new OptionObj { Option = v, Selected = Selections.Contains(v) });
            NotifyPropertyChanged(nameof(Options));
        }

        /// <summary>One value that can be picked, as a product filter's.</summary>
        public class OptionObj : SelectionObj.OptionObj { }
    }
}
