using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Spanner2 {
    /// <summary>A filter on a document's products by one classification's values (the product filter): the values picked
    /// (Selections), whether products with them are kept (InOut true) or left out, and the values there are to pick from
    /// (Options: those of the products the earlier filters keep).</summary>
    public partial class SelectionObj : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void CallPropertyChanged(string propertyName) {
            NotifyPropertyChanged(propertyName);
        }

        public DocumentObj Doc { get; set; }

        private int classificationIndex;
        private bool inOut = true;
        private bool singleSelection = true;

        public int ClassificationIndex { get => classificationIndex; set { classificationIndex = value; Selections.Clear(); NotifyPropertyChanged(); NotifyPropertyChanged(nameof(LevelDescription)); UpdateOptions(); } }
        /// <summary>The heading of the classification the filter tests.</summary>
        public string LevelDescription => Doc != null && classificationIndex >= 0 && classificationIndex < Doc.ClassificationHeadings.Count ? Doc.ClassificationHeadings[classificationIndex] : string.Empty;
        public bool InOut { get => inOut; set { inOut = value; NotifyPropertyChanged(); } }
        public bool SingleSelection { get => singleSelection; set { singleSelection = value; NotifyPropertyChanged(); } }
        public ObservableCollection<string> Selections { get; } = new ObservableCollection<string>();
        public ObservableCollection<OptionObj> Options { get; } = new ObservableCollection<OptionObj>();

        public SelectionObj(DocumentObj doc) {
            Doc = doc;
        }

        /// <summary>True when the product passes this filter (a filter with nothing picked passes every product).</summary>
        public bool Passes(ProductObj pr) {
            if (Selections.Count == 0) return true;
            string v = classificationIndex >= 0 && classificationIndex < pr.Classifications.Count ? pr.Classifications[classificationIndex] : string.Empty;
            return Selections.Contains(v) == inOut;
        }

        /// <summary>Rebuilds the options from the products that the filters before this one keep.</summary>
        public void UpdateOptions() {
            if (Doc == null) return;
            List<SelectionObj> before = Doc.ProductFilter.TakeWhile(f => f != this).ToList();
            List<string> values = Doc.Products.Where(pr => before.All(f => f.Passes(pr)))
                .Select(pr => classificationIndex >= 0 && classificationIndex < pr.Classifications.Count ? pr.Classifications[classificationIndex] : string.Empty)
                .Distinct().OrderBy(v => v).ToList();
            Options.Clear();
            foreach (string v in values) Options.Add(new OptionObj { Option = v, Selected = Selections.Contains(v) });
            NotifyPropertyChanged(nameof(Options));
        }

        /// <summary>One value that can be picked.</summary>
        public class OptionObj : INotifyPropertyChanged {
            public event PropertyChangedEventHandler PropertyChanged;

            private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private string option;
            private bool selected;

            public string Option { get => option; set { option = value; NotifyPropertyChanged(); } }
            public bool Selected { get => selected; set { selected = value; NotifyPropertyChanged(); } }
        }
    }
}
