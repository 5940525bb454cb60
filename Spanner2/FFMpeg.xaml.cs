/*
 * Builds an MP4 video at 30 frames per second from a directory of image files whose names begin
 * with "frame", using FFMpegCore, and can swap in a chosen music file as the soundtrack. The
 * constructor points FFMpegCore at the entry assembly's folder for its binaries. It then pre-fills
 * the frames box with the export directory of the selected document that holds the newest frames.
 * Two text-change handlers keep framesFound and validOutput current, and ShowButton shows the
 * process button only when both are satisfied. The process click rechecks both inputs, then queues
 * the encode on the window's dispatcher, either straight to the output path or through a temporary
 * file whose audio is then replaced.
 */
using FFMpegCore;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;

namespace Spanner2
{
    public partial class FFMpeg : System.Windows.Window
    {
        /// <summary>
        /// Frame count last passed to DirMessage: -1 means the text was empty, the directory was
        /// missing or reading it failed, 0 means no frame files were found, and any positive value
        /// is the number found.
        /// </summary>
        public int framesFound = 0;
        /// <summary>
        /// True only when the directory part of the output path exists; an empty output box sets it
        /// to false.
        /// </summary>
        public bool validOutput = false;
        public FFMpeg()
        {
            InitializeComponent();

            // The folder holding the entry assembly becomes FFMpegCore's binary folder, so the
            // ffmpeg executables are looked up beside the application; if no folder can be
            // derived, the window closes without configuring anything.
            string callingAssemblyLocation = Assembly.GetEntryAssembly().Location;
            if (callingAssemblyLocation != null)
            {
                var directory = Path.GetDirectoryName(callingAssemblyLocation);
                if (string.IsNullOrEmpty(directory) == false)
                {
                    // GlobalFFOptions is process-wide, so this setting applies to every FFMpegCore
                    // call in the application, not just this window's.
                    GlobalFFOptions.Configure(options => options.BinaryFolder = directory);
                    // Runs only after the binary folder is set; assigning the frames text box here
                    // fires its TextChanged handler, which fills in the frame count message.
                    GuessLastExport();
                }
                else
                {
                    Close();
                }
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Each animation's export path is kept only if it is set and exists, and the creation time
        /// of one frame file stands for the whole directory; the directory with the latest time
        /// wins. For example, if directory A was created at 10:00 and B at 11:00, B is chosen.
        /// Directories without frame files are skipped, and any error goes to ProcessError.
        /// </summary>
        private void GuessLastExport()
        {
            try
            {
                if (MainWindow.SharedApp.SelectedDocument != null)
                {
                    if (MainWindow.SharedApp.SelectedDocument.Animations.Any(a => string.IsNullOrEmpty(a.ExportPath) == false))
                    {
                        List<string> exportPaths = MainWindow.SharedApp.SelectedDocument.Animations.Where(a => string.IsNullOrEmpty(a.ExportPath) == false && Directory.Exists(a.ExportPath)).Select(a => a.ExportPath).ToList();
                        List<Tuple<string, DateTime>> created = new List<Tuple<string, DateTime>>();
                        foreach (string ep in exportPaths)
                        {
                            // GetFiles is not sorted here, so whichever frame file it returns
                            // first supplies the creation time.
                            List<string> files = Directory.GetFiles(ep).Where(fl => string.IsNullOrEmpty(fl) == false && Path.GetFileName(fl).StartsWith("frame")).ToList();
                            if (files.Count > 0)
                            {
                                DateTime dt = File.GetCreationTime(files.First());
                                created.Add(new Tuple<string, DateTime>(ep, dt));
                            }
                        }
                        if (created.Count > 0)
                        {
                            // OrderBy is ascending and stable, so Last picks the newest directory,
                            // or the later one in list order when times tie.
                            TextBox_ImageFrames.Text = created.OrderBy(tpl => tpl.Item2).Last().Item1;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MainWindow.SharedApp.ProcessError(exc);
            }
        }

        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception exc)
            {
                MainWindow.SharedApp.ProcessError(exc);
            }
        }

        /// <summary>
        /// Returns full paths of the files whose names start with "frame", sorted by file name as
        /// text, and this order becomes the frame order of the video. For example, frame10.png
        /// sorts before frame2.png, while zero-padded names keep numeric order. A null, empty or
        /// missing directory yields an empty list.
        /// </summary>
        private List<string> FrameFilesFromDir(string dr)
        {
            if (string.IsNullOrEmpty(dr) == true || Directory.Exists(dr) == false)
            {
                return new List<string>();
            }
            return Directory.GetFiles(dr).Select(s => new Tuple<string, string>(s, Path.GetFileName(s))).Where(tpl => tpl.Item2.StartsWith("frame")).OrderBy(tpl => tpl.Item2).Select(tpl => tpl.Item1).ToList();
        }

        /// <summary>
        /// Turns the current text into the count given to DirMessage: -1 for empty text, a missing
        /// directory or any exception, otherwise the number of frame files, which may be 0.
        /// </summary>
        private void TextBox_ImageFrames_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.TextBox tb)
                {
                    if (string.IsNullOrEmpty(tb.Text) == false)
                    {
                        if (Directory.Exists(tb.Text) == true)
                        {
                            var frameFiles = FrameFilesFromDir(tb.Text);
                            if (frameFiles.Count > 0)
                            {
                                DirMessage(frameFiles.Count);
                            }
                            else
                            {
                                DirMessage(0);
                            }
                        }
                        else
                        {
                            DirMessage(-1);
                        }
                    }
                    else
                    {
                        DirMessage(-1);
                    }
                }
                else
                {
                    DirMessage(-1);
                }
            }
            catch (Exception)
            {
                DirMessage(-1);
            }
        }

