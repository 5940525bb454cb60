using Microsoft.Win32;
using System;
using System.Windows;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Data;
using System.Text.Json;
using System.Windows.Documents;
using Microsoft.Graph;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for SalesDataInterface.xaml
    /// </summary>
    public partial class SalesDataInterface : Window
    {
        public ObservableCollection<Tuple<string, List<string>>> MatchOutlets { get; set; }

        private void ComboBox_MatchOutlets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox)
                {
                    ComboBox ctl = sender as ComboBox;
                    if (ctl.DataContext is Tuple<string, List<string>>)
                    {
                        Tuple<string, List<string>> tpl = ctl.DataContext as Tuple<string, List<string>>;
                        if (tpl.Item2.Count > 0 && ctl.SelectedValue is string && tpl.Item2[0] != (string)ctl.SelectedValue)
                        {
                            tpl.Item2[0] = (string)ctl.SelectedValue;
                            CheckOutletMatchDuplicates(tpl);
                            RefreshIcons(tpl);
                        }
                    }
                    NotifyPropertyChanged("JellyMatchProductVisibility");
                }

            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void CheckOutletMatchDuplicates(Tuple<string, List<string>> tpl)
        {
            try
            {
                foreach (Tuple<string, List<string>> fnTpl in MatchOutlets.Where((fn) => { return fn != tpl && fn.Item2.Count > 0 && fn.Item2[0] == tpl.Item2[0]; }))
                {
                    DependencyObject obj = ItemsControl_MatchOutlets.ItemContainerGenerator.ContainerFromItem(fnTpl);
                    if (VisualTreeHelper.GetChildrenCount(obj) > 0)
                    {
                        DependencyObject child = VisualTreeHelper.GetChild(obj, 0);
                        if (child is StackPanel)
                        {
                            ComboBox outletMatchCombo = (child as StackPanel).Children.OfType<ComboBox>().FirstOrDefault();
                            if (outletMatchCombo != null && fnTpl.Item2.Count > 0)
                            {
                                fnTpl.Item2[0] = string.Empty;
                                outletMatchCombo.SelectedIndex = -1;
                                outletMatchCombo.Text = string.Empty;
                            }
                        }
                    }
                    RefreshIcons(fnTpl);
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void ComboBox_MatchOutlets_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ComboBox)
                {
                    ComboBox ctl = sender as ComboBox;
                    if (ctl.DataContext is Tuple<string, List<string>>)
                    {
                        Tuple<string, List<string>> tpl = ctl.DataContext as Tuple<string, List<string>>;
                        if (tpl.Item2.Count > 0 && ctl.Text != tpl.Item2[0])
                        {
                            tpl.Item2[0] = ctl.Text;
                            if (!string.IsNullOrEmpty(ctl.Text))
                            {
                                CheckOutletMatchDuplicates(tpl);
                            }
                            RefreshIcons(tpl);
                        }
                    }
                    NotifyPropertyChanged("JellyMatchProductVisibility");
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void RefreshIcons(Tuple<string, List<string>> tpl)
        {
            try
            {
                DependencyObject obj = ItemsControl_MatchOutlets.ItemContainerGenerator.ContainerFromItem(tpl);
                if (obj != null && VisualTreeHelper.GetChildrenCount(obj) > 0)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(obj, 0);
                    if (child is StackPanel)
                    {
                        foreach (object childObj in (child as StackPanel).Children)
                        {
                            if (childObj is TextBlock)
                            {
                                MultiBindingExpression mbe = BindingOperations.GetMultiBindingExpression(childObj as TextBlock, FrameworkElement.TagProperty);
                                if (mbe != null)
                                {
                                    mbe.UpdateTarget();
                                }
                                BindingExpression bex = (childObj as TextBlock).GetBindingExpression(FrameworkElement.TagProperty);
                                if (bex != null)
                                {
                                    bex.UpdateTarget();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void JellyButton_MatchOutlets_MouseEnter(object sender, MouseEventArgs e)
        {
            NotifyPropertyChanged("JellyMatchProductVisibility");
        }

        private void JellyButton_AddOutletMatches_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (Tuple<string, List<string>> fnTpl in MatchOutlets)
                {
                    if (fnTpl.Item2.Count > 0)
                    {
                        if (fnTpl.Item2[0].Length == 0)
                        {
                            fnTpl.Item2[0] = fnTpl.Item1;
                        }
                    }
                }
                ItemsControl_MatchOutlets.Items.Refresh();
                NotifyPropertyChanged("JellyMatchProductVisibility");
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void JellyButton_ClearOutletMatches_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (Tuple<string, List<string>> fnTpl in MatchOutlets)
                {
                    if (fnTpl.Item2.Count > 0)
                    {
                        fnTpl.Item2[0] = string.Empty;
                    }
                }
                ItemsControl_MatchOutlets.Items.Refresh();
                NotifyPropertyChanged("JellyMatchProductVisibility");
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        Tuple<int, string>[] spannerProductsFilter;

        private void CollectionViewSource_DocumentProducts_Filter(object sender, FilterEventArgs e)
        {
        }

        private void CollectionViewSource_ProductMatches_Filter(object sender, FilterEventArgs e)
        {
            try
            {
                e.Accepted = (spannerProductsFilter.Length == 0 || spannerProductsFilter.All((tpl) => { return e.Item is MatchObj && (e.Item as MatchObj).Product != null && (e.Item as MatchObj).Product.Classifications[tpl.Item1] == tpl.Item2; })) && (positionsFilterIndex == 0 || (positionsFilterIndex == 1 && e.Item is MatchObj && (e.Item as MatchObj).Product != null && (e.Item as MatchObj).Product.OnSelectedPlanogram));
            }
            catch
            {
                e.Accepted = true;
            }
        }

        private string[] importProductsNameCriteria;

        private string importProductsIDCriteria;

        private string[] spannerProductsNameCriteria;
        private string spannerProductsIDCriteria;

        private int excelSalesDataIndex;

        private void CollectionViewSource_ImportedProducts_Filter(object sender, FilterEventArgs e)
        {
            try
            {
                e.Accepted = (importProductsNameCriteria.Length == 0 || importProductsNameCriteria.All(fn => e.Item is ImportProductObj && (e.Item as ImportProductObj).Name.IndexOf(fn, StringComparison.OrdinalIgnoreCase) > -1)) && (importProductsIDCriteria.Length == 0 || (e.Item is ImportProductObj && (e.Item as ImportProductObj).ID.IndexOf(importProductsIDCriteria, StringComparison.OrdinalIgnoreCase) > -1)) && (double.IsNaN(excelSalesDataMin) || (e.Item is ImportProductObj && (e.Item as ImportProductObj).Sales[excelSalesDataIndex] > excelSalesDataMin)) && (double.IsNaN(excelSalesDataMax) || (e.Item is ImportProductObj && (e.Item as ImportProductObj).Sales[excelSalesDataIndex] < excelSalesDataMax));
            }
            catch
            {
                e.Accepted = true;
            }
        }

        private void ComboBox_SpannerProductsFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox)
                {
                    ComboBox ctl = sender as ComboBox;
                    if (ctl.Tag is string)
                    {
                        switch ((string)ctl.Tag)
                        {
                            case "Class1":
                                ComboBox_SpannerProductsFilterSelection1.SelectedIndex = -1;
                                ComboBox_SpannerProductsFilterSelection1.ItemsSource = Doc.Products.Select((fn) => { return fn.Classifications[ComboBox_SpannerProductsFilter1.SelectedIndex]; }).Distinct().OrderBy((s) => { return s; }).ToList();
                                (ComboBox_SpannerProductsFilterSelection1.ItemsSource as List<string>).Insert(0, string.Empty);
                                break;
                            case "Class2":
                                ComboBox_SpannerProductsFilterSelection2.SelectedIndex = -1;
                                ComboBox_SpannerProductsFilterSelection2.ItemsSource = Doc.Products.Select((fn) => { return fn.Classifications[ComboBox_SpannerProductsFilter2.SelectedIndex]; }).Distinct().OrderBy((s) => { return s; }).ToList();
                                (ComboBox_SpannerProductsFilterSelection2.ItemsSource as List<string>).Insert(0, string.Empty);
                                break;
                        }
                    }
                    CalculateSpannerProductsFilter();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void CalculateSpannerProductsFilter()
        {
            try
            {
                List<Tuple<int, string>> tpls = new List<Tuple<int, string>>();
                if (ComboBox_SpannerProductsFilter1.SelectedIndex > -1 && ComboBox_SpannerProductsFilterSelection1.SelectedItem != null && ComboBox_SpannerProductsFilterSelection1.SelectedItem is string && !string.IsNullOrEmpty((string)ComboBox_SpannerProductsFilterSelection1.SelectedItem))
                {
                    tpls.Add(new Tuple<int, string>(ComboBox_SpannerProductsFilter1.SelectedIndex, (string)ComboBox_SpannerProductsFilterSelection1.SelectedItem));
                }
                if (ComboBox_SpannerProductsFilter2.SelectedIndex > -1 && ComboBox_SpannerProductsFilterSelection2.SelectedItem != null && ComboBox_SpannerProductsFilterSelection2.SelectedItem is string && !string.IsNullOrEmpty((string)ComboBox_SpannerProductsFilterSelection2.SelectedItem))
                {
                    tpls.Add(new Tuple<int, string>(ComboBox_SpannerProductsFilter2.SelectedIndex, (string)ComboBox_SpannerProductsFilterSelection2.SelectedItem));
                }
                spannerProductsFilter = tpls.ToArray();
                object obj = Resources["ProductMatches"];
                if (obj != null && obj is CollectionViewSource)
                {
                    CollectionViewSource cvs = obj as CollectionViewSource;
                    if (cvs.View != null)
                    {
                        cvs.View.Refresh();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void Button_ImportProductNameDrop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    object cvsObj = Resources["ImportedProducts"];
                    Button ctl = sender as Button;
                    if (ctl.Parent is StackPanel && cvsObj is CollectionViewSource && ctl.DataContext is MatchObj)
                    {
                        CollectionViewSource cvs = cvsObj as CollectionViewSource;
                        StackPanel stack = ctl.Parent as StackPanel;
                        MatchObj mtch = ctl.DataContext as MatchObj;
                        TextBox nameTextBox = stack.Children.OfType<TextBox>().FirstOrDefault((fn) => { return fn.Tag != null && fn.Tag is string && (string)fn.Tag == "ImportProductName"; });
                        if (nameTextBox != null)
                        {
                            if (importProductsIDCriteria.Length > 0)
                            {
                                importProductsIDCriteria = string.Empty;
                            }
                            if (string.Join(" ", importProductsNameCriteria) != nameTextBox.Text)
                            {
                                importProductsNameCriteria = nameTextBox.Text.Split(" ");
                                if (cvs.View != null)
                                {
                                    cvs.View.Refresh();
                                }
                            }
                        }
                        TextBox idTextBox = stack.Children.OfType<TextBox>().FirstOrDefault((fn) => { return fn.Tag != null && fn.Tag is string && (string)fn.Tag == "ImportProductID"; });
                        if (idTextBox != null)
                        {
                            Popup_ProductNameDrop.PlacementTarget = idTextBox;
                            Popup_ProductNameDrop.Tag = mtch;
                            Popup_ProductNameDrop.IsOpen = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void TextBox_ImportProductName_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (sender is TextBox && (sender as TextBox).DataContext is MatchObj)
                {
                    TextBox ctl = sender as TextBox;
                    MatchObj mtch = ctl.DataContext as MatchObj;
                    if (ctl.Parent is StackPanel)
                    {
                        if ((ctl.Text.Where((c) => { return c != ' '; }).Count() > 1) || e.Changes.Any((ch) => { return ch.RemovedLength > 0; }) && ctl.Text.Any((c) => { return c != ' '; }))
                        {
                            StackPanel stack = ctl.Parent as StackPanel;
                            if (stack.Tag != null && stack.Tag is string && (stack.Tag as string).StartsWith("Del"))
                            {
                                if ((string)stack.Tag == "Delete")
                                {
                                    stack.Tag = "Del";
                                }
                                else
                                {
                                    stack.Tag = null;
                                }
                            }
                            else
                            {
                                if (mtch.ImportProduct == null || mtch.ImportProduct.Name != ctl.Text)
                                {
                                    if (importProductsIDCriteria.Length > 0)
                                    {
                                        importProductsIDCriteria = string.Empty;
                                    }

                                    if (string.Join(" ", importProductsNameCriteria) != ctl.Text)
                                    {
                                        importProductsNameCriteria = ctl.Text.Split(" ");
                                        object cvsObj = Resources["ImportedProducts"];
                                        if (cvsObj is CollectionViewSource && (cvsObj as CollectionViewSource).View != null)
                                        {
                                            (cvsObj as CollectionViewSource).View.Refresh();
                                        }
                                    }
                                    TextBox idTextBox = stack.Children.OfType<TextBox>().FirstOrDefault((fn) => { return fn.Tag != null && fn.Tag is string && (string)fn.Tag == "ImportProductID"; });
                                    if (idTextBox != null)
                                    {
                                        Popup_ProductNameDrop.PlacementTarget = idTextBox;
                                        Popup_ProductNameDrop.Tag = mtch;
                                        Popup_ProductNameDrop.IsOpen = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            Popup_ProductNameDrop.IsOpen = false;
                        }
                    }
                    else
                    {
                        Popup_ProductNameDrop.IsOpen = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void Button_NewMatch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button ctl = sender as Button;
                    if ((Popup_ProductNameDrop.IsOpen && Popup_ProductNameDrop.Tag is MatchObj) || (Popup_GuessImportDrop.IsOpen && Popup_GuessImportDrop.Tag is MatchObj) || (Popup_SpannerProductDrop.IsOpen && Popup_SpannerProductDrop.Tag is MatchObj) || (Popup_GuessSpannerProductDrop.IsOpen && Popup_GuessSpannerProductDrop.Tag is MatchObj))
                    {
                        MatchObj mtch = Popup_ProductNameDrop.IsOpen ? (MatchObj)Popup_ProductNameDrop.Tag : Popup_GuessImportDrop.IsOpen ? (MatchObj)Popup_GuessImportDrop.Tag : Popup_GuessSpannerProductDrop.IsOpen ? (MatchObj)Popup_GuessSpannerProductDrop.Tag : (MatchObj)Popup_SpannerProductDrop.Tag;
                        if (ctl.DataContext is ImportProductObj)
                        {
                            ImportProductObj dataImp = ctl.DataContext as ImportProductObj;
                            mtch.ImportProduct = dataImp;
                            dataImp.AmMatched = true;

                            if (Popup_ProductNameDrop.IsOpen)
                            {
                                Popup_ProductNameDrop.IsOpen = false;
                            }
                            if (Popup_GuessImportDrop.IsOpen)
                            {
                                Popup_GuessImportDrop.IsOpen = false;
                            }
                        }
                        else if (ctl.DataContext is MatchObj)
                        {
                            MatchObj dataMatch = ctl.DataContext as MatchObj;
                            if (dataMatch.Product != null)
                            {
                                mtch.Product = dataMatch.Product;
                                dataMatch.AmMatched = true;

                                if (Popup_SpannerProductDrop.IsOpen)
                                {
                                    Popup_SpannerProductDrop.IsOpen = false;
                                }
                                if (Popup_GuessSpannerProductDrop.IsOpen)
                                {
                                    Popup_GuessSpannerProductDrop.IsOpen = false;
                                }
                            }

                            if (ProductMatches.Any((fn) => { return fn != mtch && fn.Product == dataMatch.Product; }))
                            {
                                ProductMatches.Where((fn) => { return fn != mtch && fn.Product == dataMatch.Product; }).ToList().ForEach((fn) => { fn.Product = null; });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void Button_DeleteMatch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button ctl = sender as Button;
                    if (ctl.DataContext is MatchObj && ctl.Parent is StackPanel)
                    {
                        (ctl.Parent as StackPanel).Tag = "Delete";
                        MatchObj mtch = ctl.DataContext as MatchObj;
                        if (DataInterface.MatchToSpanner)
                        {
                            ImportProductObj ipo = mtch.ImportProduct;
                            mtch.ImportProduct = null;
                            ipo.AmMatched = ProductMatches.Any((fn) => { return fn.ImportProduct == ipo; });
                            importProductsIDCriteria = string.Empty;
                            importProductsNameCriteria = new string[0];
                            object cvsObj = Resources["ImportedProducts"];
                            if (cvsObj is CollectionViewSource && (cvsObj as CollectionViewSource).View != null)
                            {
                                (cvsObj as CollectionViewSource).View.Refresh();
                            }
                        }
                        else
                        {
                            ProductObj po = mtch.Product;
                            mtch.Product = null;
                            MatchObj foundObj = SpannerProductsMatch.FirstOrDefault((fn) => { return fn.Product == po; });
                            if (foundObj != null)
                            {
                                foundObj.AmMatched = ProductMatches.Any((fn) => { return fn.Product == po; });

                            }
                            spannerProductsIDCriteria = string.Empty;
                            spannerProductsNameCriteria = new string[0];
                            object cvsObj = Resources["SpannerProducts"];
                            if (cvsObj is CollectionViewSource && (cvsObj as CollectionViewSource).View != null)
                            {
                                (cvsObj as CollectionViewSource).View.Refresh();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void Button_ImportProductIDDrop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    object cvsObj = Resources["ImportedProducts"];
                    Button ctl = sender as Button;
                    if (ctl.Parent is StackPanel && cvsObj is CollectionViewSource && ctl.DataContext is MatchObj)
                    {
                        MatchObj mtch = ctl.DataContext as MatchObj;
                        CollectionViewSource cvs = cvsObj as CollectionViewSource;
                        StackPanel stack = ctl.Parent as StackPanel;
                        TextBox idTextBox = stack.Children.OfType<TextBox>().FirstOrDefault((fn) => { return fn.Tag != null && fn.Tag is string && (string)fn.Tag == "ImportProductID"; });
                        if (idTextBox != null)
                        {
                            if (importProductsNameCriteria.Length != 0)
                            {
                                importProductsNameCriteria = new string[0];
                            }
                            if (importProductsIDCriteria != idTextBox.Text)
                            {
                                importProductsIDCriteria = idTextBox.Text;
                                if (cvs.View != null)
                                {
                                    cvs.View.Refresh();
                                }
                            }
                            Popup_ProductNameDrop.PlacementTarget = idTextBox;
                            Popup_ProductNameDrop.Tag = mtch;
                            Popup_ProductNameDrop.IsOpen = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }




        private int positionsFilterIndex;

        public Visibility JellyMatchProductVisibility
        {
            get
            {
#if DEBUG
                return Visibility.Visible;
#endif
                return MatchOutlets.Any((fn) => { return string.IsNullOrEmpty(fn.Item1) && fn.Item2.Count > 0 && !string.IsNullOrEmpty(fn.Item2[0]); }) ? Visibility.Visible : Visibility.Hidden;
            }
        }

        private double excelSalesDataMin;

        private double excelSalesDataMax;
    }
}
