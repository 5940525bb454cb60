using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace Spanner2
{
  /// <summary>
  /// Interaction logic for ChangeProductForAllPositions.xaml
  /// </summary>
  public partial class ChangeProductForAllPositions : Window
  {
    // to be filled with similar products
    //
    public ObservableCollection<Tuple<ProductObj, double>> ProductSwaps { get; set; }

    // the product to be changed
    //
    public ProductObj ToChange { get; set; }

    /// <summary>
    /// Words of the filter box, split on single spaces with empty pieces dropped. An empty array
    /// means every product passes the filter.
    /// </summary>
    private string[] filterParts;

    // the product to change to
    //
    public ProductObj changeTo;

    // constructor: by product
    //
    public ChangeProductForAllPositions(ProductObj product)
    {
      InitializeComponent();

      // set the product to change
      //
      ToChange = product;

      // create the possible change products visible on this screen
      //
      ProductSwaps = new ObservableCollection<Tuple<ProductObj, double>>();

      // Start with no filter words so the first filter pass accepts every row before anything is
      // typed.
      filterParts = new string[] { };

      // go through all products with dimensions, compare by similar description
      // and add item to ProductSwaps with 0-100% match
      //
      foreach (ProductObj pr in product.Doc.Products.Where(pr => pr.HasDimensions && pr != product))
        ProductSwaps.Add(new Tuple<ProductObj, double>(pr, 100.0 * SpannerFunctions.SimilarDescriptionsScore(product.Name, pr.Name)));

      // this window itself the datacontext
      //
      this.DataContext = this;
    }

    // allow window to be moved
    //
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonDown(e);

      this.DragMove();
    }

    // red cross: cancel
    //
    private void RedCross_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // result: cancel
        //
        this.DialogResult = false;

        Close();
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    // filter products as user types filter words in the filter box
    //
    private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
    {
      // if no filter words entered then all accepted
      //
      if (filterParts.Length == 0)
        e.Accepted = true;
      else
      {
        Tuple<ProductObj, double> tpl = (Tuple<ProductObj, double>)e.Item;
        
        // Every word must match at least one of name, UPC or ID, case-insensitively in the current
        // culture. So "red 330" keeps a product named "Red Cola" whose UPC contains "330", and
        // drops one that matches only "red".
        e.Accepted = (tpl != null && filterParts.All(s => tpl.Item1.Name.Contains(s, StringComparison.CurrentCultureIgnoreCase)
          || tpl.Item1.UPC.Contains(s, StringComparison.CurrentCultureIgnoreCase)
          || tpl.Item1.ID.Contains(s, StringComparison.CurrentCultureIgnoreCase)));
      }
    }

    // double clicking a grid line is the same as selecting that product
    //
    private void Grid_Select_MouseDown(object sender, MouseButtonEventArgs e)
    {
      try
      {
        if (e.ClickCount > 1)
        {
          if (sender is Grid grd)
          {
            if (grd.DataContext is Tuple<ProductObj, double> tpl)
            {
              // The chosen product is handed back through changeTo. The caller should read it only
              // after a true dialog result.
              changeTo = tpl.Item1;

              this.DialogResult = true;

              Close();
            }
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    // choose this product to replace overridden one
    //
    private void JellyButton_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is JellyButton jb)
        {
          if (jb.DataContext is Tuple<ProductObj, double> tpl)
          {
            changeTo = tpl.Item1;

            this.DialogResult = true;

            Close();
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    // double click on column heading triggers a sort (if header can be detected)
    //
    private void StackPanel_Sort_MouseDown(object sender, MouseButtonEventArgs e)
    {
      try
      {
        if (e.ClickCount > 1)
        {
          // Only a double click landing directly on a TextBlock whose Tag holds a property name
          // can sort. Clicks on padding or other elements do nothing.
          if ((e.OriginalSource as TextBlock) is TextBlock tb)
          {
            if (tb.Tag is string header)
            {
              object? o = Resources["CollectionViewSource_Products"];

              if (o != null)
              {
                if ((o as CollectionViewSource) is CollectionViewSource cvs)
                {
                  // if there is one sort description that ties to the clicked header then invert the sort direction
                  // other wise clear the sorts and create one against this header with ascending sort
                  //
                  if (cvs.SortDescriptions.Count == 1)
                  {
                    // Read the current sort before clearing, because its name and direction decide
                    // the new one.
                    SortDescription sd = cvs.SortDescriptions.First();

                    cvs.SortDescriptions.Clear();

                    if (sd.PropertyName == header)
                    {
                      if (sd.Direction == ListSortDirection.Ascending)
                        cvs.SortDescriptions.Add(new SortDescription(header, ListSortDirection.Descending));
                      else
                        cvs.SortDescriptions.Add(new SortDescription(header, ListSortDirection.Ascending));
                    }
                    else
                      cvs.SortDescriptions.Add(new SortDescription(header, ListSortDirection.Ascending));
                  }
                  else
                  {
                    cvs.SortDescriptions.Clear();
                    cvs.SortDescriptions.Add(new SortDescription(header, ListSortDirection.Ascending));
                  }

                  // Refresh the view so the new sort is applied.
                  if (cvs.View is not null)
                    cvs.View.Refresh();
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

    // a text change affects the filter
    //
    private void TextBox_Filter_TextChanged(object sender, TextChangedEventArgs e)
    {
      try
      {
        if ((sender as TextBox) is TextBox tb)
        {
          // Splitting on " " leaves empty entries for repeated spaces; dropping them keeps an
          // empty word from matching every row.
          filterParts = tb.Text.Split(" ").Where(s => s.Length > 0).ToArray();

          object? o = Resources["CollectionViewSource_Products"];

          if (o != null)
          {
            if ((o as CollectionViewSource) is CollectionViewSource cvs)
            {
              // The filter reads filterParts only when the view is refreshed, so the refresh is
              // what applies the new words.
              if (cvs.View is not null)
                cvs.View.Refresh();
            }
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }
  }
}
