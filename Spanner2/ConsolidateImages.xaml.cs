/*
 * Builds a window for reviewing a document's images. It gathers the face images of all bays,
 * fittings and points of sale, plus the product images whose keys end in a digit. It groups
 * pixel-identical images that are not yet shared resources so they can be consolidated into one
 * image resource, and it resizes oversized images through the document's undo list. The
 * constructor fills the collections in a set order and binds the window to itself; button handlers
 * then edit, delete, copy, consolidate or resize entries and keep Images and Duplicates in step. A
 * chain of idle-priority dispatcher callbacks searches products for duplicate image files one
 * product at a time, then loads those files one at a time, and stops once the window is closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Spanner2
{
    public partial class ConsolidateImages : Window
    {
        /// <summary>
        /// The document being reviewed; every change to planogram objects, products or image
        /// resources goes through it, mostly as DoingObj entries passed to AddAndDo so they land on
        /// its undo list.
        /// </summary>
        public DocumentObj Document { get; set; }
        /// <summary>
        /// One entry per face image found on a bay, fitting or point of sale. Shared images appear
        /// once per object that uses them, with ImageResource set.
        /// </summary>
        public ObservableCollection<ImageDetails> Images { get; set; }
        /// <summary>
        /// Groups of pixel-identical, non-resource images: Item1 is the bitmap the group was
        /// started from and Item2 holds the members. Groups are only kept while they have two or
        /// more members.
        /// </summary>
        public ObservableCollection<Tuple<BitmapSource, ObservableCollection<ImageDetails>>> Duplicates { get; set; }
        /// <summary>
        /// Product images split by LoadProductImages: the product, the image key without its final
        /// digit, and an ImageDetails whose keyIndex is that digit.
        /// </summary>
        public ObservableCollection<Tuple<ProductObj, string, ImageDetails>> ProductImages { get; set; }
        /// <summary>
        /// Results of the background duplicate search: the product, the first string from
        /// DuplicateImages, the face index, and one (file path, ImageDetails) pair per file. The
        /// ImageDetails has no bitmap until LoadADuplicateImage reads the file.
        /// </summary>
        public ObservableCollection<Tuple<ProductObj, string, int, ObservableCollection<Tuple<string, ConsolidateImages.ImageDetails>>>> ProductDuplicates { get; set; }
        /// <summary>
        /// Set when the window starts closing; the idle callback chain checks it before each step
        /// and stops scheduling more work once it is true.
        /// </summary>
        bool stopped;
        /// <summary>
        /// Queue of products still to check for duplicate image files; CheckAProductForDuplicates
        /// takes one from the front on each idle callback.
        /// </summary>
        List<ProductObj> productDuplicateSearch;
        /// <summary>
        /// Queue of (file, ImageDetails) pairs filled by the product search and emptied one item
        /// per idle callback by LoadADuplicateImage, which sets each pair's bitmap in place.
        /// </summary>
        List<Tuple<string, ImageDetails>> duplicateImageLoad;
        /// <summary>
        /// Any exception while the collections are being built closes the window instead of showing
        /// a partial view.
        /// </summary>
        public ConsolidateImages(DocumentObj document)
        {
            InitializeComponent();
            try
            {
                stopped = false;
                Document = document;
                Images = new ObservableCollection<ImageDetails>();
                Duplicates = new ObservableCollection<Tuple<BitmapSource, ObservableCollection<ImageDetails>>>();
                ProductImages = new ObservableCollection<Tuple<ProductObj, string, ImageDetails>>();
                ProductDuplicates = new ObservableCollection<Tuple<ProductObj, string, int, ObservableCollection<Tuple<string, ImageDetails>>>>();
                duplicateImageLoad = new List<Tuple<string, ImageDetails>>();
                // The order matters: SummariseImages must fill Images and set the ImageResource
                // flags before LoadDuplicates, which leaves resources out of the grouping.
                SummariseImages();
                LoadDuplicates();
                LoadProductImages();
                // Starts the image list sorted by Size, descending; a later double-click on the
                // same header flips it to ascending.
                SortImages("Size");
                // Only queues the first step of the product search at idle priority, so the
                // constructor returns and the window can show before any product is checked.
                SearchForProductDuplicates();

                // With no duplicate groups the first tab would be empty, so the window opens on
                // the second tab instead.
                if (Duplicates.Count == 0) { TabControl_Main.SelectedIndex = 1; }

                // Bindings resolve against this window's public collections, which are all filled
                // by now except the product duplicates, which grow later as the search runs.
                DataContext = this;
            }
            catch { Close(); }
        }

        /// <summary>
        /// View model for one image, used both for planogram face images and for product images.
        /// Most display properties are derived from BMS, so they read it directly and need it set
        /// before they are read.
        /// </summary>
        public class ImageDetails : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); }
            }
            public void CallPropertyChanged(string propertyName) { NotifyPropertyChanged(propertyName); }
            private BitmapSource bms;
            /// <summary>
            /// Every property derived from the bitmap is announced on each set, so bound size,
            /// dimension and source columns refresh together when an image is edited, resized or
            /// loaded from file.
            /// </summary>
            public BitmapSource BMS { get { return bms; } set { bms = value; NotifyPropertyChanged("BMS"); NotifyPropertyChanged("Pixels"); NotifyPropertyChanged("Dimensions"); NotifyPropertyChanged("Bytes"); NotifyPropertyChanged("Size"); NotifyPropertyChanged("ImageResource"); NotifyPropertyChanged("FileSource"); } }
            public PhysicalObj Obj { get; set; }
            /// <summary>
            /// Yields -1 when there is no owning object, as for product images and duplicate-file
            /// entries; FaceDescription then falls through to its default branch.
            /// </summary>
            public int TypeIndex { get { return Obj != null ? Obj.typeIndex : -1; } }
            /// <summary>
            /// Maps the owner type and keyIndex to a readable face name. Bays and fittings give
            /// index 0 its own name; for other types index 0 and any index outside 1 to 6 give
            /// Other. For example, TypeIndex -1 with keyIndex 3 gives Top.
            /// </summary>
            public string FaceDescription
            {
                get
                {
                    switch (TypeIndex)
                    {
                        case PhysicalObj.TypeIndexBay: switch (keyIndex)
                            {
                                case 0: return SpannerLanguage.Backboard;
                                case 1: return SpannerLanguage.Base + " " + SpannerLanguage.Front;
                                case 2: return SpannerLanguage.Base + " " + SpannerLanguage.Right;
                                case 3: return SpannerLanguage.Base + " " + SpannerLanguage.Top;
                                case 4: return SpannerLanguage.Base + " " + SpannerLanguage.Bottom;
                                case 5: return SpannerLanguage.Base + " " + SpannerLanguage.Left;
                                case 6: return SpannerLanguage.Base + " " + SpannerLanguage.Back;
                                default: break;
                            }
                            break;
                        case PhysicalObj.TypeIndexFitting: switch (keyIndex)
                            {
                                case 0: return SpannerLanguage.Riser;
                                case 1: return SpannerLanguage.Front;
                                case 2: return SpannerLanguage.Right;
                                case 3: return SpannerLanguage.Top;
                                case 4: return SpannerLanguage.Bottom;
                                case 5: return SpannerLanguage.Left;
                                case 6: return SpannerLanguage.Back;
                                default: break;
                            }
                            break;
                        default: switch (keyIndex)
                            {
                                case 1: return SpannerLanguage.Front;
                                case 2: return SpannerLanguage.Right;
                                case 3: return SpannerLanguage.Top;
                                case 4: return SpannerLanguage.Bottom;
                                case 5: return SpannerLanguage.Left;
                                case 6: return SpannerLanguage.Back;
                                default: break;
                            }
                            break;
                    }
                    return SpannerLanguage.Other;
                }
            }
            /// <summary>
            /// The key of this image in its owner's ImagesDictionary, or the trailing digit of a
            /// product image key; it is also the face number used by FaceDescription and
            /// ImageContext.
            /// </summary>
            public int keyIndex;
            /// <summary>
            /// Uncompressed pixel count; the resize handlers compare it with the LargeImagePixels
            /// setting.
            /// </summary>
            public int Pixels { get { return BMS.PixelHeight * BMS.PixelWidth; } }
            public string Dimensions { get { return BMS.PixelWidth.ToString() + "\r\nx\r\n" + BMS.PixelHeight.ToString(); } }
            public string Format { get { return BMS.Format.ToString(); } }
            /// <summary>
            /// Memory size of the decoded pixels, not of any file: height times width times bits
            /// per pixel, divided by 8.
            /// </summary>
            public double Bytes { get { return BMS.PixelHeight * BMS.PixelWidth * BMS.Format.BitsPerPixel / 8d; } }
            /// <summary>
            /// Example: a 100 x 100 image at 24 bits per pixel has 30,000 bytes, which is at least
            /// 1024 and below 1024 * 1024, so it shows as 30,000 / 1024 = 29.30 KB.
            /// </summary>
            public string Size
            {
                get
                {
                    double bytes = Bytes;
                    if (bytes < 1024) return string.Format("{0:N0}", bytes) + " bytes";
                    else if (bytes < 1024 * 1024) return string.Format("{0:N2}", bytes / 1024) + " KB";
                    else if (bytes < 1024 * 1024 * 1024) return string.Format("{0:N2}", bytes / (1024 * 1024)) + " MB";
                    return string.Format("{0:N2}", bytes / (1024 * 1024 * 1024)) + " GB";
                }
            }
            private bool imageResource;
            /// <summary>
            /// True when the bitmap is one of the document's shared image resources; set by
            /// SummariseImages and RefreshIsImageResource and used to route edits, deletes and
            /// resizes to the resource list.
            /// </summary>
            public bool ImageResource { get { return imageResource; } set { imageResource = value; NotifyPropertyChanged("ImageResource"); } }
            /// <summary>
            /// Only a BitmapImage that was created from a URI has a file source; any other bitmap
            /// gives an empty string, which keeps it out of the product resize.
            /// </summary>
            public string FileSource { get { return bms != null && bms is BitmapImage && ((BitmapImage)bms).UriSource != null ? ((BitmapImage)bms).UriSource.ToString() : string.Empty; } }
        }

        /// <summary>
        /// Fills Images from every planogram's bays, fittings and points of sale, then flags the
        /// entries whose bitmap is also in Document.ImageResources.
        /// </summary>
        public void SummariseImages()
        {
            // get individual images
            foreach (PlanogramObj plan in Document.Planograms)
            {
                // The three lists are merged so that one loop handles every kind of physical
                // object; ImageDetails later tells them apart by TypeIndex.
                List<PhysicalObj> objects = new List<PhysicalObj>();
                objects.AddRange(plan.Bays);
                objects.AddRange(plan.Fittings);
                objects.AddRange(plan.PointsOfSale);
                foreach (PhysicalObj obj in objects)
                {
                    if (obj.ImagesDictionary().Count > 0)
                    {
                        foreach (var kv in obj.ImagesDictionary())
                        {
                            Images.Add(new ImageDetails() { BMS = kv.Value, Obj = obj, keyIndex = kv.Key });
                        }
                    }
                }
            }
            // update which images are image resources (shared)
            foreach (var x in from ir in Document.ImageResources
                              join img in Images on ir equals img.BMS
                              select new { ir, img })
            {
                // The join matches on the same bitmap object, so each object that uses a given
                // resource gets its flag set.
                x.img.ImageResource = true;
            }
        }
        /// <summary>
        /// Rebuilds the groups of identical images. Entries are first bucketed by their exact pixel
        /// size, so the costly pixel comparison only runs between images of equal dimensions. Each
        /// bucket is then split into clusters by comparing each image with the first image of every
        /// cluster found so far.
        /// </summary>
        private void LoadDuplicates()
        {
            // Example: five 100 x 50 images where A equals B, C is unique and D equals E share one
            // bucket. They form clusters {A, B}, {C} and {D, E}, and only {A, B} and {D, E} become
            // entries in Duplicates.
            foreach (List<ImageDetails> grouped in (from id in Images where !id.ImageResource group id by id.BMS.PixelHeight.ToString()+"x"+id.BMS.PixelWidth.ToString() into g select g.ToList()).ToList())
            {
                List<Tuple<BitmapSource, ObservableCollection<ImageDetails>>> dupes = new List<Tuple<BitmapSource, ObservableCollection<ImageDetails>>>();
                foreach (ImageDetails id in grouped)
                {
                    // The first image of a bucket always starts a new cluster, and its bitmap
                    // becomes Item1, the one that later images are compared against.
                    if (dupes.Count == 0) { dupes.Add(new Tuple<BitmapSource, ObservableCollection<ImageDetails>>(id.BMS, new ObservableCollection<ImageDetails>() { id })); }
                    else
                    {
                        bool done = false;
                        foreach (Tuple<BitmapSource, ObservableCollection<ImageDetails>> dup in dupes)
                        {
                            if (ImageManipulation.ImagesBGRAEqual(dup.Item1, id.BMS))
                            {
                                dup.Item2.Add(id);
                                done = true;
                                break;
                            }
                        }
                        if (!done) { dupes.Add(new Tuple<BitmapSource, ObservableCollection<ImageDetails>>(id.BMS, new ObservableCollection<ImageDetails>() { id })); }
                    }
                }
                // A single-member cluster has nothing to consolidate with, so only clusters of two
                // or more are shown.
                foreach (Tuple<BitmapSource, ObservableCollection<ImageDetails>> dup in dupes) { if (dup.Item2.Count > 1) { Duplicates.Add(dup); } }
            }
        }
        /// <summary>
        /// Splits each product image key into a prefix and a final digit. For example, a key "abc2"
        /// gives the prefix "abc" and keyIndex 2. ResizeProductImage joins them back into the same
        /// key.
        /// </summary>
        private void LoadProductImages()
        {
            foreach (ProductObj product in Document.Products)
            {
                foreach (KeyValuePair<string, BitmapSource> kv in product.Images)
                {
                    int index;
                    // Keys whose last character is not a digit are skipped and never appear in
                    // ProductImages.
                    if (int.TryParse(kv.Key.Substring(kv.Key.Length - 1), out index))
                    {
                        ImageDetails id = new ImageDetails() { BMS = kv.Value, keyIndex = index };
                        ProductImages.Add(new Tuple<ProductObj, string, ImageDetails>(
                            product, kv.Key.Substring(0, kv.Key.Length - 1), id));
                    }
                }
            }
        }

        /// <summary>
        /// Opens the editor for the image behind the clicked button. A shared resource is edited in
        /// the document's resource list; any other image is edited on its owning object. Afterwards
        /// the view is brought in line with whatever the editor left behind.
        /// </summary>
        private void Button_EditImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = sender as Button;
                if (button != null)
                {
                    ImageDetails imageDetails = button.DataContext as ImageDetails;
                    if (imageDetails != null)
                    {
                        if (imageDetails.ImageResource)
                        {
                            // The resource's position is taken before editing, so the new bitmap
                            // can be found at the same index afterwards and compared with the
                            // original.
                            int index = Document.ImageResources.IndexOf(imageDetails.BMS);
                            if (index > -1)
                            {
                                BitmapSource orig = imageDetails.BMS;
                                Document.EditImageResource(imageDetails.BMS);
                                // If the resource at that index was replaced, every entry still
                                // showing the old bitmap is switched over, because all objects
                                // sharing the resource see the change.
                                if (Document.ImageResources.Count > index && Document.ImageResources[index] != orig)
                                { foreach (var img in Images) { if (img.BMS == orig) { img.BMS = Document.ImageResources[index]; } } }
                            }
                        }
                        else
                        {
                            // ImageContext supplies the face name the object uses for this key; an
                            // empty name is passed when the type or index is not covered there.
                            imageDetails.Obj.EditImage(ImageContext(imageDetails));
                            // If the key is no longer in the object's dictionary, the editor
                            // removed the image, so it is handled as a delete with the same
                            // button.
                            if (imageDetails.Obj.ImagesDictionary().ContainsKey(imageDetails.keyIndex))
                            {
                                // Nothing changes in the lists when the editor kept the same
                                // bitmap.
                                if (imageDetails.BMS != imageDetails.Obj.ImagesDictionary()[imageDetails.keyIndex])
                                {
                                    imageDetails.BMS = imageDetails.Obj.ImagesDictionary()[imageDetails.keyIndex];
                                    // remove this image from the duplicate list
                                    foreach (Tuple<BitmapSource, ObservableCollection<ImageDetails>> dup in Duplicates.ToList())
                                    {
                                        if (dup.Item2.Contains(imageDetails))
                                        {
                                            dup.Item2.Remove(imageDetails);
                                            if (dup.Item2.Count < 2) { Duplicates.Remove(dup); }
                                        }
                                    }
                                    // check against the duplicate list
                                    foreach (Tuple<BitmapSource, ObservableCollection<ImageDetails>> dup in Duplicates)
                                    {
                                        // The edited image leaves its old group, and any group
                                        // that falls below two members is dropped. It then joins
                                        // the first existing group with the same size and pixels.
                                        // It never starts a new group here, so a new match with a
                                        // lone image only shows after LoadDuplicates runs again.
                                        if (dup.Item2.Count > 0 && dup.Item2[0].BMS.PixelHeight == imageDetails.BMS.PixelHeight
                                            && dup.Item2[0].BMS.PixelWidth == imageDetails.BMS.PixelWidth
                                            && ImageManipulation.ImagesBGRAEqual(imageDetails.BMS, dup.Item2[0].BMS))
                                        { dup.Item2.Add(imageDetails); break; }
                                    }
                                }
                            }
                            else { Button_DeleteImage_Click(sender, null); }
                        }
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        /// <summary>
        /// Puts the bitmap on the system clipboard and also keeps a direct reference in the
        /// application's own copy slot.
        /// </summary>
        private void Button_CopyImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = sender as Button;
                if (button != null)
                {
                    ImageDetails imageDetails = button.DataContext as ImageDetails;
                    if (imageDetails != null)
                    {
                        Clipboard.SetImage(imageDetails.BMS);
                        MainWindow.SharedApp.copyBitmapSource = imageDetails.BMS;
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        /// <summary>
        /// Gives the face name that PhysicalObj.EditImage and DeleteImage take for this image,
        /// picked by owner type and keyIndex. For example, a fitting at keyIndex 2 gives "Fitting
        /// Right". An unknown type or an index outside 0 to 6 gives an empty string.
        /// </summary>
        private string ImageContext(ImageDetails imageDetails)
        {
            if (imageDetails.TypeIndex == PhysicalObj.TypeIndexBay)
            {
                string[] indexNames = new string[] { "Bay Back", "Base Front", "Base Right", "Base Top", "Base Bottom", "Base Left", "Base Back" };
                if (imageDetails.keyIndex > -1 && imageDetails.keyIndex < indexNames.Length) { return indexNames[imageDetails.keyIndex]; }
            }
            else if (imageDetails.TypeIndex == PhysicalObj.TypeIndexFitting)
            {
                string[] indexNames = new string[] { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left", "Fitting Back" };
                if (imageDetails.keyIndex > -1 && imageDetails.keyIndex < indexNames.Length) { return indexNames[imageDetails.keyIndex]; }
            }
            else if (imageDetails.TypeIndex == 4)
            {
                // The table for type index 4 follows the same face order; only index 0 has a
                // placeholder name.
                string[] indexNames = new string[] { "Not Used", "Point_of_Sale Front", "Point_of_Sale Right", "Point_of_Sale Top", "Point_of_Sale Bottom", "Point_of_Sale Left", "Point_of_Sale Back" };
                if (imageDetails.keyIndex > -1 && imageDetails.keyIndex < indexNames.Length) { return indexNames[imageDetails.keyIndex]; }
            }
            return string.Empty;
        }

        /// <summary>
        /// Deletes the image behind the clicked button. A resource is removed from the document
        /// after the user confirms, and so are all its entries. Any other image is removed from its
        /// owner and from the duplicate groups. The window closes once no images remain.
        /// </summary>
        private void Button_DeleteImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = sender as Button;
                if (button != null)
                {
                    if (button.DataContext is ImageDetails imageDetails)
                    {
                        if (imageDetails.ImageResource)
                        {
                            if (MessageBox.Show(SpannerLanguage.Delete + " " + SpannerLanguage.Image + " " + SpannerLanguage.Resource + "?", SpannerLanguage.Delete + "?", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                            {
                                Document.DeleteImageResource(imageDetails.BMS);
                                // Removing the resource affects every object sharing it, so all
                                // entries with that bitmap leave the list. Duplicates needs no
                                // change because resource images were left out when the groups
                                // were built.
                                Images.Where(img => img.BMS == imageDetails.BMS).ToList().ForEach(img => Images.Remove(img));
                            }
                        }
                        else
                        {
                            // No confirmation is asked for a single object's image. This is also
                            // the path taken when an edit removed the image.
                            imageDetails.Obj.DeleteImage(ImageContext(imageDetails));
                            Images.Remove(imageDetails);
                            // remove this image from the duplicate list
                            foreach (Tuple<BitmapSource, ObservableCollection<ImageDetails>> dup in Duplicates.ToList())
                            {
                                if (dup.Item2.Contains(imageDetails))
                                {
                                    dup.Item2.Remove(imageDetails);
                                    if (dup.Item2.Count < 2) { Duplicates.Remove(dup); }
                                }
                            }
                        }
                        // Applies to both branches; with the list empty the window has nothing
                        // left to show and closes.
                        if (Images.Count == 0)
                        {
                            MessageBox.Show(SpannerLanguage.No + " " + SpannerLanguage.Images);
                            this.Close();
                        }
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Only double-clicks sort. The column header's Tag holds the ImageDetails property name to
        /// sort by.
        /// </summary>
        private void TextBlock_SortImages_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount > 1)
                {
                    TextBlock text = sender as TextBlock;
                    if (text is not null)
                    {
                        if (text.Tag is string propertyName) { SortImages(propertyName); }
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        /// <summary>
        /// Keeps a single sort description on the image view. Sorting again on the current property
        /// when it is descending flips it to ascending; any other case, including a new property,
        /// sorts descending. For example, Size descending then Size gives ascending, and a third
        /// request gives descending again.
        /// </summary>
        private void SortImages(string propertyName)
        {
            CollectionViewSource collectionViewSource = (CollectionViewSource)Resources["CollectionViewSource_Images"];
            ListSortDirection listSortDirection = ListSortDirection.Descending;
            if (collectionViewSource.SortDescriptions.Count > 0)
            {
                if (collectionViewSource.SortDescriptions[0].PropertyName == propertyName)
                {
                    if (collectionViewSource.SortDescriptions[0].Direction == ListSortDirection.Descending)
                    { listSortDirection = ListSortDirection.Ascending; }
                }
                collectionViewSource.SortDescriptions.Clear();
            }
            SortDescription sd = new SortDescription(propertyName, listSortDirection);
            collectionViewSource.SortDescriptions.Add(sd);
        }

        /// <summary>
        /// Sizes a spacer rectangle to 18 by 18 while the image list shows a vertical scroll bar
        /// and to zero otherwise. Any error here is ignored.
        /// </summary>
        private void ScrollViewer_Images_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                ScrollViewer scrollViewer = sender as ScrollViewer;
                if (scrollViewer is not null)
                {
                    if (scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                    {
                        Rectangle_Spacer.Height = 18;
                        Rectangle_Spacer.Width = 18;
                    }
                    else
                    {
                        Rectangle_Spacer.Height = 0;
                        Rectangle_Spacer.Width = 0;
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Consolidates one group: its members are pointed at a single resource bitmap under one
        /// undo entry, the group leaves Duplicates and the members' resource flags are refreshed.
        /// </summary>
        private void JellyButton_Consolidate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JellyButton jellyButton = sender as JellyButton;
                if (jellyButton is not null)
                {
                    if (jellyButton.DataContext is Tuple<BitmapSource, ObservableCollection<ImageDetails>> set && set.Item2.Count > 0)
                    {
                        List<DoingObj> doingObjs = Consolidate(set);
                        DoingObj undo = new DoingObj(Document) { doingAction = "Consolodate Images", targetObject = doingObjs };
                        Document.AddAndDo(undo);
                        Duplicates.Remove(set);
                        // Runs after AddAndDo, so the flags reflect the document's resource list
                        // once the undo entry has been applied.
                        foreach (var obj in set.Item2) { RefreshIsImageResource(obj); }
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        /// <summary>
        /// Builds, but does not apply, the undo steps that make every member of a group use one
        /// resource bitmap. The members' BMS is switched straight away so the view updates; the
        /// caller wraps the returned list in one DoingObj and passes it to AddAndDo. Needs at least
        /// one member.
        /// </summary>
        private List<DoingObj> Consolidate(Tuple<BitmapSource, ObservableCollection<ImageDetails>> duplicate)
        {
            List<DoingObj> doingObjs = new List<DoingObj>();
            BitmapSource bms = duplicate.Item2[0].BMS;
            // An existing resource with the same size and pixels is reused; only if none matches
            // does the first member's bitmap get added as a new resource, and that step is put
            // first in the list, ahead of the image changes.
            BitmapSource replacement = Document.ImageResources.FirstOrDefault(ir => ir.PixelHeight == bms.PixelHeight && ir.PixelWidth == bms.PixelWidth && ImageManipulation.ImagesBGRAEqual(ir, bms));
            if (replacement == null)
            {
                DoingObj doingObj = new DoingObj(Document) { doingAction = "Add Image Resource", targetObject = bms };
                doingObjs.Add(doingObj);
                replacement = bms;
            }
            // Each member gets its own Change Image step that records its old bitmap, its new
            // bitmap and its face name, so undo can restore each object separately.
            foreach (ImageDetails detail in duplicate.Item2)
            {
                DoingObj doingObj = new DoingObj(Document)
                { doingAction = "Change Image", targetObject = detail.Obj, referenceObject1 = detail.BMS, referenceObject2 = replacement, doingReference = ImageContext(detail) };
                detail.BMS = replacement;
                doingObjs.Add(doingObj);
            }
            return doingObjs;
        }
        /// <summary>
        /// Refreshes every entry's resource flag, each one queued separately at application-idle
        /// priority on the current thread's dispatcher, so the flags are set after the current work
        /// has finished.
        /// </summary>
        public void RefreshIsImageResource()
        {
            foreach (var img in Images)
            {
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                {
                    RefreshIsImageResource(img);
                }), DispatcherPriority.ApplicationIdle, new object[] { });
            }
        }
        /// <summary>
        /// Set from membership in the document's resource list, which is the same bitmap-object
        /// comparison used by SummariseImages.
        /// </summary>
        public void RefreshIsImageResource(ImageDetails img)
        {
            img.ImageResource = Document.ImageResources.Contains(img.BMS);
        }
        /// <summary>
        /// Consolidates every group under a single undo entry, empties the duplicate list and
        /// switches to the second tab.
        /// </summary>
        private void JellyButton_ConsolidateAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ToList runs Consolidate for every group before AddAndDo is called, so the undo
                // entry holds all steps in group order.
                DoingObj undo = new DoingObj(Document) { doingAction = "Consolodate Images", targetObject = Duplicates.SelectMany(dup => Consolidate(dup)).ToList() };
                Document.AddAndDo(undo);
                Duplicates.Clear();
                TabControl_Main.SelectedIndex = 1;
                RefreshIsImageResource();
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        /// <summary>
        /// Scales down images whose pixel count is above 1.25 times the LargeImagePixels setting,
        /// aiming for about that setting's pixel count. A single match gets its own undo entry;
        /// several matches share one Resize Images entry. The duplicate groups are rebuilt
        /// afterwards because sizes and pixels have changed.
        /// </summary>
        private void JellyButton_ReSizeAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int imgSz = Spanner2.Properties.Settings.Default.LargeImagePixels;
                // With a setting of 1,000,000 only images above 1,250,000 pixels qualify: 2000 x
                // 1000 does, 1200 x 1000 does not.
                List<ImageDetails> imageDetails = Images.Where(img => img.BMS.PixelHeight * img.BMS.PixelWidth > 1.25 * imgSz).ToList();
                // imgSz + imgSz / 4 reports the same 1.25 threshold using integer division.
                if (imageDetails.Count == 0) { MessageBox.Show(SpannerLanguage.No + " " + SpannerLanguage.Images + " > " + (imgSz + imgSz / 4).ToString() + " Pixels"); return; }
                else if (imageDetails.Count == 1)
                {
                    // The square root turns a pixel-count ratio into a per-side factor. For
                    // example, 1,000,000 / 2,000,000 gives sqrt(0.5) = 0.707, and 2000 x 1000
                    // scaled by that on each side is about 1414 x 707, close to 1,000,000 pixels.
                    double ratio = Math.Sqrt(Convert.ToDouble(imgSz) / Convert.ToDouble(imageDetails[0].Pixels));
                    BitmapSource bmsNew = ImageManipulation.ScaleDown(imageDetails[0].BMS, ratio);
                    if (imageDetails[0].ImageResource)
                    {
                        int index = Document.ImageResources.IndexOf(imageDetails[0].BMS);
                        if (index > -1)
                        {
                            DoingObj undo = new DoingObj(Document) { doingAction = "Edit Image Resource", referenceObject1 = imageDetails[0].BMS, referenceObject2 = bmsNew, index1 = index };
                            Document.AddAndDo(undo);
                            // A resource is shared, so every entry showing the old bitmap, not
                            // only the matched one, is switched to the scaled copy.
                            Images.Where(img => img.BMS == imageDetails[0].BMS).ToList().ForEach(img => img.BMS = bmsNew);
                            Duplicates.Clear(); LoadDuplicates();
                        }
                    }
                    else
                    {
                        DoingObj undo = new DoingObj(Document)
                        { doingAction = "Change Image", targetObject = imageDetails[0].Obj, referenceObject1 = imageDetails[0].BMS, referenceObject2 = bmsNew, doingReference = ImageContext(imageDetails[0]) };
                        Document.AddAndDo(undo);
                        // A non-resource image belongs to one object, so only this entry changes.
                        imageDetails[0].BMS = bmsNew; Duplicates.Clear(); LoadDuplicates();
                    }
                }
                else
                {
                    // Parallel lists pairing each resource already handled with its scaled copy. A
                    // shared resource appears once per using object, and the lists ensure it is
                    // scaled and recorded only once.
                    List<BitmapSource> imageResourcesProcessed = new List<BitmapSource>();
                    List<BitmapSource> imageResourcesProcessedTo = new List<BitmapSource>();
                    List<DoingObj> doings = new List<DoingObj>();
                    foreach (ImageDetails imageDetail in imageDetails)
                    {
                        double ratio = Math.Sqrt(Convert.ToDouble(imgSz) / Convert.ToDouble(imageDetail.Pixels));
                        BitmapSource bmsNew = ImageManipulation.ScaleDown(imageDetail.BMS, ratio);
                        if (imageDetail.ImageResource)
                        {
                            // Later entries for an already handled resource are skipped; their
                            // view is updated after AddAndDo by the loop below.
                            if (!imageResourcesProcessed.Contains(imageDetail.BMS))
                            {
                                int index = Document.ImageResources.IndexOf(imageDetail.BMS);
                                if (index > -1)
                                {
                                    DoingObj undo = new DoingObj(Document) { doingAction = "Edit Image Resource", referenceObject1 = imageDetail.BMS, referenceObject2 = bmsNew, index1 = index };
                                    doings.Add(undo); imageResourcesProcessed.Add(imageDetail.BMS); imageResourcesProcessedTo.Add(bmsNew);
                                }
                            }
                        }
                        else
                        {
                            DoingObj undo = new DoingObj(Document)
                            { doingAction = "Change Image", targetObject = imageDetail.Obj, referenceObject1 = imageDetail.BMS, referenceObject2 = bmsNew, doingReference = ImageContext(imageDetail) };
                            doings.Add(undo); imageDetail.BMS = bmsNew;
                        }
                    }
                    // All steps go in as one Resize Images entry, so a single undo reverts the
                    // whole batch.
                    Document.AddAndDo(new DoingObj(Document) { doingAction = "Resize Images", targetObject = doings });
                    // Entries sharing a resource all have its pixel count, so all of them are in
                    // imageDetails and each gets the scaled copy recorded for its old bitmap.
                    for (int i = 0; i < Math.Min(imageResourcesProcessed.Count, imageResourcesProcessedTo.Count); i++)
                    { imageDetails.Where(id => id.BMS == imageResourcesProcessed[i]).ToList().ForEach(id => id.BMS = imageResourcesProcessedTo[i]); }
                    Duplicates.Clear(); LoadDuplicates();
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        /// <summary>
        /// Same sort toggle as SortImages, applied to the product image view; the button's Tag
        /// holds the property path to sort by.
        /// </summary>
        private void Button_SortProductImages_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = sender as Button;
                if (button != null)
                {
                    if (button.Tag is string propertyName)
                    {
                        object ocvs = Resources["CollectionViewSource_ProductImages"];
                        if (ocvs != null)
                        {
                            CollectionViewSource collectionViewSource = ocvs as CollectionViewSource;
                            if (collectionViewSource is not null)
                            {
                                ListSortDirection listSortDirection = ListSortDirection.Descending;
                                if (collectionViewSource.SortDescriptions.Count > 0)
                                {
                                    if (collectionViewSource.SortDescriptions[0].PropertyName == propertyName)
                                    {
                                        if (collectionViewSource.SortDescriptions[0].Direction == ListSortDirection.Descending)
                                        { listSortDirection = ListSortDirection.Ascending; }
                                    }
                                    collectionViewSource.SortDescriptions.Clear();
                                }
                                SortDescription sd = new SortDescription(propertyName, listSortDirection);
                                collectionViewSource.SortDescriptions.Add(sd);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        /// <summary>
        /// Widens the last header column to 16 while the product list shows a vertical scroll bar
        /// and collapses it to 0 otherwise.
        /// </summary>
        private void ScrollViewer_ProductImages_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                ScrollViewer scrollViewer = sender as ScrollViewer;
                if (scrollViewer is not null)
                {
                    if (scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                    { Grid_ProductImagesTitles.ColumnDefinitions.Last().Width = new GridLength(16); }
                    else { Grid_ProductImagesTitles.ColumnDefinitions.Last().Width = new GridLength(0);  }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        /// <summary>
        /// Scales down product images loaded from a file whose pixel count is above the
        /// LargeImagePixels setting; unlike the planogram resize there is no 1.25 margin and no
        /// undo entry. Batches of two or more show a progress window.
        /// </summary>
        private void JellyButton_ResizeProductImages_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int imgSz = Spanner2.Properties.Settings.Default.LargeImagePixels;
                // The FileSource test keeps only bitmaps created from a URI.
                List<Tuple<ProductObj, string, ImageDetails>> productImages = ProductImages
                    .Where(img => !String.IsNullOrEmpty(img.Item3.FileSource) && img.Item3.Pixels > imgSz).ToList();
                if (productImages.Count == 0) { MessageBox.Show(SpannerLanguage.No + " " + SpannerLanguage.Product + " " + SpannerLanguage.Images + " " + SpannerLanguage.with + " " + SpannerLanguage.File + " " + SpannerLanguage.Size + " > " + imgSz.ToString() + " Pixels"); return; }
                else if (productImages.Count == 1) { ResizeProductImage(productImages[0]); MessageBox.Show("1 " + SpannerLanguage.Product + " " + SpannerLanguage.Product + " " + SpannerLanguage.Image + " " + SpannerLanguage.Resized); }
                else
                {
                    double proCnt = Convert.ToDouble(productImages.Count);
                    int cnt = 0;
                    // Progress is updated less often for large batches: every 10th image above 100
                    // images, every 4th above 50, otherwise every image. For example, 120 images
                    // update at 10, 20 and so on up to 120.
                    int update = productImages.Count > 100 ? 10 : productImages.Count > 50 ? 4 : 1;
                    ProgressWindow progressWindow = new ProgressWindow();
                    progressWindow.SetMessage(SpannerLanguage.Resize + " " + productImages.Count.ToString() + " " + SpannerLanguage.Product + " " + SpannerLanguage.Images);
                    // A small non-zero starting value of half an image's share is shown before any
                    // work is done.
                    progressWindow.SetProgress(0.5 / proCnt); progressWindow.Show();
                    foreach (Tuple<ProductObj, string, ImageDetails> pi in productImages)
                    {
                        ResizeProductImage(pi);
                        cnt++; if (cnt % update == 0) { progressWindow.SetProgress(cnt / proCnt); }
                    }
                    progressWindow.Close();
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        /// <summary>
        /// Scales one product image to about LargeImagePixels pixels, writes it back into the
        /// product under its rebuilt key and refreshes the faces of the product's positions that
        /// show this image. Any failure is ignored so a batch carries on with the next image.
        /// </summary>
        private void ResizeProductImage(Tuple<ProductObj, string, ImageDetails> productImage)
        {
            try
            {
                // Same per-side ratio as the planogram resize, for example sqrt(1,000,000 /
                // 4,000,000) = 0.5 for a 2000 x 2000 image.
                double ratio = Math.Sqrt(Convert.ToDouble(Spanner2.Properties.Settings.Default.LargeImagePixels) / (productImage.Item3.BMS.PixelHeight * productImage.Item3.BMS.PixelWidth));
                BitmapSource bms = ImageManipulation.ScaleDown(productImage.Item3.BMS, ratio);
                productImage.Item3.BMS = bms;
                // The key is rebuilt from the prefix and the trailing digit split off in
                // LoadProductImages, so the product's original entry is overwritten.
                productImage.Item1.Images[productImage.Item2 + productImage.Item3.keyIndex.ToString()] = bms;
                // check for product on position, recalculate faces
                foreach (PositionObj position in productImage.Item1.Positions)
                {
                    position.UpdateFrontOnDrawings();
                    foreach (List<ThreeDFaceObj> faces in position.threeDFaces) 
                    { 
                        foreach (ThreeDFaceObj face in faces) 
                        {
                            // facingType 0 uses the position's merch style, 1 its cap style and
                            // anything else its side cap style. Only faces whose style equals this
                            // image's key prefix and whose side equals its key digit get a new
                            // brush.
                            if ((face.facingType == 0 ? position.MerchStyle : (face.facingType == 1 ? position.CapMerchStyle : position.SideCapMerchStyle)) == productImage.Item2 && face.side == productImage.Item3.keyIndex) 
                            { position.UpdateFaceBrush(face); }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Restarts the product duplicate search with a fresh copy of the product list; the search
        /// runs later, one product per idle callback, and the window stays usable meanwhile.
        /// </summary>
        private void SearchForProductDuplicates()
        {
            productDuplicateSearch = Document.Products.ToList();
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                CheckAProductForDuplicates();
            }), DispatcherPriority.ApplicationIdle, new object[] { });
        }
        /// <summary>
        /// Handles one product per call and then queues itself again at idle priority. When the
        /// queue is empty, or after the window closes, it hands over to LoadADuplicateImage, or
        /// stops. On any error it queues itself again, so a product that failed after being taken
        /// off the queue is skipped rather than retried.
        /// </summary>
        private void CheckAProductForDuplicates()
        {
            try
            {
                if (productDuplicateSearch.Count > 0 && !stopped)
                {
                    // The status line shows how many products remain, counting the one about to be
                    // checked.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        TextBlock_ProductDuplicateSearch.Text = SpannerLanguage.Product + " " + SpannerLanguage.Duplicate + " " + SpannerLanguage.Image + " " + SpannerLanguage.Search + ", " + SpannerLanguage.Products + " " + SpannerLanguage.to + " " + SpannerLanguage.Check + ": " + productDuplicateSearch.Count.ToString();
                    }), DispatcherPriority.Background);
                    ProductObj product = productDuplicateSearch[0];
                    productDuplicateSearch.RemoveAt(0);
                    // Each result is taken as (string, face index, file paths); every result
                    // becomes one ProductDuplicates row whose file entries wait for their bitmaps.
                    List<Tuple<string, int, List<string>>> duplicates = product.DuplicateImages(null);
                    foreach (Tuple<string, int, List<string>> duplicate in duplicates)
                    {
                        ObservableCollection<Tuple<string, ImageDetails>> details = new ObservableCollection<Tuple<string, ImageDetails>>();
                        foreach (string file in duplicate.Item3)
                        {
                            string file1;
                            // The marker text is cut off so the entry holds a plain path that
                            // File.Exists and the delete commands can use.
                            if (file.EndsWith(" " + SpannerLanguage.Found + " ☺"))
                            {
                                int index = file.IndexOf(" " + SpannerLanguage.Found + " ☺");
                                file1 = file.Substring(0, index);
                            }
                            else { file1 = file; }
                            // The ImageDetails gets only the face index; the same pair is put in
                            // both the row and the load queue, so loading it later fills in the
                            // row that is already displayed.
                            Tuple<string, ImageDetails> itm = new Tuple<string, ImageDetails>(file1, new ImageDetails() { keyIndex = duplicate.Item2 });
                            details.Add(itm);
                            duplicateImageLoad.Add(itm);
                        }
                        ProductDuplicates.Add(new Tuple<ProductObj, string, int, ObservableCollection<Tuple<string, ImageDetails>>>(product, duplicate.Item1, duplicate.Item2, details));
                    }
                    // Yielding between products lets input and rendering run between checks.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CheckAProductForDuplicates();
                    }), DispatcherPriority.ApplicationIdle, new object[] { });
                }
                else if (!stopped)
                {
                    // Files are only loaded once all products have been checked, one file per idle
                    // callback.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        LoadADuplicateImage();
                    }), DispatcherPriority.ApplicationIdle, new object[] { });
                }
            }
            catch { this.Dispatcher.BeginInvoke(new Action(() => { CheckAProductForDuplicates(); }), DispatcherPriority.ApplicationIdle, new object[] { }); }
        }
        /// <summary>
        /// Reads one queued duplicate file into its ImageDetails, then queues the next read; once
        /// the queue is empty or the window is closing it clears the status text. Missing files and
        /// read errors leave that entry without a bitmap.
        /// </summary>
        private void LoadADuplicateImage()
        {
            if (duplicateImageLoad.Count > 0 && !stopped)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    TextBlock_ProductDuplicateSearch.Text = SpannerLanguage.Duplicate + " " + SpannerLanguage.Image + " " + SpannerLanguage.Load + ", " + SpannerLanguage.Images + " " + SpannerLanguage.to + " " + SpannerLanguage.Load + ": " + duplicateImageLoad.Count.ToString();
                }), DispatcherPriority.Background);
                Tuple<string, ImageDetails> itm = duplicateImageLoad[0];
                duplicateImageLoad.RemoveAt(0);
                try
                {
                    if (File.Exists(itm.Item1))
                    {
                        // OnLoad decodes the whole file during EndInit rather than on first use,
                        // and IgnoreImageCache reads the file afresh instead of reusing a cached
                        // decode of the same URI.
                        BitmapImage bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.UriSource = new Uri(itm.Item1);
                        bitmapImage.EndInit();
                        itm.Item2.BMS = bitmapImage;
                    }
                } catch { }
                // The next file is queued whether or not this one loaded, so one bad file does not
                // stop the chain.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadADuplicateImage();
                }), DispatcherPriority.ApplicationIdle, new object[] { });
            }
            else
            {
                // Reached when the load queue is empty or the window is closing.
                TextBlock_ProductDuplicateSearch.Text = string.Empty;
            }
        }
        /// <summary>
        /// Only sets the flag; callbacks already queued still run once, see it and stop.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) { stopped = true; }
        /// <summary>
        /// Copies the tab-separated summary of one duplicate row, built by DuplicateDetails, as
        /// text.
        /// </summary>
        private void JellyButton_CopyDuplicateDetails_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JellyButton jellyButton = sender as JellyButton;
                if (jellyButton is not null)
                {
                    if (jellyButton.DataContext is Tuple<ProductObj, string, int, ObservableCollection<Tuple<string, ImageDetails>>> dup)
                    {
                        Clipboard.SetText(String.Join("\r\n", DuplicateDetails(dup)));
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        /// <summary>
        /// Gives one header line for a duplicate row followed by one line per file. Needs at least
        /// one file, because the face name is read from the first entry.
        /// </summary>
        private List<string> DuplicateDetails(Tuple<ProductObj, string, int, ObservableCollection<Tuple<string, ConsolidateImages.ImageDetails>>> duplicateItem)
        {
            List<string> output = new List<string>();
            // The face name comes from an ImageDetails with no owner object, so it uses
            // FaceDescription's default branch; for example, face 3 gives Top and face 0 gives
            // Other.
            output.Add(duplicateItem.Item1.Name + "\t" + duplicateItem.Item1.ID + "\t" + duplicateItem.Item1.UPC + "\t" + duplicateItem.Item1.ImageOverride + "\t" + MainWindow.SharedApp.LanguageSubstitution(duplicateItem.Item2) + "\t" + duplicateItem.Item4[0].Item2.FaceDescription + "\t" + SpannerLanguage.Files + ": \t" + duplicateItem.Item4.Count.ToString());
            // Files that did not load, and so have no bitmap, are listed without dimensions;
            // loaded ones add height x width.
            foreach (Tuple<string, ImageDetails> detail in duplicateItem.Item4)
            { if (detail.Item2 == null || detail.Item2.BMS == null) { output.Add(detail.Item1); } else { output.Add(detail.Item1 + "\t" + detail.Item2.BMS.PixelHeight.ToString() + " x " + detail.Item2.BMS.PixelWidth.ToString()); } }
            return output;
        }
        /// <summary>
        /// Puts command-prompt del commands on the clipboard rather than deleting anything. The
        /// button's Tag chooses between deleting this file and deleting every other file of the
        /// same row.
        /// </summary>
        private void JellyButton_DeleteCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JellyButton jellyButton = sender as JellyButton;
                if (jellyButton != null)
                {
                    if (jellyButton.Tag is string tag)
                    {
                        if (jellyButton.DataContext is Tuple<string, ImageDetails> tpl)
                        {
                            if (tag == "Delete This")
                            {
                                // A path containing a space is wrapped in double quotes so it
                                // stays one argument.
                                if (tpl.Item1.Any(c => c == ' ')) { Clipboard.SetText("del \"" + tpl.Item1 + "\""); }
                                else { Clipboard.SetText("del " + tpl.Item1); }
                            }
                            else if (tag == "Delete Others")
                            {
                                // Finds the row that holds this exact pair; if none does, the
                                // clipboard gets an error word instead of commands.
                                Tuple<ProductObj, string, int, ObservableCollection<Tuple<string, ImageDetails>>> duplicate = ProductDuplicates.FirstOrDefault(dup => dup.Item4.Contains(tpl));
                                if (duplicate != null)
                                {
                                    List<string> clip = new List<string>();
                                    foreach (var itm in duplicate.Item4)
                                    {
                                        if (itm != tpl)
                                        {
                                            if (itm.Item1.Any(c => c == ' ')) { clip.Add("del \"" + itm.Item1 + "\""); }
                                            else { clip.Add("del " + itm.Item1); }
                                        }
                                    }
                                    // With more than one command a trailing empty line is added,
                                    // so the pasted text ends with a line break after the last
                                    // command.
                                    if (clip.Count > 1) { clip.Add(string.Empty); }
                                    Clipboard.SetText(String.Join("\r\n", clip));
                                }
                                else { Clipboard.SetText(SpannerLanguage.Error); }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        /// <summary>
        /// Joins the details of every row, each header followed by its file lines, into one
        /// clipboard text.
        /// </summary>
        private void JellyButton_CopyAllDuplicateDetails_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(String.Join("\r\n", ProductDuplicates.SelectMany(dup => DuplicateDetails(dup))));
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        /// <summary>
        /// Re-checks a single product: its row is removed, the product is appended to the search
        /// queue and the search step runs at once.
        /// </summary>
        private void JellyButton_UpdateDuplicate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JellyButton jellyButton = sender as JellyButton;
                if (jellyButton != null)
                {
                    if (jellyButton.DataContext is Tuple<ProductObj, string, int, ObservableCollection<Tuple<string, ConsolidateImages.ImageDetails>>> dup)
                    {
                        ProductDuplicates.Remove(dup);
                        // If the search chain has already finished, calling the step directly
                        // starts it again, and when the queue empties it moves on to loading the
                        // new files.
                        productDuplicateSearch.Add(dup.Item1);
                        CheckAProductForDuplicates();
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        /// <summary>
        /// Drops all rows and pending file loads, then restarts the search over every product.
        /// </summary>
        private void JellyButton_UpdateAllDuplicates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ProductDuplicates.Clear();
                duplicateImageLoad.Clear();
                // SearchForProductDuplicates replaces the product queue with a new full list, so
                // any products still waiting from an earlier search are not checked twice.
                SearchForProductDuplicates();
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

    }
}
