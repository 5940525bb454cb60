/*
 * Shows a list of image error rows and lets the user either copy them to the clipboard as
 * tab-separated text or delete the affected files through the owning main window. The window is
 * its own DataContext, so XAML bindings read ErrorDetails directly. The delete step gathers paths
 * from the rows and from errorFiles, then hands them to the application object after the UI has
 * updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Spanner2
{
    public partial class ImageErrors : Window
    {
        /// <summary>
        /// Each tuple is one row, in the clipboard column order File, ID, UPC, Name and error
        /// count; Item1 is the file path used when deleting.
        /// </summary>
        public List<Tuple<String, String, String, String, int>> ErrorDetails { get; set; }

        /// <summary>
        /// Additional file paths deleted together with the rows' files.
        /// </summary>
        public List<String> errorFiles;

        public ImageErrors()
        {
            InitializeComponent();
            DataContext = this;
        }

        private void JellyButton_CopyToClipborad_Click(object sender, RoutedEventArgs e)
        {
            // Builds a header line, then one line per tuple, joined with CRLF and with no trailing
            // newline; for example, two rows give three lines.
            Clipboard.SetText(SpannerLanguage.File + "\t" + SpannerLanguage.ID + "\t" + SpannerLanguage.UPC + "\t" + SpannerLanguage.Name + "\t" + SpannerLanguage.Error + " " + SpannerLanguage.Count + "\r\n" + String.Join("\r\n", ErrorDetails.Select(tpl => tpl.Item1 + "\t" + tpl.Item2 + "\t" + tpl.Item3 + "\t" + tpl.Item4 + "\t" + tpl.Item5.ToString())));
        }

        private void JellyButton_DeleteFiles_Click(object sender, RoutedEventArgs e)
        {
            // Deletion needs the owner to be the main window with a loaded application object;
            // otherwise the click does nothing.
            if ((Owner as MainWindow) is MainWindow MW && MW.SpannerApp != null)
            {
                JellyButton? b = sender as JellyButton;
                if (b != null)
                {
                    List<String> imgErrorFiles = ErrorDetails.Select(tpl => tpl.Item1).ToList();
                    // Paths are appended without removing duplicates, so a file in both sources is
                    // passed twice.
                    imgErrorFiles.AddRange(errorFiles);
                    // Hiding the button and showing the message first, then queuing the delete at
                    // ApplicationIdle, lets WPF render the message before the work runs on this
                    // same UI thread.
                    b.Visibility = Visibility.Collapsed;
                    this.TextBlock_DeleteMessage.Visibility = Visibility.Visible;
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                    {
                        MW.SpannerApp.DeleteFiles(imgErrorFiles);
                    }), DispatcherPriority.ApplicationIdle);
                }
            }
        }
    }
}
