/*
 * Holds one product's image-search state for the suggestions view: the pack and face being filled,
 * the search text, and the candidate images found for it. Candidates are registered through Show
 * and reported through Finished. Failed ones leave the visible list but stay in All, so the
 * failure summary counts them; the rest get a shape-match flag. Changing Pack or Face re-runs that
 * flag for every visible candidate and raises a change for the product's image at that slot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    public class ProductImageSuggestion : INotifyPropertyChanged
    {
        #region - - - - - - INotifyPropertyChanged - - - - - -

        public event PropertyChangedEventHandler PropertyChanged;

        void NotifyPropertyChanged([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        #endregion

        public ProductObj Product { get; }

        /// <summary>
        /// Built once in the constructor from the packs that have dimensions for this product; each
        /// pair maps the pack code to its display name.
        /// </summary>
        public List<KeyValuePair<string, string>> PackOptions { get; }
        public List<KeyValuePair<string, string>> FaceOptions { get; } = ProductImageFunctions.Faces
            .Select(f => new KeyValuePair<string, string>(f, ProductImageFunctions.FaceName(f))).ToList();

        string pack = "Unit";
        public string Pack
        {
            get => pack;
            set
            {
                // Null and unchanged values are ignored, so neither a change event nor a re-check
                // of candidate shapes happens for them.
                if (value == null || value == pack) return;
                pack = value;
                NotifyPropertyChanged(nameof(Pack));
                FaceChanged();
            }
        }

        string face = "Front";
        public string Face
        {
            get => face;
            set
            {
                if (value == null || value == face) return;
                face = value;
                NotifyPropertyChanged(nameof(Face));
                FaceChanged();
            }
        }

        string query;
        public string Query 
        {
            get => query;
            set
            {
                query = value;
                NotifyPropertyChanged();
            }
        }

        public bool Done { get; set; }
        public string Summary => string.Join(" · ", new[] { Product.Name, Product.ID, Product.UPC }.Where(s => !string.IsNullOrWhiteSpace(s)));
        /// <summary>
        /// Looks up the product's stored image under the key for the current pack and face. A null
        /// key is looked up as an empty string, and a missing dictionary or key yields null.
        /// </summary>
        public BitmapSource CurrentFaceImage =>
            Product.Images != null && Product.Images.TryGetValue(ProductImageFunctions.ImageKey(pack, face) ?? string.Empty, out BitmapSource image) ? image : null;

        public ObservableCollection<ImageCandidate> Candidates { get; } = new();
        /// <summary>
        /// Keeps every candidate ever shown, failed ones included, while Candidates drops failures;
        /// the failure text is rebuilt from this list.
        /// </summary>
        public List<ImageCandidate> All { get; } = new();
        public string FailedText { get; private set; }
        public string FailedDetails { get; private set; }

        public ProductImageSuggestion(ProductObj product)
        {
            Product = product;
            PackOptions = ProductImageFunctions.PacksWithDimensions(product)
                .Select(p => new KeyValuePair<string, string>(p, ProductImageFunctions.PackName(p))).ToList();
            query = product.Name;
        }

        public void Show(ImageCandidate candidate)
        {
            All.Add(candidate);
            Candidates.Add(candidate);
        }

        public void Finished(ImageCandidate candidate)
        {
            if (candidate.Status == "Failed")
            {
                Candidates.Remove(candidate);
                // The summary covers every failed candidate so far, not just this one, so two
                // failures give a count of 2 and list both sites with their problems.
                var failed = All.Where(c => c.Status == "Failed").ToList();
                FailedText = $"{failed.Count} {SpannerLanguage.Not} {SpannerLanguage.Loaded}: " +
                    string.Join("; ", failed.Select(c => SiteOrAddress(c) + " (" + c.Problem + ")"));
                FailedDetails = string.Join("\n", failed.Select(c => c.Url + ": " + c.Problem));
                NotifyPropertyChanged(nameof(FailedText));
                NotifyPropertyChanged(nameof(FailedDetails));
            }
            else UpdateShape(candidate);
        }

        static string SiteOrAddress(ImageCandidate candidate) => candidate.SiteText.Length > 0 ? candidate.SiteText : candidate.Url;

        public void RefreshCurrentFace() => NotifyPropertyChanged(nameof(CurrentFaceImage));

        void FaceChanged()
        {
            foreach (var candidate in Candidates) UpdateShape(candidate);
            RefreshCurrentFace();
        }

        void UpdateShape(ImageCandidate candidate)
        {
            // Compares the candidate and slot aspect ratios as larger over smaller, so their order
            // does not matter. Aspects 1.0 and 1.1 give 1.1, which is within 1.15 and so a match;
            // 1.0 and 1.5 give 1.5, which is not. With no slot aspect, or no positive candidate
            // aspect, the flag is cleared to null.
            double? face = ProductImageFunctions.FaceAspect(Product, pack, this.face);
            if (face == null || candidate.ContentAspect == null || candidate.ContentAspect <= 0)
            {
                candidate.ShapeMatch = null;
                return;
            }
            double more = Math.Max(candidate.ContentAspect.Value, face.Value), less = Math.Min(candidate.ContentAspect.Value, face.Value);
            candidate.ShapeMatch = more / less <= 1.15;
        }
    }
}
