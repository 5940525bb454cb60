/*
 * A modal dialog for editing a TableColumnObj, with the window itself as DataContext so the XAML
 * can bind to the column and the title. Each header text box writes its text back into the
 * column's ColumnHeaders at its own position as the user types. The green tick closes with
 * DialogResult true, while the red cross or Escape closes with false.
 */
using System.Reflection.Emit;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Spanner2
{
    public partial class EditTableColumn : Window
    {
        /// <summary>
        /// Holds the caller's own object, so header edits land in it directly.
        /// </summary>
        public TableColumnObj EdittedColumn { get; set; }
        public string EditTableColumnTitle { get; set; }

        public EditTableColumn(TableColumnObj edittedColumn)
        {
            InitializeComponent();
            EdittedColumn = edittedColumn;
            DataContext = this;
        }

        // Allow window drag from anywhere
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove needs the left button held down, which is true here, so a press anywhere on
            // the window drags it.
            DragMove();
        }

        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DialogResult = false;
                Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void TextBox_Header_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (sender is TextBox tb)
                {
                    // The box's visual parent should be the ContentPresenter generated for its
                    // item, so the container's index is the header's position; editing the third
                    // box gives index 2 and replaces ColumnHeaders[2].
                    DependencyObject parent = VisualTreeHelper.GetParent(tb);

                    if (parent is ContentPresenter cp)
                    {
                        int index =
                            ItemsControl_Header.ItemContainerGenerator.IndexFromContainer(cp);

                        // -1 means the parent is not one of ItemsControl_Header's containers, so
                        // nothing is written.
                        if (index != -1)
                        {
                            EdittedColumn.ColumnHeaders[index] = tb.Text;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Escape)
                {
                    DialogResult = false;
                    Close();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }


    }
}
