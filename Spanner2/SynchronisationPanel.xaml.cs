/*
 * Shows one grid row per path pair and copies files between the two paths, either one row at a
 * time on a button click or for all rows in order. When Auto is set, all rows run automatically
 * after the window first renders. SyncItem sends "Folder..." modes to SyncFolder and "File..."
 * modes to SyncFile, which picks one-way FileCopy or newest-wins FileLatest. SyncFolder builds a
 * list of source and destination paths and hands it to SyncFiles, which copies them while showing
 * a progress bar and a cancel button in the row. All status text goes through SyncItemMessage, and
 * the shared stopMe flag carries a cancel from the row button to the copy loop and to SyncAll.
 */
using FFMpegCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Spanner2
{
  public partial class SynchronisationPanel : Window
  {
    /// <summary>
    /// Cancel request set by a row's cancel button. SyncFiles checks it after each copied file and
    /// SyncAll checks it before each item; SyncAll and the per-row click handler clear it
    /// afterwards.
    /// </summary>
    private bool stopMe;
    private bool stopAll;
		/// <summary>
		/// True only while SyncItem runs. RedCross_Click reads it to choose between closing the
		/// window and setting stopAll.
		/// </summary>
		private bool amSync;

    /// <summary>
    /// When true, PopulateGrid adds no per-row buttons, Window_ContentRendered starts SyncAll, and
    /// SyncAll closes the window when it finishes.
    /// </summary>
    public bool Auto { get; set; } = false;  // Start automatically
    /// <summary>
    /// Each entry holds the first path in String1, the second path in String2 and a mode in
    /// String3. A row's grid index equals its index in this list, which every method uses to find
    /// the entry and that row's controls.
    /// </summary>
    public List<StringStringStringObj> Sync { get; set; }
    public SynchronisationPanel(bool auto, List<StringStringStringObj> sync)
    {
      InitializeComponent();
      try {
        if (SystemParameters.PrimaryScreenWidth > 1000) {
          // The window is widened only on screens wider than 1000 pixels, leaving 200 pixels
          // spare; narrower screens keep the XAML width.
          Width = SystemParameters.PrimaryScreenWidth - 200;
        }
        Auto = auto;
        Sync = sync;
        // 36 pixels per row plus 100, capped at 500: 3 entries give 208, while 12 entries would
        // give 532 and are capped. A null list throws here and is passed to ProcessError.
        Height = Math.Min(500, 100 + sync.Count * 36);
        DataContext = this;
        stopMe = false;
        stopAll = false;
        amSync = false;
        PopulateGrid();
      } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }

    private void PopulateGrid()
    {
      int indx = 0;
      foreach (StringStringStringObj sync in Sync)
      {
        // Columns: 0 holds the first path, right-aligned toward the arrow; 1 the arrow; 2 the
        // second path; 3 the sync button, later shared by the progress bar and status text; 4 the
        // cancel button during a folder copy.
        Grid_Sync.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(36) });
        //1st Directory/File
        TextBlock tx = new()
        {
          Text = sync.String1,
          TextWrapping = TextWrapping.Wrap,
          VerticalAlignment = VerticalAlignment.Center,
          TextAlignment = TextAlignment.Right,
          LineHeight = 12,
          LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
          FontSize = 11,
          Margin = new Thickness(0, 0, 5, 0)
        };
        Grid.SetRow(tx, indx);
        Grid_Sync.Children.Add(tx);
        // 2nd Directory/File
        tx = new TextBlock()
        {
          Text = sync.String2,
          TextWrapping = TextWrapping.Wrap,
          VerticalAlignment = VerticalAlignment.Center,
          Margin = new Thickness(2, 0, 0, 0),
          LineHeight = 12,
          LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
          FontSize = 11
        };
        Grid.SetRow(tx, indx);
        Grid.SetColumn(tx, 2);
        Grid_Sync.Children.Add(tx);
        // Arrow
        System.Windows.Shapes.Path pth = new()
        {
          Stroke = Brushes.Black,
          VerticalAlignment = VerticalAlignment.Center,
          StrokeThickness = 1
        };
        // Both modes that can copy in either direction get a double arrow; every other mode gets a
        // single arrow from the first path to the second.
        if ((sync.String3 == "FolderSync") || (sync.String3 == "FileLatest")) {
          pth.Data = Geometry.Parse(@"M0,6 L16,6 L12,2 M16,10 L0,10 L4,14");
        } else {
          pth.Data = Geometry.Parse(@"M0,8 L16,8 L12,4 M16,8 L12,12");
        }
        Grid.SetRow(pth, indx);
        Grid.SetColumn(pth, 1);
        Grid_Sync.Children.Add(pth);
        // Check box for tick/cross
        if (!Auto) {
          // The Tag holds the row index so the click handler and SyncItem can find the entry and
          // later remove this button.
          JellyButton jbSave = new()
          {
            Tag = indx,
            ButtonText = SpannerLanguage.Synchronise,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
          };
          Grid.SetRow(jbSave, indx);
          Grid.SetColumn(jbSave, 3);
          jbSave.Click += JellyButton_SyncItem_Click;
          Grid_Sync.Children.Add(jbSave);
        }
        indx++;
      }
    }

    private void Button_CancelSync_Click(object sender, RoutedEventArgs e)
    {
      try {
        if (sender is Button) {
          // Only raises the flag; the loop in SyncFiles stops after the file it is currently
          // copying.
          stopMe = true;
        }
      } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }

    private void JellyButton_SyncItem_Click(object sender, RoutedEventArgs e)
    {
      try {
        if (sender is JellyButton) {
          JellyButton jb = (JellyButton)sender;
          if ((jb.Tag != null) && (jb.Tag is int)) {
            int index = (int)jb.Tag;
            SyncItem(index);
            // Cleared after the item so that cancelling this row does not stop the next sync that
            // is started.
            stopMe = false;
          }
        }
      } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }

    public void SyncAll()
    {
      for (int i=0; i<Sync.Count; i++) {
        // A cancel during SyncFiles leaves stopMe set, so it ends the whole run here, not just the
        // current item.
        if (stopMe) {
          stopMe = false;
          break;
        }
        SyncItem(i);
      }
      stopMe = false;
      if (Auto) {
        Close();
      }
    }

    private void SyncFolder(int indx)
    {
      StringStringStringObj sync = Sync[indx];
      try {
        // A missing side is created first, so the comparison below treats it as empty and copies
        // every file from the other side. When both are missing, the error is shown and the Exists
        // check below skips the rest.
        bool dir1Exists = Directory.Exists(sync.String1);
        bool dir2Exists = Directory.Exists(sync.String2);
        if (dir2Exists && !dir1Exists) { // Copy from 2 to 1
          Directory.CreateDirectory(sync.String1);
        }
        if (dir1Exists && !dir2Exists) { // Copy from 1 to 2
          Directory.CreateDirectory(sync.String2);
        }
        else if (!dir1Exists && !dir2Exists) {
          SyncItemMessage(indx, SpannerLanguage.Directory + " " + SpannerLanguage.Error);
        }
        if (Directory.Exists(sync.String1) && Directory.Exists(sync.String2))
        {
          DirectoryInfo dir1 = new(sync.String1);
          DirectoryInfo dir2 = new(sync.String2);
          // GetFiles lists only files directly inside each folder, so subfolders are neither
          // compared nor copied.
          FileInfo[] Files1 = dir1.GetFiles();
          FileInfo[] Files2 = dir2.GetFiles();
          // Pair each file in dir1 with its namesake in dir2, if any
          List<(FileInfo f1, FileInfo f2)> wx1 = Files1.GroupJoin(Files2,
            f1 => f1.Name,
            f2 => f2.Name,
            (f1, f2) => (f1: f1, f2: f2.FirstOrDefault())
            ).ToList();
          // Pair each file in dir2 with its namesake in dir1, if any
          List<(FileInfo f1, FileInfo f2)> wx2 = Files2.GroupJoin(Files1,
            f2 => f2.Name,
            f1 => f1.Name,
            (f2, f1) => (f1: f1.FirstOrDefault(), f2: f2)
            ).ToList();
          // Each entry holds a source path in String1 and a destination path in String2. The
          // pairing above matches file names with default, case-sensitive string equality.
          List<StringStringObj> copyFiles;
          // One way only: a dir1 file is copied when dir2 lacks it or when the write times differ
          // in either direction, so an older dir1 file also replaces a newer dir2 file. Files
          // found only in dir2 are left alone.
          if (sync.String3 == "FolderCopy") {  // Copy all always
            copyFiles = wx1.Where(fn => (fn.f2 == null) || (fn.f1.LastWriteTime != fn.f2.LastWriteTime))
              .Select(fn => new StringStringObj(fn.f1.FullName, fn.f2 == null ? dir2.FullName + "\\" + fn.f1.Name : fn.f2.FullName))
              .ToList<StringStringObj>();
          }
          else { // FolderSync
            // Copy newer files from dir1 to dir2 or dir2 to dir1
            var wx3 = wx1.Where(fn => (fn.f2 != null) && (fn.f1.LastWriteTime != fn.f2.LastWriteTime))
              .Select(fn => (fn.f1.LastWriteTime > fn.f2.LastWriteTime) ?
                new StringStringObj(fn.f1.FullName, fn.f2.FullName) :
                new StringStringObj(fn.f2.FullName, fn.f1.FullName)
              );
            //wx3.f1 > wx3.f2 so dir1 to dir2... f1 < f2 dir2 to dir1
            var w1 = wx1.Where(fn => fn.f2 == null)
              .Select(fn => new StringStringObj(fn.f1.FullName, dir2.FullName + "\\" + fn.f1.Name));
            // Include any files from dir2 not in dir1
            var w2 = wx2.Where(fn => fn.f1 == null)
              .Select(fn => new StringStringObj(fn.f2.FullName, dir1.FullName + "\\" + fn.f2.Name));
            // Every mode other than FolderCopy lands here. Example: a.txt written at 10:00 in dir1
            // and 09:00 in dir2 goes from dir1 to dir2, and b.txt, present only in dir2, goes to
            // dir1. Files with equal write times are skipped.
            copyFiles = [.. wx3];
            copyFiles.AddRange(w1);
            copyFiles.AddRange(w2);
          }
          if (copyFiles.Count > 0) {
            SyncFiles(indx, copyFiles);
          }
          else {
            // Reached only when nothing needs copying. An empty dir1 gets the "no files" wording;
            // otherwise the zero-count wording is shown.
            if (Files1.Length == 0) {
              SyncItemMessage(indx, SpannerLanguage.No + " " + SpannerLanguage.Files + " " +
                SpannerLanguage.to + " " + SpannerLanguage.Synchronise);
            }
            else {
              SyncItemMessage(indx, SpannerLanguage.Synchronisation + " " + SpannerLanguage.Files +
                " " + SpannerLanguage.Count + "= 0");
            }
          }
        }
      }
      catch {
        // Any exception, including a failed copy inside SyncFiles, ends the folder's work and
        // replaces the row text with the error message.
        SyncItemMessage(indx, SpannerLanguage.Error);
      }
    }

    private void SyncFiles(int indx, List<StringStringObj> copyFiles)
    {
      // set up the progress bar
      ProgressBar progressBar = new()
      {
        Minimum = 0,
        Maximum = copyFiles.Count,
        Value = 0,
      };
      Grid.SetColumn(progressBar, 3);
      Grid.SetRow(progressBar, indx);
      Grid_Sync.Children.Add(progressBar);
      // Cancel Button
      Button b = new Button()
      {
        Content = new System.Windows.Shapes.Path()
        {
          Data = Geometry.Parse("M0,0 L8,8 M8,0 L0,8"),
          Stroke = Brushes.Red,
          StrokeThickness = 2,
          Margin = new Thickness(2)
        },
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center
      };
      Grid.SetRow(b, indx);
      Grid.SetColumn(b, 4);
      b.Click += Button_CancelSync_Click;
      Grid_Sync.Children.Add(b);
      // Update values and the progress bar
      int step = Math.Max(1, copyFiles.Count / 50);
      int copied = 0;
      foreach (StringStringObj copy in copyFiles)
      {
        // Existing destination files are overwritten.
        File.Copy(copy.String1, copy.String2, true);
        if (++copied % step == 0)
        {
          SyncItemMessage(indx, copied + " " + SpannerLanguage.Files +
            " " + SpannerLanguage.Copied + " " + SpannerLanguage.of +
            " " + copyFiles.Count);

#pragma warning disable CS8602 // Dereference of a possibly null reference.
          // Invoking at Background priority from the UI thread waits until higher-priority work
          // such as rendering and input has been handled. This lets the bar redraw and the cancel
          // button be clicked during this otherwise synchronous loop.
          progressBar.Dispatcher.Invoke(() =>
          {
            progressBar.Value = copied;
          }, System.Windows.Threading.DispatcherPriority.Background);
#pragma warning restore CS8602 // Dereference of a possibly null reference.

        }
        // Checked after the copy, so the file in progress always completes before a cancel takes
        // effect.
        if (stopMe) break;
      }
      // The final count is shown here because the throttled updates can skip the last files.
      SyncItemMessage(indx, copied + " " + SpannerLanguage.Files +
        " " + SpannerLanguage.Copied + " " + SpannerLanguage.of +
        " " + copyFiles.Count);
      // A cancelled run keeps its partly filled progress bar in the row, while a completed run
      // removes it; the cancel button is removed either way.
      if (!stopMe) Grid_Sync.Children.Remove(progressBar);
      Grid_Sync.Children.Remove(b);
    }

    private void SyncFile(int indx)
    {
      StringStringStringObj sync = Sync[indx];
      // If type is FileLatest, need to check dates
      if (sync.String3.EndsWith("Latest"))
      {
        // Modes are matched by suffix here but by the Folder/File prefix in SyncItem. A mode that
        // matches neither suffix does nothing.
        FileLatest(indx);
        return;
      }
      // If type is FileCopy just do a copy
      if (sync.String3.EndsWith("Copy"))
      {
        FileCopy(indx);
        return;
      }
    }

    private void FileCopy(int indx)
    {
      StringStringStringObj sync = Sync[indx];
      try {
        // Copies one way, from the first path to the second, creating the second path's folder if
        // needed. A missing source only produces a message.
        if (File.Exists(sync.String1)) {
          string? path = System.IO.Path.GetDirectoryName(sync.String2);
          if (!Directory.Exists(path)) {
            Directory.CreateDirectory(path!);
          }
          File.Copy(sync.String1, sync.String2, true);
          SyncItemMessage(indx, sync.String1 + " " +
            SpannerLanguage.Copied + " " + SpannerLanguage.to + " " + sync.String2);
        }
        else
        {
          SyncItemMessage(indx, sync.String1 + " " +
            SpannerLanguage.Not + " " + SpannerLanguage.Found);
        }
      }
      catch {
        SyncItemMessage(indx, SpannerLanguage.Error);
      }
    }


    private void SyncItemMessage(int indx, string msg)
    {
      TextBlock textBlock;
      // Only the message blocks created below carry an int Tag, so this finds the row's status
      // text. Each row keeps a single block, and every new message replaces its text.
      if (Grid_Sync.Children.OfType<TextBlock>().Any(tb => (tb.Tag != null) && 
        (tb.Tag is int) && ((int)tb.Tag == indx)))
      {
        textBlock = Grid_Sync.Children.OfType<TextBlock>().First(tb => (tb.Tag != null) && 
          (tb.Tag is int) && ((int)tb.Tag == indx));
      }
      else
      {
        textBlock = new TextBlock()
        {
          Tag = indx,
          VerticalAlignment = VerticalAlignment.Center,
          Margin = new Thickness(10, 0, 0, 0)
        };
        Grid.SetColumn(textBlock, 3);
        Grid.SetRow(textBlock, indx);
        Grid_Sync.Children.Add(textBlock);
      }
      // Uses the same Background-priority Invoke as SyncFiles, so the new text can render before
      // the caller's copying continues.
      textBlock.Dispatcher.Invoke(() =>
      {
        textBlock.Text = msg;
      }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void FileLatest(int indx)
    {
      StringStringStringObj sync = Sync[indx];
			try {
				bool file1Exists = File.Exists(sync.String1);
				bool file2Exists = File.Exists(sync.String2);
				// Newest wins: the file with the later LastWriteTime overwrites the other, and
				// equal times copy nothing. When only one file exists, it is copied to the other
				// path, and that folder is created if needed.
				if (file1Exists && file2Exists) {
					FileInfo file1 = new(sync.String1);
					FileInfo file2 = new(sync.String2);
					if (file1.LastWriteTime > file2.LastWriteTime) {
						File.Copy(sync.String1, sync.String2, true);
						SyncItemMessage(indx, sync.String1 + " " +
							SpannerLanguage.Copied + " " + SpannerLanguage.to + " " + sync.String2);
					}
					else if (file1.LastWriteTime < file2.LastWriteTime) {
						File.Copy(sync.String2, sync.String1, true);
						SyncItemMessage(indx, sync.String2 + " " +
							SpannerLanguage.Copied + " " + SpannerLanguage.to + " " + sync.String1);
					}
					else {
						SyncItemMessage(indx, sync.String1 + " = " + sync.String2);
					}
				}
				else if (file1Exists) {
					string? path = System.IO.Path.GetDirectoryName(sync.String2);
					// Destination directory may not exist
					if (!Directory.Exists(path)) { 
						Directory.CreateDirectory(path!);
					}
					File.Copy(sync.String1, sync.String2, true);
					SyncItemMessage(indx, sync.String1 + " " +
						SpannerLanguage.Copied + " " + SpannerLanguage.to + " " + sync.String2);
				}
				else if (file2Exists) {
					string? path = System.IO.Path.GetDirectoryName(sync.String1);
					// Destination directory may not exist
					if (!Directory.Exists(path)) { 
						Directory.CreateDirectory(path!);
					}
					File.Copy(sync.String2, sync.String1, true);
					SyncItemMessage(indx, sync.String2 + " " +
						SpannerLanguage.Copied + " " + SpannerLanguage.to + " " + sync.String1);
				}
				else {
					SyncItemMessage(indx, SpannerLanguage.No + " " + SpannerLanguage.Files);
				}
			}
			catch {
				SyncItemMessage(indx, SpannerLanguage.Error);
			}
		}

    private void SyncItem(int indx)
    {
      // Set for the whole item so that RedCross_Click does not close the window mid-copy.
      amSync = true;
      StringStringStringObj sync = Sync[indx];
      if (sync.String3.StartsWith("Folder")) {
        SyncFolder(indx);
      }
      else if (sync.String3.StartsWith("File")) {
        SyncFile(indx);
      }
      // Remove button
      JellyButton jb = Grid_Sync.Children.OfType<JellyButton>().FirstOrDefault(jb =>
				(jb.Tag != null) && (jb.Tag is int) && ((int)jb.Tag == indx));
      // The row's button is removed after any sync attempt, successful or not, so each row can be
      // synced by hand only once. In Auto mode no such button exists.
      if (jb != null) {
        Grid_Sync.Children.Remove(jb);
      }
			amSync = false;
    }


    private void RedCross_Click(object sender, RoutedEventArgs e)
    {
      try {
        // While SyncItem is running, the window stays open and only stopAll is set.
        if (amSync) {
          stopAll = true;
        }
        else {
          Close();
        }
      } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }

    private void JellyButton_SyncAll_Click(object sender, RoutedEventArgs e)
    {
      try {
        SyncAll();
      } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }

    private void Window_ContentRendered(object sender, EventArgs e)
    {
      try {
        if (Auto) {
          // Queued at Background priority so the first rendered frame is on screen before SyncAll
          // starts copying. SyncAll then closes the window because Auto is set.
          System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(() =>
          {
            SyncAll();
          }, System.Windows.Threading.DispatcherPriority.Background);
        }
      } catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }

  }
}
