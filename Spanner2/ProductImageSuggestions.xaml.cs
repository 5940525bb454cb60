/*
 * Presents a queue of products that need images and lets the user pick, edit, save or add image
 * candidates for the product shown. Add puts a product in the queue, or reuses its entry, and
 * starts a background download for each candidate. Downloads are throttled by a semaphore shared
 * by every instance and are finished on the UI thread. Candidates can also come from the
 * clipboard, drag and drop, or pasted links: local images are filled in at once, while web
 * addresses take the same download path. Choosing a candidate stores it on the product under the
 * current pack and face key, and a confirmed save marks the entry done and moves to the next
 * unfinished one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Spanner2
{
    public partial class ProductImageSuggestions : UserControl, INotifyPropertyChanged
    {
        #region - - - - - - INotifyPropertyChanged - - - - - -

        public event PropertyChangedEventHandler PropertyChanged;

        void NotifyPropertyChanged([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        #endregion

        readonly ObservableCollection<ProductImageSuggestion> queue = new();
        /// <summary>
        /// -1 means nothing is shown: Current then returns null and QueueText begins with 0.
        /// </summary>
        int currentIndex = -1;

        public ObservableCollection<ProductImageSuggestion> Queue => queue;

        public ProductImageSuggestion Current => currentIndex >= 0 && currentIndex < queue.Count ? queue[currentIndex] : null;

        public string QueueText => $"{currentIndex + 1} {SpannerLanguage.of} {queue.Count}";

        public Visibility QueueVisibility => queue.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Holds the colour tolerance in 0–255 channel units; 255 × 0.15 = 38.25 rounds to 38.
        /// </summary>
        int tolerance = Convert.ToInt32(255 * 0.15);
        public string ToleranceText
        {
            // Shown as a percentage of the summed three-channel range, so 38 / 2.55 / 3 ≈ 4.97 is
            // displayed as "5.0%". Entering "5" stores round(5 × 2.55 × 3) = round(38.25) = 38.
            // Text that does not parse, or lies outside 0–100, leaves the value unchanged, but the
            // change event still fires so the box shows the stored value again.
            get => string.Format("{0:N1}%", tolerance / 2.55 / 3d);
            set
            {
                if (double.TryParse((value ?? string.Empty).Replace("%", string.Empty), out var text) && text >= 0 && text <= 100)
                    tolerance = (int)Math.Round(text * 2.55 * 3);
                NotifyPropertyChanged(nameof(ToleranceText));
            }
        }

        /// <summary>
        /// Gives bindings true for any non-null value; writing back is ignored.
        /// </summary>
        public static readonly IValueConverter NotNull = new NotNullConverter();

        class NotNullConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value != null;
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
        }

        public ProductImageSuggestions()
        {
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// Reuses the queue entry whose Product equals the given one, so a second call for the same
        /// product adds candidates to that entry. The pack is applied only if it is one of the
        /// entry's options, and the face only if it is a known face. The entry is marked not done
        /// again.
        /// </summary>
        public (ProductImageSuggestion item, List<Task> loads) Add(ProductObj product, IEnumerable<ImageCandidate> candidates, string pack, string face)
        {
            ProductImageSuggestion item = queue.FirstOrDefault(q => q.Product == product);
            if (item == null) queue.Add(item = new ProductImageSuggestion(product));

            if (item.PackOptions.Any(p => p.Key == pack)) item.Pack = pack;
            if (ProductImageFunctions.Faces.Contains(face)) item.Face = face;
            item.Done = false;

            var loads = candidates.Select(c => StartLoad(item, c)).ToList();
            // The entry becomes the shown one when nothing is shown, when the shown entry is done,
            // or when it already is this entry; otherwise only the counters are refreshed.
            if (Current == null || Current.Done || Current == item)
                ShowItem(queue.IndexOf(item));
            else
            {
                NotifyPropertyChanged(nameof(QueueText));
                NotifyPropertyChanged(nameof(QueueVisibility));
            }
            return (item, loads);
        }

        /// <summary>
        /// Static, so at most four downloads run at once across all instances.
        /// </summary>
        static readonly SemaphoreSlim downloads = new(4);

        /// <summary>
        /// The candidate is shown right away, before its download starts, and Finished is posted to
        /// the UI thread through the Dispatcher captured here after the download slot is released.
        /// </summary>
        Task StartLoad(ProductImageSuggestion item, ImageCandidate candidate)
        {
            item.Show(candidate);
            var ui = Dispatcher;
            return Task.Run(async () =>
            {
                await downloads.WaitAsync();
                try
                {
                    // The 20-second timeout starts only after a slot is taken, so time spent
                    // waiting in line does not count toward it.
                    using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    await ProductImageWeb.Load(candidate, item.Product, ui, stop.Token);
                }
                finally { downloads.Release(); }
                await ui.InvokeAsync(() => item.Finished(candidate));
            });
        }

        /// <summary>
        /// Local images need no download, so the candidate is filled and finished synchronously; it
        /// has no URL, and its site text is the given label.
        /// </summary>
        void AddLocal(BitmapSource image, string site)
        {
            if (Current == null || image == null) return;
            var candidate = new ImageCandidate { Url = null, Site = site };
            Current.Show(candidate);
            ProductImageWeb.Fill(candidate, image);
            Current.Finished(candidate);
        }

        void AddAddress(string address, string pageUrl = null)
        {
            if (Current == null || string.IsNullOrWhiteSpace(address)) return;
            address = address.Trim();
            // Inline data URIs are decoded from the base64 after the first comma and added as
            // local images, labelled with the page host when a page is known. Decode failures are
            // swallowed, and nothing is added.
            if (address.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
            {
                int comma = address.IndexOf(',');
                try { AddLocal(ImageFromBytes(Convert.FromBase64String(address[(comma + 1)..])), pageUrl == null ? SpannerLanguage.Image : SiteOf(pageUrl)); }
                catch { }
                return;
            }
            _ = StartLoad(Current, new ImageCandidate { Url = address, PageUrl = pageUrl });
        }

        /// <summary>
        /// Out-of-range indexes are ignored, and this is what stops Previous and Next at the ends
        /// of the queue.
        /// </summary>
        void ShowItem(int index)
        {
            if (index < 0 || index >= queue.Count) return;
            currentIndex = index;
            Current.RefreshCurrentFace();
            NotifyPropertyChanged(nameof(Current));
            NotifyPropertyChanged(nameof(QueueText));
            NotifyPropertyChanged(nameof(QueueVisibility));
        }

        void JellyButton_Previous_Click(object sender, RoutedEventArgs e) => ShowItem(currentIndex - 1);

        void JellyButton_Next_Click(object sender, RoutedEventArgs e) => ShowItem(currentIndex + 1);

        void JellyButton_Select_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is not FrameworkElement element
                    || element.DataContext is not ImageCandidate candidate
                    || candidate.Image == null || Current == null)
                    return;
                var image = candidate.Image;
                // The SelectEditSave button runs the clean, trim and resize step with the current
                // tolerance before the image is used; the plain select uses the image as loaded.
                if (element.Tag is "SelectEditSave")
                    image = ProductImageFunctions.CleanTrimResize(image, tolerance, MainWindow.SharedApp.largeImagePixels);
                Use(candidate, image, true);
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Always writes the image to the product and labels the candidate. With offerSave, only a
        /// save that returns true marks the entry done and advances the queue.
        /// </summary>
        void Use(ImageCandidate candidate, BitmapSource image, bool offerSave)
        {
            var current = Current;
            string key = ProductImageFunctions.ImageKey(current.Pack, current.Face);
            ProductImageFunctions.SetProductImage(current.Product, key, image);
            candidate.UsedAs = $"{SpannerLanguage.Used} {SpannerLanguage.As.ToLower()} {ProductImageFunctions.PackName(current.Pack)} {ProductImageFunctions.FaceName(current.Face)}";
            current.RefreshCurrentFace();
            if (!offerSave) return;
            var owner = Window.GetWindow(this);
            if (ProductImageFunctions.SaveToSearchLocations(current.Product, key, image, string.Empty, owner) != true) return;
            current.Done = true;
            // Searches forward with wrap-around, starting after the current entry: with three
            // entries and currentIndex 1 it checks 2, then 0, then 1. The current entry was just
            // marked done, so -1 means every entry is done, and the window then closes if it is
            // the suggestions window.
            int next = Enumerable.Range(1, queue.Count)
                .Select(s => (currentIndex + s) % queue.Count)
                .FirstOrDefault(i => !queue[i].Done, -1);
            if (next >= 0) ShowItem(next);
            else if (owner is ProductImageSuggestionsWindow) owner.Close();
        }

        void MenuItem_Candidate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is not MenuItem item || item.DataContext is not ImageCandidate candidate) return;
                switch (item.Tag as string)
                {
                    case "Open":
                        OpenInBrowser(candidate.PageUrl ?? candidate.Url);
                        break;
                    case "Copy":
                        if (candidate.Image != null) { Clipboard.SetImage(candidate.Image); MainWindow.SharedApp.copyBitmapSource = candidate.Image; }
                        break;
                    case "Edit":
                        if (candidate.Image != null && Current != null)
                        {
                            string key = ProductImageFunctions.ImageKey(Current.Pack, Current.Face);
                            var editor = new ImageEditor(candidate.Image, Current.Product, key) { Owner = Window.GetWindow(this) };
                            // The edited image is stored without offering a save, so the entry
                            // stays open.
                            if (editor.ShowDialog() == true && editor.EditImage != null)
                                Use(candidate, editor.EditImage, false);
                        }
                        break;
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        void Hyperlink_Site_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkContentElement element
                || element.DataContext is not ImageCandidate candidate)
                return;
            OpenInBrowser(candidate.PageUrl ?? candidate.Url);
        }

        void JellyButton_SearchNet_Click(object sender, RoutedEventArgs e)
        {
            if (Current != null) SearchInBrowser(Current.Query);
        }

        /// <summary>
        /// Opens a web image search for the trimmed, URL-escaped query; blank queries do nothing.
        /// </summary>
        internal static void SearchInBrowser(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return;
            OpenInBrowser("https://www.google.com/search?tbm=isch&q=" + Uri.EscapeDataString(query.Trim()));
        }

        void TextBox_Query_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                JellyButton_SearchNet_Click(sender, e);
        }

        static void OpenInBrowser(string address)
        {
            // Only absolute http and https addresses are opened; anything else, null included, is
            // ignored.
            if (!Uri.TryCreate(address, UriKind.Absolute, out Uri uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                return;
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        void JellyButton_Paste_Click(object sender, RoutedEventArgs e)
        {
            PasteFromClipboard();
        }

        void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+V typed inside a text box is left alone, so text paste keeps working there.
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && e.OriginalSource is not TextBox)
            {
                PasteFromClipboard();
                e.Handled = true;
            }
        }

        void PasteFromClipboard()
        {
            try
            {
                // An image on the clipboard is taken first; otherwise clipboard text is used only
                // when it is an absolute https URL.
                if (Clipboard.ContainsImage())
                {
                    var image = ImageManipulation.BitmapSourceFromClipboard();
                    // When the clipboard picture is pixel-equal to an image copied from a
                    // candidate, that stored image is used in place of the clipboard decode.
                    if (image != null && MainWindow.SharedApp.copyBitmapSource != null && ImageManipulation.ImagesBGREqual(image, MainWindow.SharedApp.copyBitmapSource))
                        image = MainWindow.SharedApp.copyBitmapSource;
                    AddLocal(image, SpannerLanguage.Clipboard);
                }
                else if (Clipboard.ContainsText() && Uri.TryCreate(Clipboard.GetText().Trim(), UriKind.Absolute, out Uri uri)
                    && uri.Scheme == Uri.UriSchemeHttps)
                    AddAddress(uri.AbsoluteUri);
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        void UserControl_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Html)
                || e.Data.GetDataPresent("UniformResourceLocatorW") || e.Data.GetDataPresent(DataFormats.Bitmap)
                || e.Data.GetDataPresent(DataFormats.UnicodeText) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        void UserControl_Drop(object sender, DragEventArgs e)
        {
            try
            {
                // Drop sources are tried in order, and the first match wins: files, then an img
                // tag in HTML, then a link or text starting with http, then a bitmap.
                if (Current == null) return;
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
                {
                    // Only paths that exist are read; files that do not decode as images give
                    // null, and AddLocal skips them.
                    foreach (string file in files.Where(File.Exists))
                        AddLocal(ImageFromBytes(File.ReadAllBytes(file)), Path.GetFileName(file));
                    return;
                }
                string html = DragText(e.Data, DataFormats.Html);
                if (html != null)
                {
                    // Takes the first img src and the SourceURL header line of the HTML drag
                    // format.
                    string source = Regex.Match(html, "<img[^>]+src\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase).Groups[1].Value;
                    string page = Regex.Match(html, "^SourceURL:(\\S+)", RegexOptions.Multiline).Groups[1].Value;
                    if (source.Length > 0)
                    {
                        // A relative src such as /a.png is resolved against the source page, so it
                        // gains that page's scheme and host.
                        if (page.Length > 0 && Uri.TryCreate(new Uri(page), WebUtility.HtmlDecode(source), out Uri absolute)) source = absolute.AbsoluteUri;
                        AddAddress(WebUtility.HtmlDecode(source), page.Length > 0 ? page : null);
                        return;
                    }
                }
                string link = DragText(e.Data, "UniformResourceLocatorW") ?? DragText(e.Data, DataFormats.UnicodeText);
                if (link != null && link.Trim().StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first line of a multi-line link text is used.
                    AddAddress(link.Trim().Split('\n')[0].Trim());
                    return;
                }
                if (e.Data.GetData(DataFormats.Bitmap) is BitmapSource bitmap)
                    AddLocal(bitmap, SpannerLanguage.Image);
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        static string DragText(IDataObject data, string format)
        {
            if (!data.GetDataPresent(format)) return null;
            var raw = data.GetData(format);
            if (raw is string text) return text;
            if (raw is MemoryStream stream)
            {
                byte[] bytes = stream.ToArray();
                // The HTML format is read as UTF-8 and other formats as UTF-16, with trailing null
                // characters trimmed.
                return (format == DataFormats.Html ? Encoding.UTF8 : Encoding.Unicode).GetString(bytes).TrimEnd('\0');
            }
            return null;
        }

        static BitmapSource ImageFromBytes(byte[] bytes)
        {
            try
            {
                // OnLoad caching reads the whole stream during EndInit, and freezing lets the
                // image be used from other threads; any decode error returns null.
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch { return null; }
        }

        /// <summary>
        /// Falls back to the given text when it is not an absolute URI.
        /// </summary>
        static string SiteOf(string address) => Uri.TryCreate(address, UriKind.Absolute, out Uri uri) ? uri.Host : address;
    }
}
