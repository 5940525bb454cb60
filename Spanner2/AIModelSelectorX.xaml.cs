/*
 * Shows the supplied model configurations for picking. Clicking one passes its Index and Model to
 * AIObjects.ChangeModelIndex and closes the window; an error in that call also closes it.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace Spanner2
{
    public partial class AIModelSelectorX : Window
    {
        /// <summary>
        /// Filled once from the constructor's list; each button's DataContext is expected to be one
        /// of these entries.
        /// </summary>
        public ObservableCollection<AiDataTransferModels.BasicModelConfig> Options { get; } = [];

        public AIModelSelectorX(List<AiDataTransferModels.BasicModelConfig> options)
        {
            InitializeComponent();

            options.ForEach(o => Options.Add(o));
        }

        private async void JellyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButton btn)
                    if (btn.DataContext is AiDataTransferModels.BasicModelConfig bmc)
                    {
                        await AIObjects.ChangeModelIndex(bmc.Index, bmc.Model);

                        this.Close();
                    }
            }
            catch
            {
                Close();
            }
        }

        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
