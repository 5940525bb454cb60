/*
 * Edits the application's image search methods on a working copy and writes them back only when
 * the green tick is pressed. Each method has a folder, a file key and an orientation. The red
 * cross closes the window and discards the edits. While the user types, folder boxes are collected
 * and checked at idle time, turning green or pink depending on whether the folder exists. Rows can
 * be added with defaults, moved up or down, or deleted. Every handler sends exceptions to the
 * application's error handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Spanner2
{
    public partial class ImageSearchMethodsX : Window
    {
        private AppObj SpannerApp { get; set; }

        public ObservableCollection<ImageSearchMethodObj> ImageSearchMethods { get; set; }

        private List<TextBox> folderBoxes;

        /// <summary>
        /// Each method is copied into a new object, so edits made here do not touch the
        /// application's list until SaveMethods runs.
        /// </summary>
        public ImageSearchMethodsX(AppObj spannerApp)
        {
            this.InitializeComponent();
            SpannerApp = spannerApp;
            ImageSearchMethods = new ObservableCollection<ImageSearchMethodObj>();
            foreach (ImageSearchMethodObj obj in spannerApp.ImageSearchMethods)
            {
                ImageSearchMethods.Add(new ImageSearchMethodObj()
                {
                    Folder = obj.Folder,
                    FileKey = obj.FileKey,
                    Orientation = obj.Orientation
                });
            }
            // Holds text boxes changed since the last idle check.
            folderBoxes = new List<TextBox>();
            DataContext = this;
        }

        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Replaces both the live list and the settings collection, keeping only methods with a
        /// non-empty folder. Each one is stored as "Folder|FileKey|Orientation"; for example, the
        /// default row becomes "C:\Spanner|UPC|-side".
        /// </summary>
        private void SaveMethods()
        {
            SpannerApp.ImageSearchMethods.Clear();
            Spanner2.Properties.Settings.Default.ImageSearchMethods.Clear();
            foreach (ImageSearchMethodObj fn in ImageSearchMethods.Where(fn => !String.IsNullOrEmpty(fn.Folder)))
            {
                SpannerApp.ImageSearchMethods.Add(new ImageSearchMethodObj()
                {
                    Folder = fn.Folder,
                    FileKey = fn.FileKey,
                    Orientation = fn.Orientation
                });
                Spanner2.Properties.Settings.Default.ImageSearchMethods.Add($"{fn.Folder}|{fn.FileKey}|{fn.Orientation}");
            }
        }

        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveMethods();
                this.Close();
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        private void Button_AddMethod_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ImageSearchMethods.Add(new ImageSearchMethodObj()
                {
                    Folder = "C:\\Spanner",
                    FileKey = "UPC",
                    Orientation = "-side"
                });
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
        
        /// <summary>
        /// Every keystroke queues the box and schedules a check. The first check to run handles all
        /// queued boxes and clears the list, so later callbacks find it empty and return.
        /// </summary>
        private void TextBox_Folder_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                TextBox? tb = sender as TextBox;
                if (tb != null)
                {
                    folderBoxes.Add(tb);
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CheckTextBoxFolders(); 
                    }), DispatcherPriority.SystemIdle);
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Distinct means a box typed into several times is tested only once per batch.
        /// </summary>
        private void CheckTextBoxFolders()
        {
            try
            {
                if (folderBoxes.Count > 0)
                {
                    List<TextBox> folders = folderBoxes.Distinct().ToList();
                    folderBoxes.Clear();
                    foreach (TextBox folder in folders)
                    {
                        ImageSearchMethodObj? ism = folder.DataContext as ImageSearchMethodObj;
                        if(ism != null)
                        {
                            // Trailing wildcard characters are stripped before the existence test,
                            // so a ParsedFolder of "C:\Spanner\*" is checked as "C:\Spanner\".
                            folder.Background = Directory.Exists(ism.ParsedFolder.TrimEnd('*', '?')) ? Brushes.PaleGreen : Brushes.MistyRose;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// The button's Tag picks the action ("up", "down" or "delete"), and its DataContext is the
        /// row; any other tag does nothing.
        /// </summary>
        private void Button_MoveMethod_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button? button = sender as Button;
                if (button != null)
                {
                    string? action = button.Tag as string;

                    if (action != null)
                    {
                        ImageSearchMethodObj? ism = button.DataContext as ImageSearchMethodObj;

                        if (ism != null)
                        {
                            int index = ImageSearchMethods.IndexOf(ism);
                            if (index > -1)
                            {
                                switch (action)
                                {
                                    case "up":
                                        // The first row cannot move up. For example, index 2 is
                                        // removed and reinserted at 1.
                                        if (index > 0)
                                        {
                                            ImageSearchMethods.Remove(ism);
                                            ImageSearchMethods.Insert(index - 1, ism);
                                        }
                                        break;
                                    case "down":
                                        // The last row cannot move down. Index 0 of 3 is removed,
                                        // leaving 2 items, then inserted at 1, which places it
                                        // after its old neighbour.
                                        if (index < (ImageSearchMethods.Count - 1))
                                        {
                                            ImageSearchMethods.Remove(ism);
                                            ImageSearchMethods.Insert(index + 1, ism);
                                        }
                                        break;
                                    case "delete":
                                        ImageSearchMethods.Remove(ism);
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp.ProcessError(ex);
            }
        }
    }
}
