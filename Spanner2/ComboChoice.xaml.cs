using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Spanner2
{
    /// <summary>
    /// A small dialog that asks the user to pick one of a list of options. ChoiceMade holds the pick (or, set
    /// before ShowDialog, the option that starts selected), and ComboBox_Choice.SelectedIndex its place in Options.
    /// </summary>
    public partial class ComboChoice : Window
    {
        public List<string> Options { get; }

        private string choiceMade;

        public string ChoiceMade
        {
            get => choiceMade;
            set
            {
                choiceMade = value;
                int i = Options.IndexOf(value);
                if (ComboBox_Choice.SelectedIndex != i) ComboBox_Choice.SelectedIndex = i;
            }
        }

        public ComboChoice(string prompt, List<string> options)
        {
            InitializeComponent();
            Options = options ?? new List<string>();
            Title = prompt;
            TextBlock_Prompt.Text = prompt;
            ComboBox_Choice.ItemsSource = Options;
            if (Options.Count > 0) ComboBox_Choice.SelectedIndex = 0;
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this && Application.Current.MainWindow.IsLoaded) Owner = Application.Current.MainWindow;
        }

        private void ComboBox_Choice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            choiceMade = ComboBox_Choice.SelectedIndex > -1 ? Options[ComboBox_Choice.SelectedIndex] : null;
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            if (ComboBox_Choice.SelectedIndex < 0) return;
            DialogResult = true;
        }
    }
}
