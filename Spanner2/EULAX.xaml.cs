using System.IO;
using System.Windows;
using System.Windows.Documents;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for EULAX.xaml
    /// </summary>
    public partial class EULAX : Window
    {
        public EULAX()
        {
            InitializeComponent();

            try
            {
                // Load embedded RTF using an explicit pack URI and WPF Resource helpers.
                var resourceInfo = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Spanner Licence Agreement.rtf", UriKind.Absolute));

                var doc = new FlowDocument();
                // Disposing the stream after Load is fine because the text has been copied into
                // the document.
                using (Stream stream = resourceInfo.Stream)
                {
                    TextRange range = new TextRange(
                        doc.ContentStart,
                        doc.ContentEnd
                    );
                    range.Load(stream, DataFormats.Rtf);
                }

                RtfViewer.Document = doc;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void JellyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Record user has accepted the Licence Agreement - the reason why we're here
                MainWindow.SharedApp.SetEULA();

                // User has accepted the terms
                DialogResult = true;    // Closes the window
                // The acceptance is recorded before closing, so a failure in SetEULA keeps the
                // window open.
                Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