        /// <summary>
        /// Stores the count so ShowButton and later checks see it, then picks the message: an error
        /// for negative values, "no frames" for 0 and the singular word for exactly 1.
        /// </summary>
        private void DirMessage(int frameFilesFromDirCount)
        {
            framesFound = frameFilesFromDirCount;
            if (frameFilesFromDirCount < 0)
            {
                TextBlock_ImageFramesResult.Text = SpannerLanguage.Directory + " " + SpannerLanguage.Error;
            }
            else if (frameFilesFromDirCount == 0)
            {
                TextBlock_ImageFramesResult.Text = SpannerLanguage.No + " " + SpannerLanguage.Frames + " " + SpannerLanguage.Found;
            }
            else if (frameFilesFromDirCount == 1)
            {
                TextBlock_ImageFramesResult.Text = "1 " + SpannerLanguage.Frame + " " + SpannerLanguage.Found;
            }
            else
            {
                TextBlock_ImageFramesResult.Text = frameFilesFromDirCount.ToString() + " " + SpannerLanguage.Frames + " " + SpannerLanguage.Found;
            }
            ShowButton();
        }

        private void ShowButton()
        {
            // Both a positive frame count and a valid output directory are required, so a count of
            // -1 or 0 keeps the button hidden; Hidden keeps its layout space.
            Jelly_Process.Visibility = framesFound > 0 && validOutput == true ? Visibility.Visible : Visibility.Hidden;
        }

