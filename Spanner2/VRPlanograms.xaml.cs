/*
 * Lets the user manage blocks and facades in this window through a remote VR planogram service:
 * block images, deleting and cloning blocks, and creating facades. Images come from a file or the
 * clipboard. POTScale resizes them to power-of-two sides, they are encoded as PNG or JPEG, and
 * they are posted to the service. After each successful request, the block or the Blocks
 * collection is updated on the UI dispatcher, and TrimUnusedImages drops Images entries that no
 * block refers to any more. Each request method sets Wait to true before posting and sets it back
 * to false afterwards if the wait field is set. Exceptions inside these requests are swallowed.
 */
using HarfBuzzSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using static Spanner2.VRPlanograms;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for VRPlanograms.xaml
    /// </summary>
    public partial class VRPlanograms : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Returns a copy of the image scaled so each side is a power of two, or null if the user
    /// cancels the size choice. If either side is over 128, each side is rounded up to a power of
    /// two. Both sides are then halved until neither exceeds 128, and every size along the way is
    /// offered. For example, 300x200 gives "512 x 256", "256 x 128" and "128 x 64". The two axes
    /// are scaled independently, so the aspect ratio can change.
    /// </summary>
    public BitmapSource POTScale(BitmapSource original)
    {
        int newHeight = 128;
        int newWidth = 128;
        if (original.PixelHeight > 128 || original.PixelWidth > 128)
        {
            // Rounds the side up to the next power of two. For example, 200 gives Log2 of about
            // 7.64, whose ceiling is 8, so the result is 256.
            int height = Convert.ToInt32(Math.Pow(2, Math.Ceiling(Math.Log2(original.PixelHeight))));
            int width = Convert.ToInt32(Math.Pow(2, Math.Ceiling(Math.Log2(original.PixelWidth))));
            // The first entry is the full rounded-up size, kept at full resolution.
            List<string> picks = new List<string> { width.ToString() + " x " + height.ToString() };
            while (height > 128 || width > 128)
            {
                if (height <= 32 && width <= 32)
                    break;
                height /= 2;
                width /= 2;
                // Both sides are halved together, so every offered size keeps the ratio of the
                // rounded-up sizes.
                picks.Add(width.ToString() + " x " + height.ToString());
            }
            if (picks.Count == 1)
            {
                newHeight = height;
                newWidth = width;
            }
            else
            {
                // The prompt shows the original pixel size so the user can compare it with the
                // offered sizes.
                ComboChoice choice = new ComboChoice($"{SpannerLanguage.Image} {SpannerLanguage.Resolution} = {original.PixelWidth}x{original.PixelHeight}, {SpannerLanguage.Select} {SpannerLanguage.Resolution} {SpannerLanguage._for} {SpannerLanguage.Upload}", picks);
                if (choice.ShowDialog() == true)
                {
                    // Turns the chosen text "W x H" back into numbers; width comes first, matching
                    // the way the picks were built.
                    List<int> ints = choice.ChoiceMade.Split(" x ").Select(s => Convert.ToInt32(s)).ToList();
                    newWidth = ints[0];
                    newHeight = ints[1];
                }
                else
                    return null;
            }
        }
        else
        {
            // Used when both sides are 128 or less. The loop tries 2, 4, 8, 16, 32, 64 and 128 and
            // takes the first value that is at least the side. For example, 100 becomes 128, 3
            // becomes 4, and 1 becomes 2.
            int pot = 2;
            for (int step = 1; step < 8; step++)
            {
                if (pot >= original.PixelHeight)
                {
                    newHeight = pot;
                    break;
                }
                pot *= 2;
            }
            pot = 2;
            for (int step = 1; step < 8; step++)
            {
                if (pot >= original.PixelWidth)
                {
                    newWidth = pot;
                    break;
                }
                pot *= 2;
            }
        }
        // Per-axis factors for the transform. For example, a 300-pixel width scaled to 512 gives
        // about 1.71.
        double scaleX = newWidth / (double)original.PixelWidth;
        double scaleY = ((double)newHeight) / original.PixelHeight;
        var transform = new ScaleTransform(scaleX, scaleY);
        return new TransformedBitmap(original, transform);
    }
        /// <summary>
        /// Chooses the format from the share of transparent pixels: PNG at 1% or more, so
        /// transparency is kept; otherwise JPEG. The image ID is 16 random characters in lower case
        /// plus the matching extension. The async upload is started without waiting for it.
        /// </summary>
        private void UploadBlockImage(BitmapSource bms, BlockObj block, string field)
        {
            double tp = ImageManipulation.TransparencyProportion(bms);
            string id = ToolkitFunctions.RandUpperSafeString(16).ToLower() + (tp >= 0.01 ? ".png" : ".jpg");
            var bytes = GetEncodedBytes(bms, tp >= 0.01 ? "png" : "jpg");
            UploadBlockImage(bytes, bms, block, id, field);
        }
        /// <summary>
        /// Posts the encoded image and identifying values as multipart form data to /addblockimage.
        /// On success, the image is stored on the block in the slot given by the last character of
        /// field, and unused cached images are dropped. If the request fails, nothing changes
        /// locally.
        /// </summary>
        private async Task UploadBlockImage(byte[] bytes, BitmapSource bms, BlockObj block, string id, string field)
        {
            try
            {
                string endpoint = Spanner2.Properties.Settings.Default.vrPlanograms + "/addblockimage";
                using (var content = new MultipartFormDataContent())
                {
                    var imgContent = new ByteArrayContent(bytes);
                    // The content type follows the extension chosen with the ID, so the header
                    // matches how the bytes were encoded.
                    if (id.EndsWith("jpg"))
                        imgContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                    else
                        imgContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                    content.Add(imgContent, "image", id);
                    content.Add(new StringContent(Installation), "usr");
                    // The installation guid, file name and block ID are sent after passing through
                    // SE8, under field names ending in 8; the user value is sent as it is.
                    content.Add(new StringContent(ToolkitFunctions.SE8(Spanner2.Properties.Settings.Default.guid, true)), "g8");
                    content.Add(new StringContent(ToolkitFunctions.SE8(id, true)), "filen8");
                    content.Add(new StringContent(ToolkitFunctions.SE8(block.ID, true)), "blockID8");
                    content.Add(new StringContent(field.Substring(field.Length-1)), "img");
                    Wait = true;
                    using (var response = await App.WebClient.PostAsync(endpoint, content))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            // SetImage runs on the UI thread because this continuation may run on
                            // a pool thread, and the block is bound to the UI.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                block.SetImage(id, Convert.ToInt32(field.Last().ToString()), bms);
                            });
                            TrimUnusedImages();
                        }
                    }
                }
            }
            catch { }
            // Wait is cleared only if the wait field is set; an exception in the request still
            // reaches this line because the catch above swallows it.
            if (wait)
                Wait = false;
        }
        /// <summary>
        /// Encodes one frame of the bitmap in memory. "png" in any letter case selects PNG; any
        /// other format selects JPEG at quality 80.
        /// </summary>
        private byte[] GetEncodedBytes(BitmapSource bitmap, string format)
        {
            BitmapEncoder encoder;
            if (format.ToLower() == "png")
                encoder = new PngBitmapEncoder();
            else
                encoder = new JpegBitmapEncoder { QualityLevel = 80 };

            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            using (var memoryStream = new MemoryStream())
            {
                encoder.Save(memoryStream);
                return memoryStream.ToArray();
            }
        }
        /// <summary>
        /// Handles the block image context menu. It needs a MenuItem whose Tag is the command,
        /// inside a ContextMenu whose PlacementTarget is a FrameworkElement with a string Tag
        /// naming the image field. The item's DataContext must be a BlockObj. If any of these is
        /// missing, nothing happens.
        /// </summary>
        private void MenuItem_Blocks_Images_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is MenuItem item)
            {
                if (item.Tag is string command)
                {
                    if (item.Parent is ContextMenu menu)
                    {
                        if (menu.PlacementTarget is FrameworkElement target)
                        {
                            if (target.Tag is string field)
                            {
                                if (item.DataContext is BlockObj block)
                                {
                                    BitmapSource bms = null;
                                    switch (command)
                                    {
                                        case "Delete":
                                            // Delete needs the placement target to be a Grid. Its
                                            // Tag names a BlockObj property, read through
                                            // reflection. The image code is cleared with an empty
                                            // string only when that property currently holds a
                                            // BitmapSource.
                                            if (menu.PlacementTarget is Grid grid)
                                            {
                                                if (grid.Tag is string tag)
                                                {
                                                    var propertyInfo = typeof(BlockObj).GetProperty(tag);
                                                    if (propertyInfo != null)
                                                    {
                                                        var x = propertyInfo.GetValue(block);
                                                        if (x != null && x is BitmapSource)
                                                        {
                                                            bms = (BitmapSource)x;
                                                            ChangeBlockImageCode(block, string.Empty, tag);
                                                        }
                                                    }
                                                }
                                            }
                                            break;
                                        case "Open":
                                            // OpenImage returns null when the dialog is cancelled.
                                            // POTScale also returns null when its size choice is
                                            // cancelled, and either null stops the upload.
                                            bms = MainWindow.SharedApp.OpenImage();
                                            if (bms != null)
                                            {
                                                bms = POTScale(bms);
                                                if (bms != null)
                                                    UploadBlockImage(bms, block, field);
                                            }
                                            break;
                                        case "Paste":
                                            // Pasting works only when the clipboard holds an
                                            // image; otherwise the command does nothing.
                                            if (Clipboard.ContainsImage())
                                            {
                                                bms = Clipboard.GetImage();
                                                if (bms != null)
                                                {
                                                    bms = POTScale(bms);
                                                    if (bms != null)
                                                        UploadBlockImage(bms, block, field);
                                                }
                                            }
                                            break;
                                        case "Select":
                                            // For Select, the item that was actually clicked is
                                            // e.OriginalSource, and its Tag is an existing image
                                            // code. Only codes already in the Images cache can be
                                            // assigned.
                                            var mi = e.OriginalSource as MenuItem;
                                            if (mi != null)
                                            {
                                                if (mi.Tag is string mitag)
                                                {
                                                    if (Images.ContainsKey(mitag))
                                                    {
                                                        if (menu.PlacementTarget is Grid grd)
                                                        {
                                                            if (grd.Tag is string tg)
                                                            {
                                                                ChangeBlockImageCode(block, mitag, tg);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception exc)
        {
            MainWindow.SharedApp.ProcessError(exc);
        }
    }
        /// <summary>
        /// Posts a new image code for one image slot of a block to /changeblockimagecode; an empty
        /// newCode clears the slot. On success, the block loads the image for that code and unused
        /// images are trimmed. On failure, the server's response text is shown in a message box on
        /// the UI thread.
        /// </summary>
        private async Task ChangeBlockImageCode(BlockObj block, string newCode, string imageNo)
        {
            try
            {
                Dictionary<string, string> content = new Dictionary<string, string>
                {
                    { "usr", Installation },
                    { "blockID", block.ID },
                    { "g", Spanner2.Properties.Settings.Default.guid },
                    {"image", imageNo.First().ToString() + imageNo.Last().ToString() },
                    { "code", newCode }
                };
                string endpoint = Spanner2.Properties.Settings.Default.vrPlanograms + "/changeblockimagecode";
                Wait = true;
                using (var response = await App.WebClient.PostAsync(endpoint, new FormUrlEncodedContent(content)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        await block.SetImage(newCode, Convert.ToInt32(imageNo.Last().ToString()));
                        TrimUnusedImages();
                    }
                    else
                    {
                        string reason = await response.Content.ReadAsStringAsync();
                        Application.Current.Dispatcher.Invoke(()  => MessageBox.Show(SpannerLanguage.Error + " " + reason));
                    }
                }
            }
            catch { }

            if (wait)
                Wait = false;
        }
        /// <summary>
        /// Removes every key from the Images cache that does not appear among the non-empty image
        /// codes of any block in Blocks. It runs after block changes so images that are no longer
        /// used are released.
        /// </summary>
        private void TrimUnusedImages()
        {
            try
            {
                List<string> btiWithCodes = Blocks.SelectMany(bl => bl.imagecodes).Distinct().Where(s => !string.IsNullOrEmpty(s)).ToList();
                // A GroupJoin with a match count of zero picks the Images keys that no block code
                // matches, like a left anti-join. For example, keys {a, b} with codes {a} leave
                // [b].
                List<string> unUsedKeys = Images.GroupJoin(btiWithCodes, I => I.Key, uI => uI, (I, uI) => new { I, count = uI.Count() }).Where(fn => fn.count == 0).Select(fn => fn.I.Key).ToList();
                // Keys are removed on the UI thread, and each removal has its own try/catch so one
                // failure does not stop the rest.
                Application.Current.Dispatcher.Invoke(() => { unUsedKeys.ForEach(s => { try { Images.Remove(s); } catch { } }); });
            }
            catch { }
        }
        /// <summary>
        /// Starts the delete check without waiting for it; removal happens later in DeleteBlock.
        /// </summary>
        private void Button_DeleteBlock_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is BlockObj block)
                    {
                        CheckViewsDeleteBlock(block);
                    }
                }
            }
            catch (Exception exc)
            {
                MainWindow.SharedApp.ProcessError(exc);
            }
        }

        /// <summary>
        /// Asks the service how many views use the block. A count of 0 or less deletes at once. A
        /// positive count asks for confirmation, using "View" for 1 and "Views" otherwise. A reply
        /// that is not a number deletes without asking. If the request itself throws, the exception
        /// is swallowed and nothing is deleted.
        /// </summary>
        private async Task CheckViewsDeleteBlock(BlockObj block)
        {
            try
            {
                string endpoint = Spanner2.Properties.Settings.Default.vrPlanograms + "/elementviewcount?id=" + block.ID;
                string response = await App.WebClient.GetStringAsync(endpoint);
                if (int.TryParse(response, out int count))
                {
                    if (count <= 0)
                    {
                        DeleteBlock(block);
                    }
                    else
                    {
                        // The confirmation box is shown on the UI thread; the delete it starts is
                        // not awaited.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (MessageBox.Show($"{SpannerLanguage.Block} {SpannerLanguage.Exists} {SpannerLanguage._in} {count} {(count == 1 ? SpannerLanguage.View : SpannerLanguage.Views)}\r\n{SpannerLanguage.Delete} {SpannerLanguage.Block}?", SpannerLanguage.Delete + " " + SpannerLanguage.Block, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                            {
                                DeleteBlock(block);
                            }
                        });
                    }
                }
                else
                    DeleteBlock(block);
            }
            catch { }
        }
        /// <summary>
        /// Posts the block ID to /deleteblock. Only when the server accepts does the block leave
        /// Blocks, so a refused delete keeps the local list as it was.
        /// </summary>
        private async Task DeleteBlock(BlockObj block)
        {
            try
            {
                Dictionary<string, string> content = new Dictionary<string, string>
                {
                    { "usr", Installation },
                    { "blockID", block.ID },
                    { "g", Spanner2.Properties.Settings.Default.guid }
                };
                string endpoint = Spanner2.Properties.Settings.Default.vrPlanograms + "/deleteblock";
                Wait = true;
                using (var response = await App.WebClient.PostAsync(endpoint, new FormUrlEncodedContent(content)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // The removal and trim run together on the UI thread, so Blocks no longer
                        // holds the block when the images are trimmed.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Blocks.Remove(block);
                            TrimUnusedImages();
                        });
                    }
                    else
                    {
                        string reason = await response.Content.ReadAsStringAsync();
                        Application.Current.Dispatcher.Invoke(() => MessageBox.Show(SpannerLanguage.Error + " " + reason));
                    }
                }
            }
            catch { }
            if (wait)
                Wait = false;
        }
        /// <summary>
        /// Starts the clone without waiting; the copy appears once the server confirms it.
        /// </summary>
        private void Button_CloneBlock_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.DataContext is BlockObj block)
                    {
                        CloneBlock(block);
                    }
                }
            }
            catch (Exception exc)
            {
                MainWindow.SharedApp.ProcessError(exc);
            }
        }

        /// <summary>
        /// Generates the new 11-character lower-case ID on the client and asks /cloneblock to copy
        /// the block under that ID. On success, a matching local BlockObj is built, marked IsMine,
        /// and inserted right after the source.
        /// </summary>
        private async Task CloneBlock(BlockObj block)
        {
            try
            {
                string newID = ToolkitFunctions.RandUpperSafeString(11).ToLower();
                Dictionary<string, string> content = new Dictionary<string, string>
                {
                    { "usr", Installation },
                    { "blockID", block.ID },
                    { "g", Spanner2.Properties.Settings.Default.guid },
                    { "id", newID }
                };
                string endpoint = Spanner2.Properties.Settings.Default.vrPlanograms + "/cloneblock";
                Wait = true;
                using (var response = await App.WebClient.PostAsync(endpoint, new FormUrlEncodedContent(content)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        BlockObj newBlock = new BlockObj(this)
                        {
                            Colour = block.Colour,
                            Description = block.Description,
                            ID = newID,
                            IsMine = true,
                            IsPrivate = block.IsPrivate,
                            Size = block.Size,
                            imagecodes = block.imagecodes.ToList()
                        };
                        // If the source is no longer in Blocks, IndexOf returns -1 and the clone
                        // is inserted at index 0.
                        int indx = Blocks.IndexOf(block);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Blocks.Insert(indx+1, newBlock);
                            TrimUnusedImages();
                        });
                    }
                    else
                    {
                        string reason = await response.Content.ReadAsStringAsync();
                        Application.Current.Dispatcher.Invoke(() => MessageBox.Show(SpannerLanguage.Error + " " + reason));
                    }
                }
            }
            catch { }
            if (wait)
                Wait = false;
        }

        /// <summary>
        /// Lets the user pick a .spanner-facade file, reads it into a facade, builds its primitives
        /// and posts it as a new facade. A cancelled dialog or a facade that fails to read stops
        /// here.
        /// </summary>
        private void JellyButton_UploadFacade_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog { AddExtension = true, Filter = $"spanner-facade {SpannerLanguage.Files} (*.spanner-facade)| *.spanner-facade", DefaultExt = "spanner-facade", Title = SpannerLanguage.Open + " " + SpannerLanguage.Facade };
                if (openFileDialog.ShowDialog() == true)
                {
                    var faca = MainWindow.SharedApp.ReadFacadeFile(openFileDialog.FileName);
                    if (faca != null)
                    {
                        var prims = FacadePrimitives(faca);
                        PostNewFacade(faca, prims);
                    }
                }
            }
            catch (Exception exc)
            {
                MainWindow.SharedApp.ProcessError(exc);
            }
        }

        /// <summary>
        /// Builds a facade from a planogram in the selected document and posts it. Only planograms
        /// with bays, fittings or points of sale can be used. One such planogram is used directly;
        /// with several, the user chooses one by name.
        /// </summary>
        private void JellyButton_CreateFacade_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MainWindow.SharedApp.SelectedDocument == null)
                {
                    MessageBox.Show(SpannerLanguage.No + " " + SpannerLanguage.Document);
                }
                else if (MainWindow.SharedApp.SelectedDocument.Planograms.Count > 0)
                {
                    var plans = MainWindow.SharedApp.SelectedDocument.Planograms.Where(pln => pln.Bays.Count > 0 || pln.Fittings.Count > 0 || pln.PointsOfSale.Count > 0).ToList();
                    if (plans.Count == 0)
                    {
                        MessageBox.Show(SpannerLanguage.No + " " + SpannerLanguage.Planograms + " " + SpannerLanguage.with + " " + SpannerLanguage.Equipment);
                    }
                    else
                    {
                        PlanogramObj? selected = null;
                        if (plans.Count == 1)
                        {
                            selected = plans[0];
                        }
                        else
                        {
                            ComboChoice comboChoice = new ComboChoice(SpannerLanguage.Select + " " + SpannerLanguage.Planogram, plans.Select(pln => pln.Name).ToList());
                            if (MainWindow.SharedApp.SelectedDocument.SelectedPlanogram != null)
                                comboChoice.ComboBox_Choice.SelectedIndex = plans.IndexOf(MainWindow.SharedApp.SelectedDocument.SelectedPlanogram);
                            if (comboChoice.ShowDialog() == true)
                                selected = plans.First(pln => pln.Name == comboChoice.ChoiceMade);
                        }
                        if (selected != null)
                        {
                            FacadeObj faca = selected.Facade();
                            List<PrimitiveObj> prims = FacadePrimitives(faca);
                            PostNewFacade(faca, prims);
                        }
                    }
                }
                else
                {
                    MessageBox.Show(SpannerLanguage.No + " " + SpannerLanguage.Planograms);
                }
            }
            catch (Exception exc)
            {
                MainWindow.SharedApp.ProcessError(exc);
            }
        }
    }
}
