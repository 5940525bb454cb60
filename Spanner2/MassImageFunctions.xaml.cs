/*
 * A WPF window that batch-processes every file in an input folder and writes PNG results, under
 * the original file names, to an output folder. One batch makes near-white pixels at each image's
 * edges transparent, and can also trim them away. The other batch scales down any image whose
 * pixel area exceeds MaxPixels. Both batches run in the click handler on the UI thread and share
 * StopIt, which they clear at the start, re-check before each file, and set again when they
 * finish. The folder text boxes are checked after a short idle-priority delay, and the result is
 * shown as a file count or an error message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;

namespace Spanner2;

public partial class MassImageFunctions : Window, INotifyPropertyChanged
{



    /// <summary>
    /// True whenever no batch is running: the constructor, the end of each batch, both exception
    /// paths and the stop button all set it.
    /// </summary>
    private bool stopIt;
    private bool trim;
    /// <summary>
    /// A darkness percentage from 0 to 100: a pixel counts as blank when InTollerance finds it at
    /// or under this value.
    /// </summary>
    private double tollerance;
    /// <summary>
    /// The largest pixel area, width times height, that the scale batch leaves unchanged.
    /// </summary>
    private int maxPixels;


    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter can call this without
    /// arguments.
    /// </summary>
    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        if (PropertyChanged != null)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public bool StopIt
    {
        get
        {
            return stopIt;
        }
        set
        {
            stopIt = value;
            NotifyPropertyChanged();
        }
    }

    public bool Trim
    {
        get
        {
            return trim;
        }
        set
        {
            trim = value;
            NotifyPropertyChanged();
        }
    }
    public double Tollerance
    {
        get
        {
            return tollerance;
        }
        set
        {
            // A value outside 0 to 100 is ignored, but the notification is still raised, so a
            // bound control re-reads the value that was kept.
            if (value <= 100 && value >= 0)
            {
                tollerance = value;
            }
            NotifyPropertyChanged();
        }
    }
    public int MaxPixels
    {
        get
        {
            return maxPixels;
        }
        set
        {
            // The setter accepts 100 to 9,000,000, while the constructor clamps the saved setting
            // to at least 2,500.
            if (value >= 100 && value <= 9000000)
            {
                maxPixels = value;
            }
            NotifyPropertyChanged();
        }
    }

    public MassImageFunctions()
    {
        InitializeComponent();
        // The backing fields are set directly, so no change notifications are raised before
        // DataContext is assigned at the end.
        stopIt = true;
        trim = true;
        tollerance = 5;

        // The saved setting is clamped to 2,500 through 9,000,000; for example, a stored 1,000
        // becomes 2,500.
        maxPixels = Properties.Settings.Default.LargeImagePixels;
        if (maxPixels < 2500)
        {
            maxPixels = 2500;
        }
        if (maxPixels > 9000000)
        {
            maxPixels = 9000000;
        }

        DataContext = this;
    }





    /// <summary>
    /// Reads the text, waits 100 ms, and continues only if the text is unchanged. It then shows the
    /// folder's file count with "File" or "Files" chosen by the count, an error if the folder is
    /// missing or can't be read, or a no-folder message for empty text.
    /// </summary>
    private void TextBox_InputFolder_TextChanged()
    {
        string ti = TextBox_InputFolder.Text;
        System.Threading.Thread.Sleep(100);
        if (ti == TextBox_InputFolder.Text)
        {
            if (ti.Length > 0)
            {
                try
                {
                    if (System.IO.Directory.Exists(ti))
                    {
                        // Directory.GetFiles lists only the files directly in the folder, not its
                        // subfolders, and the batches process the same set.
                        String[] fls = System.IO.Directory.GetFiles(ti);
                        TextBlock_InputFolderMessage.Text = fls.Length.ToString() + " " + (fls.Length == 1 ? SpannerLanguage.File : SpannerLanguage.Files);
                    }
                    else
                    {
                        TextBlock_InputFolderMessage.Text = SpannerLanguage.Folder + " " + SpannerLanguage.Error;
                    }

                }
                catch
                {
                    TextBlock_InputFolderMessage.Text = SpannerLanguage.Folder + " " + SpannerLanguage.Error;
                }

            }
            else
            {
                TextBlock_InputFolderMessage.Text = SpannerLanguage.No + " " + SpannerLanguage.Folder + " " + SpannerLanguage.Specification;
            }
        }
    }

    private void TextBox_OutputFolder_TextChanged()
    {
        string t = TextBox_OutputFolder.Text;
        System.Threading.Thread.Sleep(100);
        if (t == TextBox_OutputFolder.Text)
        {
            if (t.Length > 0)
            {
                try
                {
                    if (System.IO.Directory.Exists(t))
                    {
                        String[] fls = System.IO.Directory.GetFiles(t);
                        TextBlock_OutputFolderMessage.Text = fls.Length.ToString() + " " + (fls.Length == 1 ? SpannerLanguage.File : SpannerLanguage.Files);
                    }
                    else
                    {
                        TextBlock_OutputFolderMessage.Text = SpannerLanguage.Folder + " " + SpannerLanguage.Error;
                    }
                }
                catch
                {
                    TextBlock_OutputFolderMessage.Text = SpannerLanguage.Folder + " " + SpannerLanguage.Error;
                }

            }
            else
            {
                TextBlock_OutputFolderMessage.Text = SpannerLanguage.No + " " + SpannerLanguage.Folder + " " + SpannerLanguage.Specification;
            }

        }
    }

    private void TextBox_InputFolder_TextChanged(object sender, TextChangedEventArgs e)
    {
        try
        {
            // The check is queued at ApplicationIdle priority, so it runs after pending input and
            // rendering work instead of inside the TextChanged event itself.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                TextBox_InputFolder_TextChanged();
            }), DispatcherPriority.ApplicationIdle);
        }
        catch
        {

        }
    }

    private void TextBox_OutputFolder_TextChanged(object sender, TextChangedEventArgs e)
    {
        try
        {
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                TextBox_OutputFolder_TextChanged();
            }), DispatcherPriority.ApplicationIdle);
        }
        catch
        {

        }
    }

    private void Button_StopIt_Click(object sender, RoutedEventArgs e)
    {
        StopIt = true;
    }


    private void JellyButton_CopyInOut_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Setting the output text raises its TextChanged event, so the output message is
            // refreshed as well.
            TextBox_OutputFolder.Text = TextBox_InputFolder.Text;
        }
        catch
        {

        }
    }

    /// <summary>
    /// Each channel divided by 7.65 gives up to 33.33, so the result is 0 for white (255,255,255)
    /// and 100 for black. With a tolerance of 5, (245,245,245) gives 3.92 and counts as blank,
    /// while (240,240,240) gives 5.88 and does not. Alpha is not read.
    /// </summary>
    private bool InTollerance(byte r, byte g, byte b)
    {
        return ((100 - (r / 7.65) - (g / 7.65) - (b / 7.65)) <= tollerance);
    }

    /// <summary>
    /// Scans inward from all four edges along every row and column, setting alpha to 0 on blank
    /// pixels until the first non-blank pixel. Blank areas enclosed by content, or reachable only
    /// around a corner, are kept.
    /// </summary>
    private void JellyButton_ClearWhiteSpace_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // If either folder is missing, or the input has no files, the handler returns without
            // any message.
            if (System.IO.Directory.Exists(TextBox_InputFolder.Text) && System.IO.Directory.Exists(TextBox_OutputFolder.Text))
            {
                String[] fls = System.IO.Directory.GetFiles(TextBox_InputFolder.Text);
                if (fls.Length > 0)
                {
                    StopIt = false;
                    ProgressBar_Progress.Maximum = fls.Length;
                    ProgressBar_Progress.Value = 0;
                    int INcount = 0;
                    int OUTcount = 0;
                    int prog = 0;
                    List<string> failedToRead = new List<string>();


                    foreach (string fl in fls)
                    {

                        if (StopIt)
                        {
                            break;
                        }
                        // A null result means the file could not be decoded, and its path is kept
                        // for the summary and the clipboard.
                        BitmapSource src = ImageFromFile(fl);

                        if (src != null)
                        {
                            INcount++;


                            bool changed = false;

                            // Converting to Bgra32 gives 4 bytes per pixel in B, G, R, A order,
                            // which the indexing below depends on. The conversion alone marks the
                            // image as changed, so it is rewritten.
                            if (src.Format != PixelFormats.Bgra32)
                            {
                                src = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
                                changed = true;
                            }


                            string theFile = System.IO.Path.GetFileName(fl);


                            // The output name is the input file name, even though SaveImage always
                            // writes PNG data. When both folders are the same, the input file is
                            // overwritten.
                            string outFilePath = TextBox_OutputFolder.Text + (TextBox_OutputFolder.Text.Last() == '\\' ? string.Empty : "\\") + theFile;

                            // An image 5 pixels or less in either dimension is neither changed nor
                            // copied.
                            if (src.PixelHeight > 5 && src.PixelWidth > 5)
                            {
                                int width = src.PixelWidth;
                                int height = src.PixelHeight;
                                // For 32-bit pixels this equals width times 4; for example, width
                                // 10 gives (320 + 31) / 32 = 10, and 10 times 4 = 40 bytes.
                                int stride = (width * 32 + 31) / 32 * 4;

                                byte[] Image = new byte[height * stride];

                                // Copy the pixels from the source image to the array
                                src.CopyPixels(Image, stride, 0);




                                // The first pass scans each row from the left and then from the
                                // right.
                                for (int row = 0; row < height; row++)
                                {
                                    int rowStart = row * stride;
                                    bool colStillBlank = true;
                                    int column = 0;
                                    // Stops at the first non-blank pixel or at the end of the row,
                                    // so column ends up as the number of pixels cleared from the
                                    // left.
                                    while (column < width && colStillBlank)
                                    {
                                        int pi = rowStart + column * 4;

                                        colStillBlank = InTollerance(Image[pi + 2], Image[pi + 1], Image[pi]);

                                        if (colStillBlank)
                                        {
                                            Image[pi + 3] = 0;
                                            column++;
                                        }
                                    }
                                    if (!changed && column > 0)
                                    {
                                        changed = true;
                                    }






                                    // If the whole row was blank, InTollerance ignores the alpha
                                    // already cleared, so this scan clears the same pixels again
                                    // and ends at -1.
                                    column = width - 1;
                                    colStillBlank = true;
                                    while (column >= 0 && colStillBlank)
                                    {
                                        int pi = rowStart + column * 4;
                                        colStillBlank = InTollerance(Image[pi + 2], Image[pi + 1], Image[pi]);

                                        if (colStillBlank)
                                        {
                                            Image[pi + 3] = 0;
                                            column--;
                                        }
                                    }

                                    // A column below width - 1 means at least one pixel was
                                    // cleared from the right.
                                    if (!changed && column < (width - 1))
                                    {
                                        changed = true;
                                    }

                                }


                                // The second pass works on the same buffer, column by column, from
                                // the top and then from the bottom.
                                for (int col = 0; col < width; col++)
                                {
                                    bool rowStillBlank = true;
                                    int row = 0;

                                    while (row < height && rowStillBlank)
                                    {
                                        int pi = row * stride + col * 4;
                                        rowStillBlank = InTollerance(Image[pi + 2], Image[pi + 1], Image[pi]);

                                        if (rowStillBlank)
                                        {
                                            Image[pi + 3] = 0;
                                            row++;
                                        }
                                    }
                                    if (!changed && row > 0)
                                    {
                                        changed = true;
                                    }





                                    row = height - 1;
                                    rowStillBlank = true;

                                    while (row >= 0 && rowStillBlank)
                                    {
                                        int pi = row * stride + col * 4;

                                        rowStillBlank = InTollerance(Image[pi + 2], Image[pi + 1], Image[pi]);
                                        if (rowStillBlank)
                                        {
                                            Image[pi + 3] = 0;
                                            row--;
                                        }
                                    }

                                    if (!changed && row < height - 1)
                                    {
                                        changed = true;
                                    }
                                }


                                // The bitmap is rebuilt from the edited buffer at 96 DPI, whatever
                                // DPI the source had.
                                if (changed)
                                {
                                    src = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, Image, stride);
                                    if (Trim)
                                    {
                                        // OUTcount is incremented before trimming, so an image is
                                        // counted even when the trim returns null and nothing is
                                        // saved because both folders are the same.
                                        OUTcount++;
                                        src = ImageManipulation.TrimBitmapSource(src);
                                        if (src != null)
                                        {
                                            SaveImage(src, outFilePath);
                                        }
                                        else if (TextBox_OutputFolder.Text != TextBox_InputFolder.Text)
                                        {
                                            //it was entiely blank to save the old one
                                            SaveImage(BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, Image, stride), outFilePath);
                                        }
                                    }
                                    else
                                    {
                                        OUTcount++;
                                        SaveImage(src, outFilePath);
                                    }
                                }
                                else if (TextBox_OutputFolder.Text != TextBox_InputFolder.Text)
                                {
                                    // An unchanged image is rewritten as PNG only when the output
                                    // folder differs from the input folder, so an input file is
                                    // never rewritten with identical content.
                                    SaveImage(src, outFilePath);
                                }
                            }
                        }
                        else
                        {
                            failedToRead.Add(fl);
                        }
                        // The progress bar is refreshed every fifth file, at Background priority,
                        // to limit dispatcher traffic. The wait also lets a stop button click run,
                        // and StopIt is checked at the start of each file.
                        if (++prog % 5 == 0)
                        {
                            ProgressBar_Progress.Dispatcher.Invoke(() =>
                            {
                                ProgressBar_Progress.Value = prog;
                            }, DispatcherPriority.Background);
                        }
                    }

                    // The bar is set to full even after a stop, just before the summary is shown.
                    ProgressBar_Progress.Dispatcher.Invoke(() =>
                    {
                        ProgressBar_Progress.Value = fls.Length;
                    }, DispatcherPriority.Background);


                    // "Found" counts decoded images, "changes" counts OUTcount, and errors counts
                    // files that could not be decoded.
                    _ = System.Windows.MessageBox.Show(SpannerLanguage.Images + " " + SpannerLanguage.Found + ": " + INcount.ToString() + "\r\n" +
                        SpannerLanguage.Image + " " + SpannerLanguage.Changes + ": " + OUTcount.ToString() + "\r\n" +
                        SpannerLanguage.Files + " " + SpannerLanguage.with + " " + SpannerLanguage.Errors + ": " + failedToRead.Count.ToString());

                    if (failedToRead.Count > 0)
                    {
                        // Paths that could not be decoded are put on the clipboard, one per line.
                        Clipboard.SetText(string.Join("\r\n", failedToRead.ToArray()));
                    }

                    StopIt = true;
                    ProgressBar_Progress.Value = 0;
                }
            }
        }
        catch
        {
            // Any exception ends the batch without a message; StopIt is restored, but the progress
            // bar keeps its value.
            StopIt = true;
        }
    }




    /// <summary>
    /// Same loop, folder checks, progress updates and stop handling as the white-space batch. Files
    /// that can't be decoded are skipped without being counted or listed.
    /// </summary>
    private void JellyButton_Scale_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (System.IO.Directory.Exists(TextBox_InputFolder.Text) && System.IO.Directory.Exists(TextBox_OutputFolder.Text))
            {
                String[] fls = System.IO.Directory.GetFiles(TextBox_InputFolder.Text);
                if (fls.Length > 0)
                {
                    StopIt = false;
                    ProgressBar_Progress.Maximum = fls.Length;
                    ProgressBar_Progress.Value = 0;
                    int INcount = 0;
                    int OUTcount = 0;
                    int prog = 0;

                    foreach (string fl in fls)
                    {

                        if (StopIt)
                        {
                            break;
                        }
                        BitmapSource src = ImageFromFile(fl);
                        if (src != null)
                        {
                            INcount++;


                            string theFile = System.IO.Path.GetFileName(fl);



                            string outFilePath = TextBox_OutputFolder.Text + (TextBox_OutputFolder.Text.Last() == '\\' ? string.Empty : "\\") + theFile;

                            // Only images whose width times height exceeds MaxPixels are scaled;
                            // the others are copied when the folders differ.
                            if ((src.PixelHeight * src.PixelWidth) > MaxPixels)
                            {
                                // One factor is applied to both sides, so the aspect ratio is
                                // kept. For example, 4000 by 3000 with MaxPixels 3,000,000 gives
                                // sqrt(0.25) = 0.5, which yields 2000 by 1500. The double cast
                                // prevents integer division, which would give 0.
                                double multiplier = System.Math.Sqrt(MaxPixels / (src.PixelHeight * (double)src.PixelWidth));
                                src = ImageManipulation.ScaleDown(src, multiplier);
                                SaveImage(src, outFilePath);
                                OUTcount++;
                            }
                            else if (TextBox_OutputFolder.Text != TextBox_InputFolder.Text)
                            {
                                SaveImage(src, outFilePath);
                            }
                        }
                        if (++prog % 5 == 0)
                        {
                            ProgressBar_Progress.Dispatcher.Invoke(() =>
                            {
                                ProgressBar_Progress.Value = prog;
                            }, DispatcherPriority.Background);
                        }
                    }
                    ProgressBar_Progress.Dispatcher.Invoke(() =>
                    {
                        ProgressBar_Progress.Value = fls.Length;
                    }, DispatcherPriority.Background);

                    System.Windows.MessageBox.Show(SpannerLanguage.Images + " " + SpannerLanguage.Found + ": " + INcount.ToString() + "\r\n" +
                        SpannerLanguage.Images + " " + SpannerLanguage.Scaled + " " + SpannerLanguage.Down + ": " + OUTcount.ToString());

                    StopIt = true;
                    ProgressBar_Progress.Value = 0;
                }
            }
        }
        catch
        {
            // Unlike the white-space batch, an exception here also resets the progress bar.
            ProgressBar_Progress.Value = 0;
            StopIt = true;
        }
    }


    /// <summary>
    /// With CacheOption OnLoad the whole file is read during EndInit, so the file isn't held open
    /// afterwards and can be overwritten when both folders are the same. IgnoreImageCache stops a
    /// cached decode of the same path from being reused. Any load or decode error returns null.
    /// </summary>
    private BitmapSource ImageFromFile(string filename)
    {
        try
        {
            BitmapImage imgsrc = new BitmapImage();
            imgsrc.BeginInit();
            imgsrc.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            imgsrc.CacheOption = BitmapCacheOption.OnLoad;
            imgsrc.UriSource = new Uri(filename);
            imgsrc.EndInit();
            return imgsrc;

        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Encodes the bitmap as a single-frame PNG. FileMode.Create replaces an existing file. Errors
    /// are swallowed, so a failed write is neither reported nor reflected in the batch counts.
    /// </summary>
    public void SaveImage(BitmapSource bitmapSource, string filePath)
    {
        try
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));

            using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
            {
                encoder.Save(fileStream);
            }
        }
        catch
        {

        }
    }


    private void Button_SelectFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // One handler serves both folder buttons, which are told apart by their Tag of "Input"
            // or "Output"; any other tag leaves both text boxes unchanged.
            if (sender is Button button)
            {
                if (button.Tag is string theTag)
                {
                    FolderSelect folderSelect = new FolderSelect
                    {
                        Owner = this
                    };
                    _ = folderSelect.ShowDialog();
                    if (folderSelect.DialogResult is true)
                    {
                        switch (theTag)
                        {

                            case "Input":
                                // Setting the text raises TextChanged, which refreshes the folder
                                // message.
                                TextBox_InputFolder.Text = folderSelect.FolderName;
                                break;

                            case "Output":
                                TextBox_OutputFolder.Text = folderSelect.FolderName;
                                break;

                        }
                    }
                }
            }
        }
        catch
        {
        }
    }
}