        private void Button_FindMusicFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The filter starts with one entry that matches all twelve extensions together,
                // followed by one entry per extension, such as "MP3 <Files>|*.mp3".
                string[] exts = new string[12] { "mp2", "mp3", "ac3", "wav", "aac", "aiff", "alac", "pcm", "dsd", "flac", "wma", "m4p" };
                string s = string.Join("|", exts.Select(extn => extn.ToUpper() + " " + SpannerLanguage.Files + "|*." + extn).ToArray());
                string t = string.Join(";", exts.Select(extn => "*." + extn).ToArray());
                OpenFileDialog op = new OpenFileDialog
                {
                    Title = SpannerLanguage.Open + " " + SpannerLanguage.Music + " " + SpannerLanguage.File,
                    Filter = SpannerLanguage.Music + " " + SpannerLanguage.Files + "|" + t + "|" + s
                };
                if (op.ShowDialog() == true)
                {
                    TextBox_MusicFile.Text = op.FileName;
                }
            }
            catch (Exception exc)
            {
                MainWindow.SharedApp.ProcessError(exc);
            }
        }

        /// <summary>
        /// Queued on the window's dispatcher, so the synchronous encode runs on the UI thread once
        /// the click handler returns, and the End message is queued behind it. The output goes
        /// straight to the path in the output box.
        /// </summary>
        private void NoMusic(string[] frames)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                FFMpegCore.FFMpeg.JoinImageSequence(TextBox_VideoOutput.Text, 30.0, frames).ProcessSynchronously();
                TextBlock_ProcessMessage.Dispatcher.BeginInvoke(new Action(() =>
                {
                    TextBlock_ProcessMessage.Text = SpannerLanguage.End + " " + DateTime.Now.ToString();
                }));
            }));
        }

        /// <summary>
        /// Joins the frames into a silent MP4 named with eight random upper-case characters in the
        /// output directory, then writes the final file by replacing that video's audio with the
        /// music file. The try covers the audio step and the deletion, so a failure in either shows
        /// the music error message.
        /// </summary>
        private void WithMusic(string[] frames)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Jelly_Process_Click has already checked that this directory exists; the
                // temporary file is placed there using a backslash separator.
                string dir = Path.GetDirectoryName(TextBox_VideoOutput.Text);
                string name = SpannerFunctions.RandomUpperString(8);
                FFMpegCore.FFMpeg.JoinImageSequence(dir + "\\" + name + ".mp4", 30.0, frames).ProcessSynchronously();
                try
                {
                    TextBlock_ProcessMessage.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TextBlock_ProcessMessage.Text = SpannerLanguage.Add + " " + SpannerLanguage.Music + " " + DateTime.Now.ToString();
                    }));
                    // stopAtShortest is passed as true to ReplaceAudio.
                    FFMpegCore.FFMpeg.ReplaceAudio(dir + "\\" + name + ".mp4", TextBox_MusicFile.Text, TextBox_VideoOutput.Text, stopAtShortest: true).ProcessSynchronously();
                    // Deletion comes after ReplaceAudio has finished synchronously, because that
                    // call reads the temporary video.
                    File.Delete(dir + "\\" + name + ".mp4");
                    TextBlock_ProcessMessage.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TextBlock_ProcessMessage.Text = SpannerLanguage.End + " " + DateTime.Now.ToString();
                    }));
                }
                catch
                {
                    TextBlock_ProcessMessage.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TextBlock_ProcessMessage.Text = SpannerLanguage.Add + " " + SpannerLanguage.Music + " " + SpannerLanguage.Error;
                    }));
                }
            }));
        }

        /// <summary>
        /// The frames directory and output directory are read again at click time, because either
        /// may have changed since the text events last ran.
        /// </summary>
        private void Jelly_Process_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var frameFilesFromDir = FrameFilesFromDir(TextBox_ImageFrames.Text);
                if (frameFilesFromDir.Count > 0 && Directory.Exists(Path.GetDirectoryName(TextBox_VideoOutput.Text)) == true)
                {
                    try
                    {
                        // Send is the highest dispatcher priority, so the start message is queued
                        // ahead of the encode work that WithMusic or NoMusic queue next.
                        TextBlock_ProcessMessage.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            TextBlock_ProcessMessage.Text = SpannerLanguage.Start + " " + DateTime.Now.ToString() + " " + frameFilesFromDir.Count.ToString() + " " + SpannerLanguage.Frames;
                        }), System.Windows.Threading.DispatcherPriority.Send);
                        // Music is used only when the music path is non-empty and the file exists;
                        // otherwise a silent video is made.
                        if (string.IsNullOrEmpty(TextBox_MusicFile.Text) == false && File.Exists(TextBox_MusicFile.Text) == true)
                        {
                            WithMusic(frameFilesFromDir.ToArray());
                        }
                        else
                        {
                            NoMusic(frameFilesFromDir.ToArray());
                        }
                    }
                    catch
                    {
                        TextBlock_ProcessMessage.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            TextBlock_ProcessMessage.Text = SpannerLanguage.Error + " " + DateTime.Now.ToString();
                        }));
                    }
                }
                else
                {
                    // The stored state is refreshed from the current inputs so the button hides if
                    // the frames or the output directory are no longer valid.
                    framesFound = frameFilesFromDir.Count;
                    validOutput = Directory.Exists(Path.GetDirectoryName(TextBox_VideoOutput.Text));
                    ShowButton();
                    System.Windows.MessageBox.Show(SpannerLanguage.No + " " + SpannerLanguage.Frames + " " + SpannerLanguage.Found);
                }
            }
            catch (Exception exc)
            {
                MainWindow.SharedApp.ProcessError(exc);
            }
        }

        /// <summary>
        /// Sets validOutput from whether the output path's directory exists, and to false for empty
        /// text. If the check throws, it is tried once more, and a second failure is swallowed,
        /// leaving validOutput and the button unchanged.
        /// </summary>
        private void TextBox_VideoOutput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.TextBox tb)
                {
                    if (tb.Text.Length > 0)
                    {
                        validOutput = Directory.Exists(Path.GetDirectoryName(TextBox_VideoOutput.Text));
                        ShowButton();
                    }
                    else
                    {
                        validOutput = false;
                        ShowButton();
                    }
                }
            }
            catch (Exception)
            {
                try
                {
                    validOutput = Directory.Exists(Path.GetDirectoryName(TextBox_VideoOutput.Text));
                    ShowButton();
                }
                catch { }
            }
        }

        private void Button_SetVideoFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Adds the mp4 extension when the user leaves it out; putting the chosen path into
                // the text box fires the output handler, which updates validOutput.
                SaveFileDialog sv = new SaveFileDialog
                {
                    AddExtension = true,
                    DefaultExt = "mp4",
                    Title = SpannerLanguage.Video + " " + SpannerLanguage.File,
                    Filter = "mp4 "+SpannerLanguage.Files+" (*.mp4)| *.mp4"
                };
                if (sv.ShowDialog() == true)
                {
                    TextBox_VideoOutput.Text = sv.FileName;
                }
            }
            catch (Exception exc)
            {
                MainWindow.SharedApp.ProcessError(exc);
            }
        }
    }
}
