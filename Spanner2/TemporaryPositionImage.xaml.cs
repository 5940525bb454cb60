/*
 * Shows the six side images of one position for one merch style and lets the user replace them
 * from a file or the clipboard. The window is its own DataContext. Each side image lives in a
 * private field that is exposed by a read-only property, and bindings learn of a change only
 * through the PropertyChanged calls made after a field is written. GetImages fills the fields by
 * looking up each side first in the position's 3D faces, then in its front-on drawings, then in
 * its stored side image. SetImage writes a chosen image back into those same faces and drawings.
 * Changing MerchIndex clears and reloads all six images, while SideIndex only records which side
 * is selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for TemporaryPositionImage.xaml
    /// </summary>
    public partial class TemporaryPositionImage : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName would fill in the caller's name, but every call in this class passes
        /// the property name explicitly.
        /// </summary>
        void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Lets other code raise a change notification for any property of this window by name.
        /// </summary>
        public void CallPropertyChanged(string propertyName) { NotifyPropertyChanged(propertyName); }
        public PositionObj PositionEdit { get; set; }
        private int merchIndex;
        /// <summary>
        /// The fields are cleared before reloading because GetImage leaves a field untouched when
        /// it finds nothing. Without the clear, a side with no image for the new merch style would
        /// keep showing the old style's picture. There is no equality check, so assigning the
        /// current value still reloads everything.
        /// </summary>
        public int MerchIndex { get { return merchIndex; } set { merchIndex = value; ClearImages(); GetImages(); NotifyPropertyChanged("MerchIndex"); } }
        private int sideIndex;
        /// <summary>
        /// Zero-based side index from 0 to 5, while GetImage and SetImage number sides 1 to 6, so
        /// side n has SideIndex n - 1. Setting it does not reload any images.
        /// </summary>
        public int SideIndex { get { return sideIndex; } set { sideIndex = value; NotifyPropertyChanged("SideIndex"); } }
        /// <summary>
        /// Cached image for each side. Null means no source gave an image for the current merch
        /// index.
        /// </summary>
        private BitmapSource? frontImage;
        private BitmapSource? rightImage;
        private BitmapSource? topImage;
        private BitmapSource? bottomImage;
        private BitmapSource? leftImage;
        private BitmapSource? backImage;
        public BitmapSource? FrontImage { get { return frontImage; } }
        public BitmapSource? RightImage { get { return rightImage; } }
        public BitmapSource? TopImage { get { return topImage; } }
        public BitmapSource? BottomImage { get { return bottomImage; } }
        public BitmapSource? LeftImage { get { return leftImage; } }
        public BitmapSource? BackImage { get { return backImage; } }
        public TemporaryPositionImage(PositionObj positionEdit)
        {
            InitializeComponent();
            PositionEdit = positionEdit;
            try
            {
                // The fields are set directly rather than through the properties, so nothing
                // reloads or notifies before the single GetImages call below.
                merchIndex = positionEdit.MerchStyleIndex(positionEdit.MerchStyle);
                // Integer division turns the orientation into a 1-based side number, and one is
                // then subtracted. For example, Orientation 12 gives 12 / 4 - 1 = 2, and every
                // value from 12 to 15 gives the same result.
                sideIndex = positionEdit.Orientation / 4 - 1;
                GetImages();
            }
            catch (Exception ex)
            {
                // Any failure while reading the position is reported and the window is closed.
                // DataContext is still assigned after the catch.
                MainWindow.SharedApp.ProcessError(ex);
                Close();
            }
            DataContext = this;
        }
        /// <summary>
        /// Raises one notification for each of the six side properties so that all bound images
        /// refresh together.
        /// </summary>
        private void NotifyImages()
        {
            NotifyPropertyChanged("FrontImage");
            NotifyPropertyChanged("RightImage");
            NotifyPropertyChanged("TopImage");
            NotifyPropertyChanged("BottomImage");
            NotifyPropertyChanged("LeftImage");
            NotifyPropertyChanged("BackImage");
        }
        private void ClearImages()
        {
            frontImage = null;
            rightImage = null;
            topImage = null;
            bottomImage = null;
            leftImage = null;
            backImage = null;
            NotifyImages();
        }
        private void GetImages()
        {
            // Sides are numbered 1 to 6, matching the switch in GetImage: front, right, top,
            // bottom, left, back. A single notification batch follows all six lookups.
            for (int dindx = 1; dindx < 7; dindx++)
                GetImage(dindx);
            NotifyImages();
        }
        /// <summary>
        /// Finds one side's image by trying three sources in turn and stopping at the first that
        /// yields one. The result is written to the field for that side number.
        /// </summary>
        private void GetImage(int indx)
        {
            BitmapSource? bms = null;
            // Flattens the nested face lists and keeps faces for this side and merch type that
            // have an image and a non-negative facing type. Of those, it takes the face with the
            // smallest facing type. For example, faces with facing types 3 and 1 on side 2 give
            // the type 1 image.
            ThreeDFaceObj? fc = PositionEdit.threeDFaces.SelectMany(fcs => fcs).Where(fc => (fc.facingType >= 0) && (fc.side == indx) && (fc.merchType == merchIndex) && (fc.FaceImageSource != null)).OrderBy(fc => fc.facingType).FirstOrDefault();
            if (fc != null)
                bms = fc.FaceImageSource;
            if (bms == null)
            {
                // Falls back to the first front-on drawing whose side code maps to this side
                // number and that has a fill image. Matching drawings without a fill are skipped.
                foreach (FrontOnDrawingObj fod in PositionEdit.NonNullDrawings)
                {
                    if (DiceSide(fod.facingType, fod.side) == indx)
                    {
                        if (fod.FillImageSource != null)
                        {
                            bms = fod.FillImageSource;
                            break;
                        }
                    }
                }
            }
            if (bms == null)
            {
                // The last fallback is the position's own image for this side, with 0 passed as
                // the second argument.
                bms = PositionEdit.SideImage(indx, 0);
            }
            // When all three sources are empty, the field keeps its previous value.
            if (bms != null)
            {
                switch (indx)
                {
                    case 1:
                        frontImage = bms;
                        break;
                    case 2:
                        rightImage = bms;
                        break;
                    case 3:
                        topImage = bms;
                        break;
                    case 4:
                        bottomImage = bms;
                        break;
                    case 5:
                        leftImage = bms;
                        break;
                    case 6:
                        backImage = bms;
                        break;
                }
            }
        }
        /// <summary>
        /// Maps a drawing's side code to a side number from 1 to 6. Code 1 is the facing's front
        /// side, code 2 its top side, and code 0 the side opposite the top. Opposite sides add up
        /// to 7 as on a die, so a top of 3 gives 4, the bottom. Any other code yields -17, which
        /// equals no side number.
        /// </summary>
        private int DiceSide(int facingTypeIndex, int frontOnDrawingSide)
        {
            if (frontOnDrawingSide == 1)
                return PositionEdit.FrontSide(facingTypeIndex);
            else if (frontOnDrawingSide == 2)
                return PositionEdit.TopOrientation(facingTypeIndex)/4;
            else if (frontOnDrawingSide == 0)
                return 7 - (PositionEdit.TopOrientation(facingTypeIndex) / 4);
            return -17;
        }
        /// <summary>
        /// Returns the code under which side indx appears for a facing type: 1 for front, 2 for
        /// top, 0 for the side opposite the top. It returns -17 when indx is none of these. Front
        /// is tested first, so it wins if two tests match.
        /// </summary>
        private int FrontOnDrawingSide(int facingTypeIndex, int indx)
        {
            if (PositionEdit.FrontSide(facingTypeIndex) == indx)
                return 1;
            int topSide = PositionEdit.TopOrientation(PositionEdit.FacingTypeOrientation(facingTypeIndex))/4;
            if (topSide == indx)
                return 2;
            if (7 - topSide == indx)
                return 0;
            return -17;
        }
        /// <summary>
        /// Stores a new image for side indx in every place GetImage can read it from, then updates
        /// the cached field.
        /// </summary>
        private void SetImage(BitmapSource bms, int indx)
        {
            foreach (List<ThreeDFaceObj> fcs in PositionEdit.threeDFaces)
            {
                foreach (ThreeDFaceObj fc in fcs)
                {
                    // Every matching face gets the image, not only the lowest facing type that
                    // GetImage reads, so all facings of this merch type on this side share it.
                    if ((fc.side == indx) && (fc.merchType == merchIndex) && (fc.facingType >= 0))
                    {
                        fc.FaceImageSource = bms;
                    }
                }
            }
            // A drawing is updated when its side code equals the code under which indx appears for
            // its facing type. Facing types that do not show this side yield -17.
            foreach (FrontOnDrawingObj fod in PositionEdit.NonNullDrawings)
                if (fod.side == FrontOnDrawingSide(fod.facingType, indx))
                {
                    fod.FillImageSource = bms;
                }
            // Only the one changed property is notified, unlike GetImages.
            switch (indx)
            {
                case 1:
                    frontImage = bms;
                    NotifyPropertyChanged("FrontImage");
                    break;
                case 2:
                    rightImage = bms;
                    NotifyPropertyChanged("RightImage");
                    break;
                case 3:
                    topImage = bms;
                    NotifyPropertyChanged("TopImage");
                    break;
                case 4:
                    bottomImage = bms;
                    NotifyPropertyChanged("BottomImage");
                    break;
                case 5:
                    leftImage = bms;
                    NotifyPropertyChanged("LeftImage");
                    break;
                case 6:
                    backImage = bms;
                    NotifyPropertyChanged("BackImage");
                    break;
            }
        }
        /// <summary>
        /// Loads an image from a file for the side whose rectangle or picture opened the context
        /// menu. The menu's PlacementTarget is the element that was clicked.
        /// </summary>
        private void MenuItem_PositionLoadImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem menuItem)
                {
                    if (menuItem.Parent is ContextMenu contextMenu)
                    {
                        // -1 means no side was found. A tag that is not a number makes
                        // Convert.ToInt32 throw, and the catch reports it.
                        int indx = -1;
                        if (contextMenu.PlacementTarget is Rectangle rectangle)
                        {
                            if (rectangle.Tag is string str)
                            {
                                // Tags on the pictures are 1 to 6 and match SetImage's side
                                // numbers. The rectangle tags are 0 to 5, so one is added.
                                indx = Convert.ToInt32(str) + 1;
                            }
                        }
                        else if (contextMenu.PlacementTarget is Image image)
                        {
                            if (image.Tag is string str)
                            {
                                indx = Convert.ToInt32(str);
                            }
                        }
                        if (indx > -1)
                        {
                            // A null result leaves every face, drawing and field unchanged.
                            BitmapSource? bms = MainWindow.SharedApp.OpenImage();
                            if (bms != null)
                                SetImage(bms, indx);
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
        /// Uses the same side lookup as the load handler, but takes the image from the clipboard.
        /// </summary>
        private void MenuItem_PositionPasteImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem menuItem)
                {
                    if (menuItem.Parent is ContextMenu contextMenu)
                    {
                        int indx = -1;
                        if (contextMenu.PlacementTarget is Rectangle rectangle)
                        {
                            if (rectangle.Tag is string str)
                            {
                                indx = Convert.ToInt32(str) + 1;
                            }
                        }
                        else if (contextMenu.PlacementTarget is Image image)
                        {
                            if (image.Tag is string str)
                            {
                                indx = Convert.ToInt32(str);
                            }
                        }
                        // When the clipboard holds no image, nothing is set.
                        if ((indx > -1) && Clipboard.ContainsImage())
                        {
                            SetImage(Clipboard.GetImage(), indx);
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
        /// Rectangle tags are already zero-based, so the parsed number becomes SideIndex directly.
        /// An equal value is skipped to avoid a redundant notification, and non-numeric tags are
        /// ignored by TryParse.
        /// </summary>
        private void Rectangle_SelectSide_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Rectangle rectangle)
                {
                    if (rectangle.Tag is string str)
                    {
                        if (int.TryParse(str, out int indx))
                        {
                            if (indx != SideIndex)
                            {
                                SideIndex = indx;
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
        /// Picture tags are 1-based, so one is subtracted, and the comparison uses SideIndex + 1
        /// for the same reason. For example, tag 3 gives SideIndex 2.
        /// </summary>
        private void Image_SelectSide_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Image image)
                {
                    if (image.Tag is string str)
                    {
                        if (int.TryParse(str, out int indx))
                        {
                            if (indx != SideIndex + 1)
                            {
                                SideIndex = indx - 1;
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
        /// Scales and positions Canvas_Container so the bounding box of all shown drawings fits the
        /// canvas without changing its aspect ratio. Zero sizes are skipped.
        /// </summary>
        private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (e.NewSize.Width > 0)
                {
                    if (e.NewSize.Height > 0)
                    {
                        // The sideIndex test is the same for every drawing, so no drawing is used
                        // while sideIndex is negative.
                        List<FrontOnDrawingObj> fods = PositionEdit.NonNullDrawings.Where(fod => ((fod.facingType >= 0) && (sideIndex >= 0))).ToList();
                        if (fods.Count > 0)
                        {
                            double minY = fods.Min(fod => fod.Y);
                            double maxY = fods.Max(fod => fod.Y + fod.Height);
                            double minX = fods.Min(fod => fod.X);
                            double maxX = fods.Max(fod => fod.X + fod.Width);
                            double widthScale = e.NewSize.Width / (maxX - minX);
                            double heightScale = e.NewSize.Height / (maxY - minY);
                            // Worked example: a 400 by 300 canvas and drawings spanning X 0 to 200
                            // and Y 0 to 50 give widthScale 2 and heightScale 6. The smaller
                            // value, 2, is used so the wider dimension just fits.
                            double scale = Math.Min(widthScale, heightScale);
                            ScaleTransform st = new ScaleTransform(scale, scale);
                            Canvas_Container.RenderTransform = st;
                            // When width has spare room, the box is placed by minY at the bottom
                            // and centred horizontally. Otherwise it is placed by minX on the left
                            // and centred vertically. In the example above, Left is 0 and Bottom
                            // is 150 - 2 × 25 = 100.
                            if (widthScale > heightScale)
                            {
                                Canvas.SetBottom(Canvas_Container, -scale * minY);
                                double x = minX / 2 + maxX / 2;
                                Canvas.SetLeft(Canvas_Container, e.NewSize.Width / 2.0 - scale * x);
                            }
                            else
                            {
                                Canvas.SetLeft(Canvas_Container, -scale * minX);
                                double y = minY / 2 + maxY / 2;
                                Canvas.SetBottom(Canvas_Container, e.NewSize.Height / 2.0 - scale * y);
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
        /// Shows menu items tagged "Paste" only while the clipboard holds an image. Other items are
        /// left as they are.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ContextMenu contextMenu)
                {
                    foreach (MenuItem item in contextMenu.Items.OfType<MenuItem>())
                    {
                        if ((item.Tag is string str) && (str == "Paste"))
                        {
                            item.Visibility = Clipboard.ContainsImage() ? Visibility.Visible : Visibility.Collapsed;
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
        /// Sets the image of only the one drawing bound to the menu item, unlike the side handlers,
        /// which go through SetImage. The window's side image properties are not refreshed.
        /// </summary>
        private void MenuItem_FacingLoadImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem menuItem)
                {
                    if (menuItem.DataContext is FrontOnDrawingObj fod)
                    {
                        BitmapSource? bms = MainWindow.SharedApp.OpenImage();
                        if (bms != null)
                            fod.FillImageSource = bms;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Clipboard version of the facing load handler. It does nothing when the clipboard holds
        /// no image.
        /// </summary>
        private void MenuItem_FacingPasteImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem menuItem)
                {
                    if (menuItem.DataContext is FrontOnDrawingObj fod)
                        if (Clipboard.ContainsImage())
                            fod.FillImageSource = Clipboard.GetImage();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Keeps only drawings with a non-negative side code and facing type. The facing-type rule
        /// is the same one Canvas_SizeChanged uses.
        /// </summary>
        private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        {
            e.Accepted = (e.Item is FrontOnDrawingObj fod) && (fod.side >= 0) && !(fod.facingType < 0);
        }
    }
}
