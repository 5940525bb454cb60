/*
 * Finds the document's products that a product library lacks or that were edited since they were
 * read from it, lets the user choose which libraries each one goes to, and sends them.
 * ExportNewEdited builds one tuple per product: the product, whether it is new, whether it is
 * edited, an include check box, and one library check per entry of SharedApp.ProductLibraries in
 * that order. It then shows the window modally and exports per library. The window is its own data
 * context. MultiLibIndex and the check box and header handlers keep the per-line library checks
 * consistent, and DimensionsIndex drives the view filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Collections.ObjectModel;

namespace Spanner2
{
  /// <summary>
  /// Interaction logic for ChangesToProductLibrary.xaml
  /// </summary>
  public partial class ChangesToProductLibrary : Window
  {
    /// <summary>
    /// Backing field for DimensionsIndex: 0 shows every line, any other value shows only products
    /// with dimensions. Setting it does not refresh the view; ComboBox_SelectionChanged does that.
    /// </summary>
    private int dimensionsIndex;
    /// <summary>
    /// Backing field for MultiLibIndex: 0 is single-library mode, where a line may keep at most one
    /// library checked.
    /// </summary>
    private int multiLibIndex;

    // which library is the default to be checked on
    //
    public int defaultLibraryIndex;

    // the products whose changes this window is dealing with
    //
    public ObservableCollection<Tuple<ProductObj, bool, bool, BoolStringObj, List<BoolStringObj>>> Exports { get; set; }

    /// <summary>
    /// Names of the libraries that are not update-only, used as the column headers. Item5 keeps
    /// update-only entries as nameless placeholders, so the handlers map a header back by name
    /// through ProductLibraries rather than by its position here.
    /// </summary>
    public List<string> Libraries { get; set; }

    public int DimensionsIndex
    {
      get
      {
        return dimensionsIndex;
      }
      set
      {
        dimensionsIndex = value;
      }
    }

    // if multi library options has changed then do the expected to the library checks
    //
    public int MultiLibIndex
    {
      get
      {
        return multiLibIndex;
      }
      set
      {
        multiLibIndex = value;

        // Entering single-library mode trims every line that has more than one check down to one.
        // The product's own library wins if it is checked, then the default library if it is
        // checked, otherwise the first checked entry.
        if (multiLibIndex == 0)
        {
          foreach (var exp in Exports)
          {
            // Lines with zero or one library checked already obey the rule and are left as they
            // are.
            if (exp.Item5.Where(i5 => i5.Check).Count() > 1)
            {
              if (!string.IsNullOrEmpty(exp.Item1.library) && MainWindow.SharedApp.ProductLibraries.Any(l => l.Name == exp.Item1.library))
              {
                // The position in ProductLibraries of the first library with the product's library
                // name; this lines up with the Item5 positions.
                int libIndex = MainWindow.SharedApp.ProductLibraries.IndexOf(MainWindow.SharedApp.ProductLibraries.First(l => l.Name == exp.Item1.library));

                // Range check, because Item5 may be shorter than the library list.
                if (libIndex >= 0 && libIndex < exp.Item5.Count && exp.Item5[libIndex].Check)
                {
                  for (int i = 0; i < exp.Item5.Count; i++)
                    if (i != libIndex)
                      exp.Item5[i].Check = false;
                }
                else
                {
                  // Keep the first checked entry. For example, checks [false, true, true] give
                  // ifound = 1 and end as [false, true, false]. With more than one check, ifound
                  // is never left at -1.
                  int ifound = -1;

                  for (int i = 0; i < exp.Item5.Count; i++)
                    if (exp.Item5[i].Check)
                    {
                      ifound = i;
                      break;
                    }

                  for (int i = 0; i < exp.Item5.Count; i++)
                    if (i != ifound)
                      exp.Item5[i].Check = false;
                }
              }
              else
              {
                // The product has no known library, so the default library from the dialog's
                // caller is preferred when it is set.
                if (defaultLibraryIndex > -1)
                {
                  if (defaultLibraryIndex >= 0 && defaultLibraryIndex < exp.Item5.Count && exp.Item5[defaultLibraryIndex].Check)
                  {
                    for (int i = 0; i < exp.Item5.Count; i++)
                      if (i != defaultLibraryIndex)
                        exp.Item5[i].Check = false;
                  }
                  else
                  {
                    int ifound = -1;

                    for (int i = 0; i < exp.Item5.Count; i++)
                      if (exp.Item5[i].Check)
                      {
                        ifound = i;
                        break;
                      }

                    for (int i = 0; i < exp.Item5.Count; i++)
                      if (i != ifound)
                        exp.Item5[i].Check = false;
                  }
                }
                else
                {
                  // No default either (-1): fall back to the first checked entry.
                  int ifound = -1;

                  for (int i = 0; i < exp.Item5.Count; i++)
                    if (exp.Item5[i].Check)
                    {
                      ifound = i;
                      break;
                    }

                  for (int i = 0; i < exp.Item5.Count; i++)
                    if (i != ifound)
                      exp.Item5[i].Check = false;
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Lists the document's products that the library lacks or that were edited since they were
    /// read, lets the user choose the libraries each goes to, and sends them; the count sent.
    /// </summary>
    public static int ExportNewEdited(DocumentObj doc, ProductLibraryInterfaceObj library)
    {
      // A snapshot whose order defines the Item5 positions and the index of the export loop below.
      List<ProductLibraryInterfaceObj> libraries = MainWindow.SharedApp.ProductLibraries.ToList();
      int libraryIndex = libraries.IndexOf(library);
      // Key values already in the library's product table. If there is no key column the set is
      // empty, so every product counts as new.
      System.Data.DataTable table = library.ProductTable();
      int keyColumn = library.KeyColumnIndex(table);
      string keyCode = library.KeyCode();
      HashSet<string> keys = keyColumn < 0 ? new HashSet<string>() : table.Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToString(r[keyColumn])).Where(k => !string.IsNullOrEmpty(k)).ToHashSet();
      // Edited means an "Edit" entry whose time (Item3) is later than the time the product was
      // read from the library.
      HashSet<ProductObj> edited = doc.productEdits.Where(pe => pe.Item2 == "Edit" && pe.Item3 > pe.Item1.libraryTime).Select(pe => pe.Item1).ToHashSet();

      var exports = new ObservableCollection<Tuple<ProductObj, bool, bool, BoolStringObj, List<BoolStringObj>>>();
      foreach (ProductObj pr in doc.Products)
      {
        // A product is new when its key value is not found in the library's table.
        bool isNew = !keys.Contains(library.KeyCodeValue(pr, keyCode));
        bool isEdited = edited.Contains(pr);
        if (isNew || isEdited)
        {
          // The include box starts checked. The label says "(new)" whenever the product is new,
          // even if it was also edited.
          exports.Add(new Tuple<ProductObj, bool, bool, BoolStringObj, List<BoolStringObj>>(pr, isNew, isEdited,
            new BoolStringObj(true, pr.ID + " " + pr.Name + (isNew ? " (new)" : " (edited)")),
            // An update-only library keeps its place (Item5 follows SharedApp.ProductLibraries) with no name, so the view hides it as the header leaves it out.
            libraries.Select((lib, i) => lib.CustomCommands.Any(cc => cc.Equals("Update Only", StringComparison.OrdinalIgnoreCase)) ? new BoolStringObj(false, null) : new BoolStringObj(i == libraryIndex, lib.Name)).ToList()));
        }
      }
      // Nothing to send: no dialog is shown and 0 is returned.
      if (exports.Count == 0) return 0;

      // The default is the library being exported to; IndexOf gives -1 if it is not in the list.
      ChangesToProductLibrary dialog = new ChangesToProductLibrary(exports) { defaultLibraryIndex = libraryIndex, Owner = Application.Current.MainWindow };
      // Cancelling or closing the window sends nothing and returns 0.
      if (dialog.ShowDialog() != true) return 0;

      int sent = 0;
      // One export call per library, with the products whose include box and that library's box
      // are both checked. A product checked for two libraries is counted in both returned totals.
      // A library with nothing chosen still gets a call, with an empty list.
      for (int i = 0; i < libraries.Count; i++)
      {
        // Count > i skips lines whose Item5 does not reach this library.
        List<ProductObj> products = exports.Where(ex => ex.Item4.Check && ex.Item5.Count > i && ex.Item5[i].Check).Select(ex => ex.Item1).ToList();
        sent += doc.ProductLibraryExportProducts(libraries[i], products);
      }
      return sent;
    }

    public ChangesToProductLibrary(ObservableCollection<Tuple<ProductObj, bool, bool, BoolStringObj, List<BoolStringObj>>> exports)
    {
      InitializeComponent();

      Exports = exports;

      // exclude the update-only libraries
      //
      Libraries = MainWindow.SharedApp.ProductLibraries.Where(lib => !lib.CustomCommands.Any(cc => cc.Equals("Update Only", StringComparison.OrdinalIgnoreCase)))
        .Select(lib => lib.Name).ToList();

      // Start with all lines shown.
      dimensionsIndex = 0;

      // width of the library choice panel relative to number of libs
      //
      ColumnDefinition_Libraries.Width = new GridLength(Math.Max(100, Libraries.Count * 20));

      // this window itself the datacontext
      //
      this.DataContext = this;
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

    // green tick: uppdate products
    //
    private void GreenTick_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        this.DialogResult = true;

        Close();
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    // a different option has been chosen in the dimensions mode, so refresh the collection view
    //
    private void ComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
      try
      {
        // The lines are shown through the "Exports" view, which filters them.
        object? o = Resources["Exports"];

        if (o != null)
        {
          if ((o as CollectionViewSource) is CollectionViewSource cvs)
          {
            if (cvs.View is not null)
              cvs.View.Refresh();
          }
        }
      }
      catch (Exception ex)
      {
        MainWindow.SharedApp.ProcessError(ex);
      }
    }

    // check all lines with product libraries heading
    //
    private void Button_LibraryHeader_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is Button btn)
        {
          if (btn.DataContext is string libName)
          {
            if (MainWindow.SharedApp.ProductLibraries.Any(pl => pl.Name == libName))
            {
              int libIndex = MainWindow.SharedApp.ProductLibraries.IndexOf(MainWindow.SharedApp.ProductLibraries.First(pl => pl.Name == libName));

              // The library's position comes from ProductLibraries by name, which matches Item5.
              // In single-library mode the clicked library becomes the only check on every line;
              // in the other mode it is added to the existing checks.
              if (multiLibIndex == 0)
              {
                foreach (var exp in Exports)
                  for (int i = 0; i < exp.Item5.Count; i++)
                    exp.Item5[i].Check = (i == libIndex);
              }
              else
              {
                foreach (var exp in Exports)
                  exp.Item5[libIndex].Check = true;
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

    // filter the result depending on whether the line has dimensions or not
    //
    private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
    {
      // With DimensionsIndex non-zero, lines for products without dimensions are hidden.
      e.Accepted = (dimensionsIndex == 0 || ((Tuple<ProductObj, bool, bool, BoolStringObj, List<BoolStringObj>>)e.Item).Item1.HasDimensions);
    }

    // check on mode is checking on all lines
    //
    private void CheckBox_LibraryChoice_Checked(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is CheckBox cb)
        {
          if (cb.DataContext is BoolStringObj bs)
          {
            // Finds the line whose Item5 holds this very check object, so that its sibling checks
            // can be changed.
            var owningTuple = Exports.FirstOrDefault(exp => exp.Item5.Contains(bs));

            if (owningTuple != null)
            {
              // In single-library mode, checking a box clears every other check on the same line,
              // like a radio group. In the other mode several checks may stay.
              if (multiLibIndex == 0)
              {
                // make sure there is only one checked library radiobox, and that it is this one
                //
                if (e.RoutedEvent.Name == "Checked")
                  owningTuple.Item5.Where(i5 => i5 != bs && i5.Check).ToList().ForEach(i5 => i5.Check = false);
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

    // if a line is now visible then it means a change has been initiated on the underlying product, so present
    // changes as tool tip
    //
    private void ToolTip_Edit_Opened(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is ToolTip tp)
        {
          if (tp.DataContext is Tuple<ProductObj, bool, bool, BoolStringObj, List<BoolStringObj>> export)
          {
            if ((tp.Content as ScrollViewer) is ScrollViewer sv)
            {
              if ((sv.Content as StackPanel) is StackPanel sp)
              {
                // Cleared first so that opening the tooltip again does not add the entries a
                // second time.
                sp.Children.Clear();

                // Lists each "Edit" entry for this product in the selected document as short date,
                // short time and its Item4 text.
                foreach (var edits in MainWindow.SharedApp.SelectedDocument.productEdits.Where(tpl => tpl.Item1 == export.Item1 && tpl.Item2 == "Edit"))
                {
                  sp.Children.Add(new TextBlock() { Text = edits.Item3.ToShortDateString() + " " + edits.Item3.ToShortTimeString() + ": " + edits.Item4 });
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

    /// <summary>
    /// Grows the dialog toward the owner's size while keeping its centre, but only when the owner
    /// is larger than 900 wide or 650 high.
    /// </summary>
    private void Window_ContentRendered(object sender, EventArgs e)
    {
      try
      {
        if (Owner != null)
        {
          if (Owner.Width > 900)
          {
            // The dialog grows to the owner's width less 100, and Left moves back by half the
            // growth. For example, owner 1200 and dialog 800 give a difference of 300, so the
            // width becomes 1100 and Left moves by 150.
            double difference = Owner.Width - Width - 100;

            Width += difference;
            Left -= difference / 2;
          }

          if (Owner.Height > 650)
          {
            // The same for height, leaving a 75 margin and moving Top by half the growth.
            double difference = Owner.Height - Height - 75;

            Height += difference;
            Top -= difference / 2;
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
