/*
 * Opens the single suggestions window, or reuses the one already open, and forwards a product and
 * its candidates to the control inside it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Spanner2
{
    public partial class ProductImageSuggestionsWindow : Window
    {
        public ProductImageSuggestionsWindow()
        {
            InitializeComponent();
        }

        public static (ProductImageSuggestion item, List<Task> loads) Suggest(ProductObj product, IEnumerable<ImageCandidate> candidates, string pack, string face)
        {
            var window = Application.Current.Windows.OfType<ProductImageSuggestionsWindow>().FirstOrDefault();
            if (window == null)
            {
                // A new window is owned by the active visible window other than AiChatX, else by
                // the last visible ProductEditor, else by the main window; the owner is set only
                // when it is visible.
                var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible && w is not AiChatX)
                    ?? (Window) Application.Current.Windows.OfType<ProductEditor>().LastOrDefault(w => w.IsVisible)
                    ?? MainWindow.SharedApp.Main;
                window = new ProductImageSuggestionsWindow();
                if (owner != null && owner.IsVisible) window.Owner = owner;
                window.Show();
            }
            // A minimized window is restored and then activated, so the added product is brought
            // into view.
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            var added = window.Suggestions.Add(product, candidates ?? Enumerable.Empty<ImageCandidate>(), pack, face);
            window.Activate();
            return added;
        }
    }
}
