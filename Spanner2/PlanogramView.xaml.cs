/*
 * Shows one planogram of a document front-on and turns mouse, keyboard and command input into
 * calls on that planogram, its document and the shared application object. Setting Planogram or
 * Doc keeps the two in step, so the window edits a planogram of its current document. A click
 * selects objects, and a double-click opens a modal editor chosen by object type. A preview
 * mouse-down arms a drag, MouseMove starts it, and DragOver and Drop route the packed DataObject
 * to planogram methods by action and type. Every handler passes exceptions to the application's
 * error handler when a document is set and swallows them otherwise.
 */
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Xml.Linq;
using Spanner2;
using static System.Net.Mime.MediaTypeNames;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for planogramView.xaml
    /// </summary>
    /// 
    public partial class PlanogramView : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged
    {
        #region methods:
        // Create the OnPropertyChanged method to raise the event
        // The calling member's name will be used as the parameter.
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            // Raises PropertyChanged with the given name, or with the calling member's name when
            // none is passed; with no subscribers it does nothing.
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        // Declare the event
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region LocaVars:

        /// <summary>
        /// Document whose undo stacks, clipboard and error handler the commands use; kept in step
        /// with planogram through the two property setters.
        /// </summary>
        private DocumentObj doc;
        /// <summary>
        /// Planogram shown and edited here; its selection drives the commands, mouse and key
        /// handlers.
        /// </summary>
        private PlanogramObj planogram;
        /// <summary>
        /// Mouse-down point in Grid_FrontOnDrawings pixels, recorded by the preview mouse-down
        /// handlers and packed into the drag data as the drag origin.
        /// </summary>
        public System.Windows.Point dragStartPoint;
        /// <summary>
        /// Armed by the preview mouse-down handlers and cleared on drop or Escape; MouseMove only
        /// starts a drag while it is true.
        /// </summary>
        private bool dragable;
        /// <summary>
        /// Horizontal position of the drawing grid's origin inside the main work area, never
        /// negative; recomputed on size changes and published through GridOffsetLeft.
        /// </summary>
        private double gridOffsetLeft;
        /// <summary>
        /// Vertical counterpart of gridOffsetLeft, taken from the Y of the grid's top-left corner
        /// and clamped at 0 the same way.
        /// </summary>
        private double gridOffsetBottom;
        #endregion

        #region Properties:

        /// <summary>
        /// Setting the document also picks a planogram: the first one when none is set, or the
        /// first one when the current planogram belongs to another document. With an empty
        /// planogram list the current planogram is kept.
        /// </summary>
        public DocumentObj Doc
        { get { return this.doc; } set
            {
                // The field is stored before the planogram check, so the Planogram setter, which
                // compares against this.doc, does not set Doc again when the chosen planogram's
                // Doc is this document.
                this.doc = value;
                NotifyPropertyChanged("Doc");
                if (this.Planogram== null)
                {
                    if (doc.Planograms.Count > 0)
                    {
                        this.Planogram= doc.Planograms[0];
                    }
                }
                else
                {
                    // A planogram whose Doc differs from the new document is replaced; one already
                    // in it is left alone.
                    if (doc.Planograms.Count > 0 && this.Planogram.Doc != doc)
                    {
                        this.Planogram = doc.Planograms[0];
                    }
                }
            } 
        }
        /// <summary>
        /// Setting a planogram also switches Doc to the planogram's document when they differ, and
        /// the Doc setter then leaves the planogram alone because its Doc now matches. For example,
        /// the constructor's call sets planogram, then Doc, then stops.
        /// </summary>
        public PlanogramObj Planogram
        { get { return this.planogram; } set{this.planogram =value; NotifyPropertyChanged("Planogram");
                if (this.doc == null || this.doc!= value.Doc)   {Doc = value.Doc; }
            } }
        /// <summary>
        /// Bindable X offset of the drawing grid inside the main work area; the setter notifies on
        /// every set, even when the value is unchanged.
        /// </summary>
        public double GridOffsetLeft
        {
            get { return gridOffsetLeft; }
            set
            {
                gridOffsetLeft = value;
                NotifyPropertyChanged("GridOffsetLeft");
            }
        }
        /// <summary>
        /// Bindable Y offset; CalculateGridOffsets derives both offsets.
        /// </summary>
        public double GridOffsetBottom
        {
            get { return gridOffsetBottom; }
            set
            {
                gridOffsetBottom = value;
                NotifyPropertyChanged("GridOffsetBottom");
            }
        }

        #endregion

        #region Events:
        /// <summary>
        /// The planogram is set through the Planogram setter, so Doc is filled in too and errors
        /// can be reported from the start; InitializeComponent runs first so the XAML elements
        /// exist before the change notifications are raised.
        /// </summary>
        public PlanogramView(PlanogramObj pln)
        {
            InitializeComponent();
            this.Planogram= pln;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                
                // A virtual screen wider than the primary one means more than one monitor. The
                // window is then moved onto another monitor before it is maximised. A negative
                // VirtualScreenLeft, such as -1920, means a monitor lies left of the primary, and
                // the window moves there; otherwise it moves just past the primary's right edge.
                if (SystemParameters.VirtualScreenWidth > SystemParameters.PrimaryScreenWidth)
                {

                    if (SystemParameters.VirtualScreenLeft < 0)
                    {
                        this.Left = SystemParameters.VirtualScreenLeft;
                    }
                    else
                    {
                        this.Left = SystemParameters.PrimaryScreenWidth;
                    }

                }
                // Maximising after setting Left makes the window fill the monitor it now sits on.
                this.WindowState = WindowState.Maximized;
            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        #region Copy Paste:
        /// <summary>
        /// Copy is enabled only with a document, a planogram and at least one selected object; WPF
        /// re-queries this as focus and input change.
        /// </summary>
        private void Copy_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = doc != null && this.planogram != null && this.planogram.SelectedObject.Count > 0;

            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        private void Copy_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (doc != null && this.Planogram != null)
                {
                    // The mode string is stored on the application object before
                    // CopySelectedObjects runs; Cut_Executed differs only in storing "Cut".
                    Doc.App.clipboardMode = "Copy";
                    Doc.App.CopySelectedObjects();

                }

            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        private void Paste_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Paste needs a non-empty application clipboard and a clipboard type index from 1
                // to 4; an index of 0, or of 5 and above, keeps Paste disabled.
                e.CanExecute = this.Doc != null && this.planogram!= null && doc.App.SpannerClipboard.Count > 0 && doc.App.ClipboardTypeIndex > 0 && doc.App.ClipboardTypeIndex < 5;

            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        private void Paste_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (doc != null && planogram!= null)
                {
                    // Pasting is done by the application object, not by this window's planogram;
                    // the planogram check only gates the call.
                    doc.App.PasteSpannerClipboard();
                }

            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        private void Cut_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = doc != null && planogram != null && planogram.SelectedObject.Count > 0;

            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        private void Cut_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Cut stores the "Cut" mode and copies the selection; this handler removes nothing
                // itself.
                doc.App.clipboardMode = "Cut";
                this.Doc.App.CopySelectedObjects();

            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }
        #endregion

        #region Undo:

        private void Undo_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Undo and Redo act on the document's stacks, so they apply to whichever planogram
                // of the document was changed, not only the one shown.
                e.CanExecute = doc != null && this.doc.Undos.Count > 0;

            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        private void Undo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (doc != null)
                {
                    // UndoOne steps back one entry; the Undos.Count check in CanExecute keeps this
                    // from running on an empty stack.
                    doc.UndoOne();

                }

            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        private void Redo_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Redo needs a non-empty redo stack; RedoOne reapplies one entry.
                e.CanExecute = doc != null && this.doc.Redos.Count > 0;

            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        private void Redo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (doc != null)
                {
                    doc.RedoOne();

                }

            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        private void Delete_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Delete needs a selection; Executed checks the count again before deleting.
                e.CanExecute = doc != null && this.planogram != null && planogram.SelectedObject.Count > 0;

            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        private void Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (doc != null && planogram!= null)
                {
                    if(planogram.SelectedObject.Count>0)
                    {
                        Planogram.DeleteSelectedObjects();
                    }
                    

                }

            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        private void SelectAll_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Select All is enabled only while something is already selected, so with an empty
                // selection the command stays disabled.
                e.CanExecute = doc != null && this.planogram != null && planogram.SelectedObject.Count > 0;

            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        private void SelectAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (Planogram != null)
                {
                    Planogram.SelectAll();

                }

            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        #endregion

        #region 2D FrontOn:

        /// <summary>
        /// Keeps the selected object in view while zooming by shifting the scroll offsets by how
        /// far the zoom moves it. The slider value maps to a scale of 10^(value × 0.000001), so 0
        /// gives 1, 500000 gives about 3.16 and 1000000 gives 10.
        /// </summary>
        private void Slider_FrontOnZoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try 
            {
                if (Planogram.SelectedObject.Count > 0 && Planogram != null)
                {
                    double scale = Math.Pow(10, (e.NewValue * .000001));
                    double oldScale = Math.Pow(10, (e.OldValue * .000001));

                    // Only the first selected object steers the scroll; its encapsulate bounds
                    // give X, X2, Y, Y2, Width and Height in planogram units.
                    EncapsulateObj en = Planogram.SelectedObject[0].encapsulate;
                    // Content size in pixels at the new scale, at 96 pixels per 25400 units: a
                    // Width64 of 2540000 at scale 1 is 9600 pixels.
                    double newWidth = 96 * Planogram.Width64 * scale / 25400;
                    double newHeight = 96 * Planogram.Height64 * scale / 25400;
                    // Horizontal scrolling is adjusted only when the zoomed content is wider than
                    // the viewport; otherwise there is nothing to scroll.
                    if (newWidth > ScrollViewer_FrontOnDrawings.ViewportWidth)
                    {
                        double scrollOffset;

                        // Object centre in pixels at scale 1; 48 is half of 96 and averages X and
                        // X2. X 254000 and X2 508000 give 1440.
                        double xmid = 48.0 * (en.X + en.X2) / 25400;
                        double screenXmid = ScrollViewer_FrontOnDrawings.HorizontalOffset + (this.ScrollViewer_FrontOnDrawings.ViewportWidth / 2);
                        // When zooming in while the enlarged object still fits the viewport, one
                        // edge is held still instead of the centre. If the centre, at the average
                        // of old and new scale, lies right of the viewport centre, the right edge
                        // X2 is anchored and the object grows leftwards; otherwise the left edge X
                        // is anchored.
                        if (((e.NewValue > e.OldValue) && ((scale * 96 * en.Width / 25400) < this.ScrollViewer_FrontOnDrawings.ViewportWidth)))
                        {
                            if (((oldScale + scale) * xmid / 2) > screenXmid)
                            {
                                scrollOffset = 96 * en.X2 * (scale - oldScale) / 25400;
                            }
                            else
                            {
                                scrollOffset = 96 * en.X * (scale - oldScale) / 25400;
                            }
                        }
                        else
                        {
                            // A point at pixel p × oldScale moves to p × scale, so adding p ×
                            // (scale − oldScale) keeps it at the same screen place: a centre of
                            // 1440 going from scale 1 to 1.1 shifts the offset by 144.
                            scrollOffset = xmid * (scale - oldScale);
                        }
                        // The new offset is clamped between 0 and content width minus viewport
                        // width, the valid scroll range.
                        ScrollViewer_FrontOnDrawings.ScrollToHorizontalOffset(Math.Min(newWidth - ScrollViewer_FrontOnDrawings.ViewportWidth, Math.Max(0, ScrollViewer_FrontOnDrawings.HorizontalOffset + scrollOffset)));
                    }
                    if (newHeight > ScrollViewer_FrontOnDrawings.ViewportHeight)
                    {
                        double scrollOffset;
                        // Planogram Y grows upwards and screen Y downwards, so the centre is
                        // measured down from Height64; (Y + Y2) / 2 is already averaged here,
                        // hence 96 rather than 48.
                        double ymid = 96.0 * (Planogram.Height64 - ((en.Y + en.Y2) / 2)) / 25400;

                        double screenYmid = ScrollViewer_FrontOnDrawings.VerticalOffset + (this.ScrollViewer_FrontOnDrawings.ViewportHeight / 2);
                        // Same edge anchoring as horizontally: a centre below the viewport centre
                        // anchors the bottom edge, Height64 − Y; otherwise the top edge, Height64
                        // − Y2, is anchored.
                        if (((e.NewValue > e.OldValue) && ((scale * 96 * en.Height / 25400) < this.ScrollViewer_FrontOnDrawings.ViewportHeight)))
                        {
                            if (((oldScale + scale) * ymid / 2) > screenYmid)
                            {
                                scrollOffset = 96 * (Planogram.Height64 - en.Y) * (scale - oldScale) / 25400;
                            }
                            else
                            {
                                scrollOffset = 96 * (Planogram.Height64 - en.Y2) * (scale - oldScale) / 25400;
                            }
                        }
                        else
                        {
                            scrollOffset = ymid * (scale - oldScale);
                        }
                        // Clamped to the vertical scroll range the same way as the horizontal
                        // offset.
                        ScrollViewer_FrontOnDrawings.ScrollToVerticalOffset(Math.Min(newHeight - ScrollViewer_FrontOnDrawings.ViewportHeight, Math.Max(0, ScrollViewer_FrontOnDrawings.VerticalOffset + scrollOffset)));
                    }
                }
            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        /// <summary>
        /// Fits the planogram to the work area using the mode string in the button's Tag, passed on
        /// unchanged to FitInScreen.
        /// </summary>
        private void Button_FitToScreen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button b = sender as Button;
                if (b != null && b.Tag != null)
                {
                    string s = b.Tag as string;
                    if (s != null)
                    {
                        // Requiring a height above 20 keeps the height passed after subtracting 20
                        // positive; nothing happens without front-on drawings.
                        if (this.Planogram!= null && this.Planogram.FrontOnDrawings.Count > 0 && this.Grid_MainWorkArea.ActualHeight > 20 && this.Grid_MainWorkArea.ActualWidth > 0)
                        {
                            Planogram.FitInScreen(Grid_MainWorkArea.ActualHeight - 20, Grid_MainWorkArea.ActualWidth, s);
                        }
                    }
                }
            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }
        #region selecting objects:
        /// <summary>
        /// Selects the clicked drawing's object and, on a double-click, opens a modal editor for
        /// it. Shift calls ShiftSelect, Ctrl adds with SelectObject, and Shift wins when both are
        /// held.
        /// </summary>
        private void FrontOnDrawing_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (sender is FrameworkElement && Planogram!= null)
                {
                    // The element's DataContext is expected to be a FrontOnDrawingObj; ObjectOf is
                    // the planogram object it depicts.
                    FrontOnDrawingObj f = (sender as FrameworkElement).DataContext as FrontOnDrawingObj;
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        Planogram.ShiftSelect(f.ObjectOf);
                    }
                    else if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        Planogram.SelectObject(f.ObjectOf);

                    }
                    else
                    {
                        // Plain click: clearing first leaves just the clicked object selected.
                        Planogram.DeSelectAll();
                        Planogram.SelectObject(f.ObjectOf);
                    }
                    // A ClickCount above 1 is a double-click; the selection above has already been
                    // made, so the editor opens on a selected object.
                    if (e.ClickCount > 1)
                    {
                        // A position's editor is picked by the type of the fitting it sits on; a
                        // fitting type not listed opens nothing.
                        if (f.ObjectOf.typeIndex == PhysicalObj.TypeIndexPosition)
                        {
                            PositionObj po = (PositionObj)f.ObjectOf;
                            // Shelf and Curved Shelf share the shelf position editor.
                            if (po.Fitting.FittingType == "Shelf" || po.Fitting.FittingType == "Curved Shelf")
                            {
                                PositionEditor pe = new PositionEditor(po);
                                // Setting Owner keeps the dialog above this window; ShowDialog
                                // blocks until the editor closes.
                                pe.Owner = this;
                                pe.ShowDialog();
                            }
                            else if (po.Fitting.FittingType == "Bar")
                            {
                                PositionEditorBar peb = new PositionEditorBar(po);
                                peb.Owner = this;
                                peb.ShowDialog();

                            }

                            else if (po.Fitting.FittingType == "Table")
                            {
                                PositionEditorTable pett = new PositionEditorTable(po);
                                pett.Owner = this;
                                pett.ShowDialog();

                            }
                            else if (po.Fitting.FittingType.StartsWith("Pegboard"))
                            {
                                // The Pegboard test matches by prefix, so any fitting type
                                // starting with Pegboard, such as Pegboard Multi, uses this
                                // editor.
                                PositionEditorPegboard pep = new PositionEditorPegboard(po);
                                pep.Owner = this;
                                pep.ShowDialog();

                            }
                            else if (po.Fitting.FittingType == "Chest")
                            {
                                PositionEditorChest pec = new PositionEditorChest(po);
                                pec.Owner = this;
                                pec.ShowDialog();
                            }
                            else if (po.Fitting.FittingType == "Pallet")
                            {
                                PositionEditorPallet pepp = new PositionEditorPallet(po);
                                pepp.Owner = this;
                                pepp.ShowDialog();
                            }

                        }
                        else if (f.ObjectOf.typeIndex == PhysicalObj.TypeIndexBay)
                        {
                            // Bays have a single editor whatever their contents.
                            BayEditor be = new BayEditor((BayObj)f.ObjectOf);
                            be.Owner = this;
                            be.ShowDialog();
                        }
                        else if (f.ObjectOf.typeIndex == PhysicalObj.TypeIndexFitting)
                        {
                            FittingObj fo = (FittingObj)(f.ObjectOf);
                            if (fo != null)
                            {
                                // Fitting editors are chosen by exact type string; Pegboard and
                                // Pegboard Multi share one, and an unknown type opens nothing.
                                switch (fo.FittingType)
                                {
                                    case "Curved Shelf":
                                        {
                                            CurvedShelfEditor edS = new CurvedShelfEditor(fo);
                                            edS.Owner = this;
                                            edS.ShowDialog();
                                            break;
                                        }

                                    case "Shelf":
                                        {
                                            ShelfEditor edS = new ShelfEditor(fo);
                                            edS.Owner = this;
                                            edS.ShowDialog();
                                            break;
                                        }

                                    case "Chest":
                                        {
                                            ChestEditor ChestEd = new ChestEditor(fo);
                                            ChestEd.Owner = this;
                                            ChestEd.ShowDialog();
                                            break;
                                        }
                                    case "Bar":
                                        {
                                            BarEditor BarEd = new BarEditor(fo);
                                            BarEd.Owner = this;
                                            BarEd.ShowDialog();
                                            break;
                                        }
                                    case "Pegboard":
                                    case "Pegboard Multi":
                                        {
                                            PegboardEditor PegEd = new PegboardEditor(fo);
                                            PegEd.Owner = this;
                                            PegEd.ShowDialog();
                                            break;
                                        }
                                    case "Table":
                                        {
                                            DisplayTableEditor DtEd = new DisplayTableEditor(fo);
                                            DtEd.Owner = this;
                                            DtEd.ShowDialog();
                                            break;
                                        }
                                    case "Pallet":
                                        {
                                            PalletEditor PlEd = new PalletEditor(fo);
                                            PlEd.Owner = this;
                                            PlEd.ShowDialog();
                                            break;
                                        }
                                }




                            }
                        }
                        else if (f.ObjectOf.typeIndex == 4)
                        {
                            // Type index 4 is handled as a point of sale, the same index the drag
                            // handlers route to the point-of-sale methods.
                            PointOfSaleEditor pose = new PointOfSaleEditor((PointOfSaleObj)f.ObjectOf);
                            pose.Owner = this;
                            pose.ShowDialog();
                        }
                    }
                }
            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }
        #endregion
        #region dragging objects:
        /// <summary>
        /// Resize handles record the drag start the same way the drawings do; both are preview
        /// events, so they run before the drawing's MouseDown selection and before any MouseMove.
        /// </summary>
        private void Ellipse_Resizer_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // The start point is taken relative to Grid_FrontOnDrawings, the element the
                    // move and drop handlers also measure against, so differences stay in one
                    // coordinate space.
                    dragStartPoint = e.GetPosition(Grid_FrontOnDrawings);
                    dragable = true;
                }
            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        private void FrontOnDrawings_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    dragStartPoint = e.GetPosition(Grid_FrontOnDrawings);
                    dragable = true;
                }
            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }


        /// <summary>
        /// Starts a move or resize drag once the mouse passes the system drag distance with exactly
        /// one object selected. When no drag is under way, it collapses drag markers and updates
        /// disappearing objects under the pointer instead.
        /// </summary>
        private void Grid_FrontOnDrawingsParent_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed && dragable && Planogram != null)
                {
                    Vector diff = dragStartPoint - e.GetPosition(Grid_FrontOnDrawings);
                    // A drag starts only after the pointer moves more than the system minimum on
                    // either axis and with exactly one selected object, so small jitters during a
                    // click do not start one.
                    if (((Math.Abs(diff.X)) > SystemParameters.MinimumHorizontalDragDistance || (Math.Abs(diff.Y)) > SystemParameters.MinimumVerticalDragDistance) && Planogram.SelectedObjects.Count > 0 && Planogram.SelectedObject.Count == 1)
                    {
                        DataObject dataObj = new DataObject();
                        // Pressing on an Ellipse makes this a resize whose direction is the
                        // ellipse's Tag; pressing anything else is a move.
                        if (e.OriginalSource != null && e.OriginalSource is Ellipse)
                        {
                            var el = e.OriginalSource as Ellipse;
                            dataObj.SetData("Action", "ReSize");
                            dataObj.SetData("ReSizeDirection", el.Tag);
                        }
                        else
                        {
                            dataObj.SetData("Action", "Move");
                        }
                        // The type index tells DragOver and Drop which planogram method to call: 2
                        // for fittings, 3 or 5 for positions, 4 for points of sale.
                        dataObj.SetData("SelectedObjectType", Planogram.SelectedObject[0].typeIndex);
                        dataObj.SetData("DragStartPoint", dragStartPoint);

                        // The main window is looked up among the application's open windows; when
                        // it is absent, the offsets default to 0.
                        MainWindow mainWin = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();

                        // With the main window's front view tab selected, X is its drawing grid's
                        // left offset in the parent. Y is the gap between the bottom of the grid,
                        // scaled by PlanScale, and the parent's bottom.
                        if (mainWin != null && mainWin.TabItem_FrontView.IsSelected)
                        {
                            Point offsetFrom2dItemsControl = mainWin.Grid_FrontOnDrawings.TranslatePoint(new Point(0, 0), mainWin.Grid_FrontOnDrawingsParent);
                            dataObj.SetData("GridOffsetX", offsetFrom2dItemsControl.X);
                            dataObj.SetData("GridOffsetY", mainWin.Grid_FrontOnDrawingsParent.ActualHeight - mainWin.Grid_FrontOnDrawings.ActualHeight * Planogram.PlanScale - offsetFrom2dItemsControl.Y);
                        }
                        else
                        {
                            dataObj.SetData("GridOffsetX", 0.0);
                            dataObj.SetData("GridOffsetY", 0.0);
                        }
                        // The start point in planogram units is pixels × 25400 / 96 from the
                        // planogram's left, and Top64 minus the pixel depth because screen Y runs
                        // down. A start at (96, 192) is Left64 + 25400 across and Top64 − 50800
                        // up.
                        double spannerStartX = ((double)(25400)) * dragStartPoint.X / 96 + Planogram.Left64;
                        double spannerStartY = Planogram.Top64 - ((double)(25400)) * dragStartPoint.Y / 96;
                        dataObj.SetData("SpannerStartX", spannerStartX);
                        dataObj.SetData("SpannerStartY", spannerStartY);

                        // For a fitting, the drag also carries the object from
                        // MinimumVerticalFacingsObject together with its starting X and Y.
                        if (Planogram.SelectedObject[0] is FittingObj)
                        {
                            FittingObj fo = Planogram.SelectedObject[0] as FittingObj;

                            PhysicalObj po = fo.MinimumVerticalFacingsObject();
                            dataObj.SetData("MinimumVerticalFacingsObject", po);
                            dataObj.SetData("MinimumVerticalFacingsObjectX", po.encapsulate.X);
                            dataObj.SetData("MinimumVerticalFacingsObjectY", po.encapsulate.Y);

                            // The fitting and each of its positions go into IgnoreObjects.
                            List<PhysicalObj> ignoreObjects = new List<PhysicalObj>() { fo };
                            ignoreObjects.AddRange(fo.Positions);

                            dataObj.SetData("IgnoreObjects", ignoreObjects);
                        }

                        // DoDragDrop blocks until the drop or cancel; the pressed element is the
                        // drag source, and a new Rectangle stands in when the source is not a
                        // DependencyObject.
                        if (e.OriginalSource is DependencyObject)
                        {
                            DragDrop.DoDragDrop((DependencyObject)e.OriginalSource, dataObj, DragDropEffects.Move);
                        }
                        else
                        {
                            DragDrop.DoDragDrop(new Rectangle(), dataObj, DragDropEffects.Move);
                        }

                    }

                }
                else
                {
                    // With no drag under way, the insert marker and drag rectangle left from a
                    // drag are collapsed. If any point of sale has DisAppear set or any fitting is
                    // a Chest, the pointer is converted to planogram units for DisAppearance2D,
                    // taking Left64 and Top64 from the application's selected document's selected
                    // planogram.
                    if (doc != null)
                    {
                        if (Doc.App.InsertVisibility == "Visible")
                        {
                            Doc.App.InsertVisibility = "Collapsed";
                        }
                        if (Doc.App.DragRectangleVisibility == "Visible")
                        {
                            Doc.App.DragRectangleVisibility = "Collapsed";
                        }
                        if (Planogram != null && (Planogram.PointsOfSale.Any(ps => ps.DisAppear) || Planogram.Fittings.Any(ft => ft.FittingType == "Chest")))
                        {
                            Point ptlocation = e.GetPosition(Grid_FrontOnDrawings);
                            // Same conversion as the drag start, rounded to whole units by
                            // Convert.ToInt64: a pointer at X 48 gives Left64 + 12700.
                            Int64 myX = (Int64)Convert.ToInt64((25400.0 * ptlocation.X / 96)) + Doc.App.SelectedDocument.SelectedPlanogram.Left64;
                            Int64 myY = Doc.App.SelectedDocument.SelectedPlanogram.Top64 - ((Int64)Convert.ToInt64((25400.0 * ptlocation.Y / 96)));
                            Planogram.DisAppearance2D(myX, myY);
                        }
                    }

                }
            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        /// <summary>
        /// Gives live feedback while dragging over the drawings by passing the data object and the
        /// pointer, in Grid_FrontOnDrawings pixels, to the planogram method for its action and
        /// type. Move and AddProduct are routed by type, and ReSize is acted on only for points of
        /// sale; other actions and types do nothing.
        /// </summary>
        private void Grid_FrontOnDrawingsParent_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            try
            {
                if (doc != null && Planogram != null && (e.Data is DataObject))
                {
                    Point dropLocation = e.GetPosition(Grid_FrontOnDrawings);
                    DataObject data = (DataObject)e.Data;

                    object oAction = data.GetData("Action");
                    // GetData returns null for a missing format; the type and emptiness checks
                    // skip data without a usable Action.
                    if (oAction != null && oAction is string && !String.IsNullOrEmpty((string)oAction))
                    {
                        if ((string)oAction == "Move" || (string)oAction == "AddProduct")
                        {
                            object oType = data.GetData("SelectedObjectType");
                            if (oType != null && oType is int)
                            {
                                switch ((int)oType)
                                {
                                    case 2:
                                        Planogram.DragFitting2D(data, dropLocation);
                                        break;
                                    case 3:
                                    case 5:
                                        Planogram.DragPosition2D(data, dropLocation);
                                        break;
                                    case 4:
                                        Planogram.DragPointOfSaleMove2D(data, dropLocation);
                                        break;
                                    default:
                                        break;
                                }

                            }
                        }
                        else if ((string)oAction == "ReSize")
                        {
                            object oType = data.GetData("SelectedObjectType");
                            if (oType != null && oType is int)
                            {
                                if ((int)oType == 4)
                                {
                                    Planogram.DragPointOfSaleReSize2D(data, dropLocation);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        /// <summary>
        /// Completes the drag with the same routing as DragOver but calling the Drop methods;
        /// Position in Chest Move is also accepted here and routed by type like a move.
        /// </summary>
        private void Grid_FrontOnDrawingsParent_Drop(object sender, System.Windows.DragEventArgs e)
        {
            try
            {
                if ((e.Data is DataObject) && doc != null && Planogram != null)
                {
                    DataObject data = (DataObject)e.Data;
                    object oAction = data.GetData("Action");
                    if (oAction != null && oAction is string && !String.IsNullOrEmpty((string)oAction))
                    {
                        if ((string)oAction == "Move" || (string)oAction == "AddProduct" || (string)oAction == "Position in Chest Move")
                        {
                            object oType = data.GetData("SelectedObjectType");
                            if (oType != null && oType is int)
                            {
                                switch ((int)oType)
                                {
                                    case 2:
                                        Planogram.DropFitting(data);
                                        break;
                                    case 3:
                                    case 5:
                                        Planogram.DropPosition(data);
                                        break;
                                    case 4:
                                        Planogram.DropPointOfSaleMove(data);
                                        break;
                                    default:
                                        break;
                                }

                            }
                        }
                        else if ((string)oAction == "ReSize")
                        {
                            object oType = data.GetData("SelectedObjectType");
                            if (oType != null && oType is int)
                            {
                                if ((int)oType == 4)
                                {
                                    Planogram.DropPointOfSaleReSize(data);
                                }
                            }
                        }
                    }
                }
                // Disarmed after every drop, handled or not, so a later MouseMove needs a fresh
                // mouse-down to start another drag.
                dragable = false;
            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        /// <summary>
        /// Escape cancels the drag: the insert marker and drag rectangle are collapsed,
        /// FormatPointOfSaleResize is called on the planogram, and the drag is disarmed.
        /// </summary>
        private void Grid_FrontOnDrawingsParent_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            try
            {
                if (e.EscapePressed)
                {
                    if (Doc != null && Doc.App.InsertVisibility == "Visible")
                    {
                        Doc.App.InsertVisibility = "Collapsed";
                    }
                    if (Planogram != null)
                    {
                        Planogram.FormatPointOfSaleResize();
                    }
                    if (Doc != null)
                    {
                        Doc.App.DragRectangleVisibility = "Collapsed";
                    }
                    e.Action = DragAction.Cancel;
                    dragable = false;
                }
            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }


        #endregion

        #region Grid_FrontOnDrawings position:
        /// <summary>
        /// Translates the drawing grid's top-left into Grid_MainWorkArea coordinates and clamps
        /// each axis at 0, so a grid scrolled past the work area's edge reports 0 rather than a
        /// negative offset.
        /// </summary>
        private void CalculateGridOffsets()
        {
            Point offsetFrom2dItemsControl = Grid_FrontOnDrawings.TranslatePoint(new Point(0, 0), Grid_MainWorkArea);
            GridOffsetLeft = Math.Max(0, offsetFrom2dItemsControl.X);
            GridOffsetBottom = Math.Max(0, offsetFrom2dItemsControl.Y);
        }

        /// <summary>
        /// A size change of the grid, the resize canvas, the scroll viewer or the work area can
        /// move the grid, so each of the four handlers recomputes the offsets.
        /// </summary>
        private void Grid_FrontOnDrawings_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            CalculateGridOffsets();
        }

        private void Canvas_Resize_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            CalculateGridOffsets();
        }

        private void ScrollViewer_FrontOnDrawings_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            CalculateGridOffsets();
        }

        private void Grid_MainWorkArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            CalculateGridOffsets();
        }
        #endregion

        #endregion

        /// <summary>
        /// Keyboard shortcuts. Keys other than the zoom keys act only with a selection and without
        /// Ctrl, so Ctrl shortcuts are left to the clipboard commands; the type of the first object
        /// in SelectedObjects picks the branch.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (this.Planogram!= null)
                {
                    // Ctrl with keypad plus adds 50000 to ZoomCoefficient and Ctrl with keypad
                    // minus subtracts it; these work with or without a selection.
                    if (e.Key == Key.Add && (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl))) { this.Planogram.ZoomCoefficient += 50000; }
                    else if (e.Key == Key.Subtract && (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl))) { this.Planogram.ZoomCoefficient += -50000; }
                    else if (this.Planogram.SelectedObjects.Count > 0)
                    {
                        int SelectedObjectType = this.Planogram.SelectedObjects.First().typeIndex;
                        // The Key enum value is used as a number: in WPF's Key enum D0 to D9 are
                        // 34 to 43 and NumPad0 to NumPad9 are 74 to 83.
                        int AsciiNumber = Convert.ToInt32(e.Key);
                        if (!Keyboard.IsKeyDown(Key.RightCtrl) && !Keyboard.IsKeyDown(Key.LeftCtrl))//not control key on clipboard operations.
                        {
                            switch (SelectedObjectType)
                            {
                                case PhysicalObj.TypeIndexFitting:  // fitting object
                                    {
                                        switch (e.Key)
                                        {
                                            // Back and Delete do nothing here and are not marked
                                            // handled.
                                            case Key.Back:
                                                break;
                                            case Key.Delete:
                                                break;
                                            // D and U change the notch of every selected fitting,
                                            // passing true for D and false for U. D visits the
                                            // fittings in ascending Y and U in descending Y, and
                                            // OfType skips other selected types.
                                            case Key.D:
                                                {
                                                    foreach (FittingObj f in this.Planogram.SelectedObjects.OfType<FittingObj>().OrderBy(ft => ft.Y))
                                                    {
                                                        f.ChangeNotch(true);
                                                    }
                                                    e.Handled = true;
                                                    break;
                                                }

                                            case Key.U:
                                                {
                                                    foreach (FittingObj f in this.Planogram.SelectedObjects.OfType<FittingObj>().OrderByDescending(ft => ft.Y))
                                                    {
                                                        f.ChangeNotch(false);
                                                    }
                                                    e.Handled = true;
                                                    break;
                                                }
                                            default:
                                                break;

                                        }
                                        break;
                                    }
                                case PhysicalObj.TypeIndexPosition:  // position object
                                    {
                                        // Top-row digits set facings to the digit itself: key 3,
                                        // value 37, gives 37 − 34 = 3, and key 0 gives 0.
                                        if (AsciiNumber >= 34 && AsciiNumber <= 43)
                                        {
                                            this.Planogram.SetSlectedObjectsFacings(AsciiNumber - 34);
                                        }
                                        else if (AsciiNumber >= 74 && AsciiNumber <= 83)
                                        {
                                            // Keypad digits set facings the same way except keypad
                                            // 0, which gives 10; NumPad5, value 79, gives 5.
                                            this.Planogram.SetSlectedObjectsFacings(e.Key == Key.NumPad0 ? 10 : AsciiNumber - 74);
                                        }
                                        else
                                        {
                                            switch (e.Key)
                                            {
                                                case Key.Back:
                                                    break;
                                                case Key.Delete:
                                                    break;
                                                // L, R, U and D move the first object of
                                                // SelectedObject, cast to PositionObj, one step that
                                                // way; the key is marked handled even when nothing
                                                // is selected.
                                                case Key.L:
                                                    {
                                                        if (this.Planogram.SelectedObject.Count > 0)
                                                        {
                                                            this.Planogram.MovePositionLeft((PositionObj)this.Planogram.SelectedObject[0]);
                                                        }
                                                        e.Handled = true;
                                                        break;
                                                    }
                                                case Key.R:
                                                    {
                                                        if (this.Planogram.SelectedObject.Count > 0)
                                                        {
                                                            this.Planogram.MovePositionRight((PositionObj)this.Planogram.SelectedObject[0]);
                                                        }
                                                        e.Handled = true;
                                                        break;
                                                    }
                                                case Key.U:
                                                    {
                                                        if (this.Planogram.SelectedObject.Count > 0)
                                                        {
                                                            this.Planogram.MovePositionUp((PositionObj)this.Planogram.SelectedObject[0]);
                                                        }
                                                        e.Handled = true;
                                                        break;
                                                    }
                                                case Key.D:
                                                    {
                                                        if (this.Planogram.SelectedObject.Count > 0)
                                                        {
                                                            this.Planogram.MovePositionDown((PositionObj)this.Planogram.SelectedObject[0]);
                                                        }
                                                        e.Handled = true;
                                                        break;
                                                    }
                                                case Key.T:
                                                    {
                                                        // T, C, O and N set the merchandising style of the
                                                        // first selected position to Tray, Case, Other or
                                                        // Unit, then raise MerchStyle's change notification
                                                        // on it.
                                                        if (this.Planogram.SelectedObject.Count > 0)
                                                        {
                                                            ((PositionObj)this.Planogram.SelectedObject[0]).SetMerchStyle("Tray", true, "MerchStyle");
                                                            ((PositionObj)this.Planogram.SelectedObject[0]).CallPropertyChanged("MerchStyle");
                                                        }
                                                        e.Handled = true;
                                                        break;
                                                    }
                                                case Key.C:
                                                    {
                                                        if (this.Planogram.SelectedObject.Count > 0)
                                                        {
                                                            ((PositionObj)this.Planogram.SelectedObject[0]).SetMerchStyle("Case", true, "MerchStyle");
                                                            ((PositionObj)this.Planogram.SelectedObject[0]).CallPropertyChanged("MerchStyle");
                                                        }
                                                        e.Handled = true;
                                                        break;
                                                    }
                                                case Key.O:
                                                    {
                                                        if (this.Planogram.SelectedObject.Count > 0)
                                                        {
                                                            ((PositionObj)this.Planogram.SelectedObject[0]).SetMerchStyle("Other", true, "MerchStyle");
                                                            ((PositionObj)this.Planogram.SelectedObject[0]).CallPropertyChanged("MerchStyle");
                                                        }
                                                        e.Handled = true;
                                                        break;
                                                    }
                                                case Key.N:
                                                    {
                                                        if (this.Planogram.SelectedObject.Count > 0)
                                                        {
                                                            ((PositionObj)this.Planogram.SelectedObject[0]).SetMerchStyle("Unit", true, "MerchStyle");
                                                            ((PositionObj)this.Planogram.SelectedObject[0]).CallPropertyChanged("MerchStyle");
                                                        }
                                                        e.Handled = true;
                                                        break;
                                                    }
                                                default:
                                                    break;
                                            }
                                        }
                                        break;
                                    }
                            }
                        }
                    }
                }
            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }

        /// <summary>
        /// Arrow keys with a selection move it to a neighbouring object through
        /// NavitageSelectedObject. As a preview event this runs before focused controls such as the
        /// scroll viewer get the key, and it leaves the event unhandled, so the key keeps routing.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Left || e.Key == Key.Right)
                {
                    if (Planogram != null)
                    {
                        if (Planogram.SelectedObject.Count > 0)
                        {
                            String direct = string.Empty;
                            switch (e.Key)
                            {
                                case Key.Up:
                                    direct = "Up";
                                    break;
                                case Key.Down:
                                    direct = "Down";
                                    break;
                                case Key.Right:
                                    direct = "Right";
                                    break;
                                case Key.Left:
                                    direct = "Left";
                                    break;
                            }
                            Planogram.NavitageSelectedObject(direct);
                        }
                    }
                }
            }
            catch (Exception er) { if (doc != null) { doc.App.ProcessError(er); } }
        }
        #endregion
    }

}
