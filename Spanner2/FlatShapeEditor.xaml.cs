/*
 * Edits the flat, single-sided mesh of a shape as 2D points in a unit square, then writes it back
 * to the shape and its shape files. Picking a shape copies side 0's proportions into Points and
 * its index triples into Triangles. Both collections share the same ObservablePoint objects, so
 * moving one point reshapes every triangle that uses it. A point move runs in order:
 * PreviewMouseDown records the ellipse and point, MouseMove starts DoDragDrop, DragOver stores a
 * checked target in the drag data, and Drop applies it. Triangles are added per edge, deleted, or
 * filled in from edge cycles, and MakeShape rebuilds the index lists and saves.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Linq;
using System.IO;
using Microsoft.Win32;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for FlatShapeEditor.xaml
    /// </summary>
    public partial class FlatShapeEditor : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Public entry so code outside the window can raise a change notice for any named
        /// property.
        /// </summary>
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        /// <summary>
        /// Points are in the 0..1 unit square with Y growing upward. Triangles hold references to
        /// these same objects, and equality everywhere below is by reference.
        /// </summary>
        public ObservableCollection<ObservablePoint> Points { get; } = new ObservableCollection<ObservablePoint>();
        public ObservableCollection<Triangle> Triangles { get; } = new ObservableCollection<Triangle>();
        public ObservableCollection<ShapeObj> Shapes { get; } = new ObservableCollection<ShapeObj> ();
        public ObservableCollection<BitmapSource> AssociatedImages { get; } = new ObservableCollection<BitmapSource> ();

        ShapeObj selectedShape = null;

        /// <summary>
        /// Setting a shape rebuilds all editing state from scratch. Points and images from the
        /// previous shape are discarded even when the new value is null.
        /// </summary>
        public ShapeObj SelectedShape
        {
            get { return selectedShape; }
            set
            {
                selectedShape = value;
                Triangles.Clear();
                Points.Clear();
                AssociatedImages.Clear();
                SelectedImage = null;
                // A null shape or one with no sides leaves every collection empty.
                if (selectedShape != null && selectedShape.sides.Count > 0)
                {
                    // Only X and Y are kept; the Z of each proportion is dropped here and restored
                    // as 1.0 by MakeShape.
                    foreach (var props in selectedShape.sides[0].proportions)
                    {
                        Points.Add(new ObservablePoint(props.X, props.Y));
                    }
                    // Stepping by three while spot < Count - 2 skips an incomplete trailing
                    // triple: with 7 indices, spots 0 and 3 are read and index 6 is ignored.
                    for (int spot = 0; spot < selectedShape.sides[0].triangles.Count - 2; spot += 3)
                    { // triangles are indices of points
                        var f = selectedShape.sides[0].triangles[spot];
                        var s = selectedShape.sides[0].triangles[spot + 1];
                        var t = selectedShape.sides[0].triangles[spot + 2];
                        Triangles.Add(new Triangle(Points[f], Points[s], Points[t]));
                    }
                    // The async method contains no await, so it runs to completion before this
                    // call returns, and the images are already filled in.
                    UpdateSelectedImage();
                    // Runs after the triangles are built, so points that no triangle uses are
                    // dropped from the editor.
                    RemoveRedundantPoints();
                }
                NotifyPropertyChanged();
            }
        }

        private void RemoveRedundantPoints()
        {
            // ToList takes a snapshot first, because removing from Points while the Where query
            // still enumerates it would throw.
            Points.Where(p => !Triangles.Any((tr => tr.HasPoint(p))))
                .ToList()
                .ForEach(p => Points.Remove(p));
        }

        BitmapSource selectedImage = null;
        public BitmapSource SelectedImage
        {
            get { return selectedImage; }
            set
            {
                selectedImage = value;
                NotifyPropertyChanged();
            }
        }

        public DocumentObj Doc
        {
            get { return MainWindow.SharedApp.SelectedDocument; }
        }

        double maxDimension = 0;
        /// <summary>
        /// Pixel side of the square editing area, used to convert between unit coordinates and
        /// pixels. The getter never returns less than 100; a stored 40 reads back as 100.
        /// </summary>
        public double MaxDimension
        {
            get { return Math.Max (100, maxDimension); }
            set
            {
                maxDimension = value;
                NotifyPropertyChanged();
            }
        }

        double dragLeftOffset;
        public double DragLeftOffset
        {
            get { return dragLeftOffset; }
            set
            {
                dragLeftOffset = value;
                NotifyPropertyChanged();
            }
        }

        double dragBottomOffset;
        public double DragBottomOffset
        {
            get { return dragBottomOffset; }
            set
            {
                dragBottomOffset = value;
                NotifyPropertyChanged();
            }
        }

        string dragVisibility;
        /// <summary>
        /// An unset or empty value reads as "Collapsed", so the drag preview starts hidden.
        /// </summary>
        public string DragVisibility
        {
            get
            {
                if (String.IsNullOrEmpty(dragVisibility)) return "Collapsed";
                return dragVisibility;
            }
            set
            {
                dragVisibility = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Mouse-down position relative to Rectangle_Tile, used both as the drag threshold origin
        /// and as the start point of the drag offset.
        /// </summary>
        Point dragPoint;
        bool dragable = false;
        double dragX;
        public double DragX
        {
            get { return dragX; }
            set
            {
                dragX = value;
                NotifyPropertyChanged();
            }
        }

        double dragY;
        public double DragY
        {
            get { return dragY; }
            set
            {
                dragY = value;
                NotifyPropertyChanged();
            }
        }


        /// <summary>
        /// Null when the last mouse-down was not on a point ellipse, which stops SetDrag from
        /// starting a drag.
        /// </summary>
        Ellipse? dragEllipse;
        /// <summary>
        /// The point being dragged. It is left unchanged during the drag so that every DragOver
        /// offset is measured from its original position.
        /// </summary>
        ObservablePoint dragObsPoint;

        /// <summary>
        /// Lists only shapes with exactly one side, whose side index is 1, and whose proportions
        /// are non-empty and all at Z == 1.0. These are the shapes MakeShape produces, since it
        /// writes Z as 1.0, so saved shapes show up again here, sorted by ID.
        /// </summary>
        public FlatShapeEditor ()
        {
            InitializeComponent ();
            foreach (var shape in MainWindow.SharedApp.shapes
                .Select(dic => dic.Value)
                .Where(sh => sh.SidesCount == 1 && sh.sides[0].sideIndex == 1)
                .Where((sh => sh.sides[0].proportions.Count > 0 && sh.sides[0].proportions.All(p3d => p3d.Z == 1.0)))
                .OrderBy(sh => sh.ID))
            {
                Shapes.Add(shape);
            }
        }

        /// <summary>
        /// The clicked TextBlock's DataContext is the ShapeObj; any other sender or context is
        /// ignored.
        /// </summary>
        private void TextBlock_SelectShape_MouseDown (object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is TextBlock)
                {
                    var tb = sender as TextBlock;
                    if (tb.DataContext is ShapeObj)
                    {
                        SelectedShape = tb.DataContext as ShapeObj;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Collects every image of a product in the current document that uses the selected shape
        /// in a matching slot, so one product can add up to four images. Any exception, including a
        /// missing document, is swallowed and leaves whatever was added so far.
        /// </summary>
        async Task UpdateSelectedImage()
        {
            try
            {
                List<ProductObj> prods = Doc.Products.Where (pr => pr.Shape == selectedShape || pr.TrayShape == selectedShape || pr.CaseShape == selectedShape || pr.OtherShape == selectedShape).ToList ();
                foreach (ProductObj pr in prods)
                {
                    if (pr.Shape == selectedShape && pr.HasImageUnit1)
                    {
                        AssociatedImages.Add (pr.ImageUnit1);
                    }
                    if (pr.TrayShape == selectedShape && pr.HasImageTray1)
                    {
                        AssociatedImages.Add (pr.ImageTray1);
                    }
                    if (pr.CaseShape == selectedShape && pr.HasImageCase1)
                    {
                        AssociatedImages.Add (pr.ImageCase1);
                    }
                    if (pr.OtherShape == selectedShape && pr.HasImageOther1)
                    {
                        AssociatedImages.Add (pr.ImageOther1);
                    }
                }
                // The SelectedShape setter clears SelectedImage before calling this, so the first
                // found image becomes the selection.
                if (SelectedImage == null && AssociatedImages.Count > 0)
                {
                    SelectedImage = AssociatedImages[0];
                }
            }
            catch { }
        }

        private void Image_SetSelectedImage_MouseDown (object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Takes the smaller of the two dimensions, less a 6-pixel margin, so the square fits: a
        /// 506 by 406 grid gives 400.
        /// </summary>
        private void Grid_Parent_SizeChanged (object sender, SizeChangedEventArgs e)
        {
            try
            {
                MaxDimension = Math.Min (e.NewSize.Width - 6, e.NewSize.Height - 6);
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Turns the pixel offset since mouse-down into a unit offset from the dragged point's
        /// original position. Example with MaxDimension 400: start (100,100) and current (150,80)
        /// give xdiff 50 → +0.125 and ydiff -20 → -0.05. Y then gains 0.05, because screen Y grows
        /// downward while unit Y grows upward.
        /// </summary>
        private void Grid_DragOver (object sender, DragEventArgs e)
        {
            try
            {
                if (e.Data is DataObject d)
                {
                    var vd = d.GetData("DragStartPoint");
                    if (vd is Point p)
                    {
                        Point dropPoint = e.GetPosition (Rectangle_Tile);
                        double xdiff = dropPoint.X - p.X;
                        double ydiff = dropPoint.Y - p.Y;
                        double xdiff0to1 = xdiff / MaxDimension;
                        double ydiff0to1 = ydiff / MaxDimension;
                        double X = dragObsPoint.X + xdiff0to1;
                        double Y = dragObsPoint.Y - ydiff0to1;

                        // Clamping keeps the target inside the unit square, so a drag past the
                        // edge pins the point to 0 or 1.
                        if (X < 0) X = 0; else if (X > 1) X = 1;
                        if (Y < 0) Y = 0; else if (Y > 1) Y = 1;

                        var op = new ObservablePoint(X, Y);

                        // A target strictly inside any existing triangle is rejected. Points on an
                        // edge or on a vertex pass, because IsPointInTriangle excludes the
                        // boundary.
                        var cantDragThereTriangle = Triangles.Where((tr => IsPointInTriangle (tr.P1, tr.P2, tr.P3, op))).FirstOrDefault();
                        var isValid = cantDragThereTriangle == null;

                        // On a rejected spot nothing is updated, so the preview and the stored
                        // DesiredX/DesiredY keep the last accepted position, and Drop applies
                        // that.
                        if (isValid)
                        {
                            // The values are kept in the drag's own DataObject, which is how
                            // Grid_Drop receives them.
                            d.SetData("DesiredX", X);
                            d.SetData("DesiredY", Y);
                            // The preview is placed in pixels by scaling the unit position by the
                            // same MaxDimension used for the offset.
                            DragX = X * MaxDimension;
                            DragY = Y * MaxDimension;
                            DragVisibility = "Visible";
                        }
                    }
                    else
                    {
                        DragVisibility = "Collapsed";
                    }
                }
                else
                {
                    DragVisibility = "Collapsed";
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// The point moves only if DragOver stored an accepted target. Changing the shared
        /// ObservablePoint moves every triangle that references it.
        /// </summary>
        private void Grid_Drop (object sender, DragEventArgs e)
        {
            try
            {
                if (e.Data is DataObject d)
                {
                    var vdX = d.GetData("DesiredX");
                    var vdY = d.GetData("DesiredY");

                    if (vdX is double dblX && vdY is double dblY)
                    {
                        dragObsPoint.X = dblX;
                        dragObsPoint.Y = dblY;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
            // Placed outside the try so the preview is hidden even when applying the move fails.
            DragVisibility = "Collapsed";
        }

        private void Grid_MouseMove (object sender, MouseEventArgs e)
        {
            try
            {
                // SetDrag returns true only after a drag has run. WPF's DoDragDrop blocks until
                // the drop or cancel, so any other move hides the preview.
                bool b = false;
                b |= SetDrag (e);
                if (!b)
                    DragVisibility = "Collapsed";
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Starts a drag only while the left button is down, a point ellipse was hit at mouse-down,
        /// and the mouse has moved past the system minimum drag distance on either axis.
        /// </summary>
        bool SetDrag(MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Vector vector = dragPoint - e.GetPosition (Rectangle_Tile);
                 if (dragEllipse != null)
                {
                    if (Math.Abs(vector.X) > SystemParameters.MinimumHorizontalDragDistance ||
                            Math.Abs(vector.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        // start drag
                        DataObject d = new DataObject();
                        // Only the start point travels in the data. The dragged point itself is
                        // read from dragObsPoint by DragOver and Drop.
                        d.SetData("DragStartPoint", dragPoint);
                        DragDrop.DoDragDrop(dragEllipse, d, DragDropEffects.Move);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Handled on the preview (tunnelling) pass, so the hit ellipse is recorded before child
        /// elements handle the click. Clicks anywhere else clear dragEllipse.
        /// </summary>
        private void Grid_PreviewMouseDown (object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.OriginalSource is Ellipse && (e.OriginalSource as Ellipse).DataContext is ObservablePoint)
                {
                    Point position = e.GetPosition(Rectangle_Tile);
                   
                    dragPoint = position;
                    dragEllipse = e.OriginalSource as Ellipse;
                    dragObsPoint = ((e.OriginalSource as Ellipse).DataContext as ObservablePoint);
                }
                else
                {
                    dragEllipse = null;
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Prepares the "+1", "+2" and "+3" items for the clicked triangle. Each header shows the
        /// direction from the centroid out through that edge's midpoint, in degrees rounded by the
        /// " 0" format; the value runs from -180 to 180, measured from +Y toward +X.
        /// </summary>
        private void ContextMenu_Triangle_Opened (object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ContextMenu)
                {
                    var cm = sender as ContextMenu;
                    if (cm.DataContext is Triangle)
                    {
                        var tri = cm.DataContext as Triangle;
                        var triangleMidPoint = tri.MidPoint;
                        var line1 = new List<ObservablePoint> { tri.P1, tri.P2 };
                        var line2 = new List<ObservablePoint> { tri.P2, tri.P3 };
                        var line3 = new List<ObservablePoint> { tri.P3, tri.P1 };

                        foreach (var mi in cm.Items.OfType<MenuItem>())
                        {
                            if (mi.Tag is string dir)
                            {
                                switch (dir)
                                {
                                    case "+1":
                                        {
                                            mi.Header = $"{SpannerLanguage.Add} {SpannerLanguage.Triangle} {SpannerLanguage.at} {180 * tri.MidPointToLine1MidPointAngle / Math.PI: 0}°";
                                            // An item is hidden when another triangle already has
                                            // both ends of that edge and does not contain this
                                            // triangle's centroid, meaning that side is taken. The
                                            // clicked triangle itself shares the edge but contains
                                            // its own centroid, so it never hides the item.
                                            bool any = Triangles.Any((tr => tr.HasPoints(line1) && !IsPointInTriangle(tr.P1, tr.P2, tr.P3, triangleMidPoint)));
                                            mi.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
                                        }
                                        continue;
                                    case "+2":
                                        {
                                            mi.Header = $"{SpannerLanguage.Add} {SpannerLanguage.Triangle} {SpannerLanguage.at} {180 * tri.MidPointToLine2MidPointAngle / Math.PI: 0}°";
                                            bool any = Triangles.Any((tr => tr.HasPoints(line2) && !IsPointInTriangle(tr.P1, tr.P2, tr.P3, triangleMidPoint)));
                                            mi.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
                                        }
                                        continue;
                                    case "+3":
                                        {
                                            mi.Header = $"{SpannerLanguage.Add} {SpannerLanguage.Triangle} {SpannerLanguage.at} {180 * tri.MidPointToLine3MidPointAngle / Math.PI: 0}°";
                                            bool any = Triangles.Any((tr => tr.HasPoints(line3) && !IsPointInTriangle(tr.P1, tr.P2, tr.P3, triangleMidPoint)));
                                            mi.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
                                        }
                                        continue;
                                    default:
                                        continue;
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
        /// The Tag is either "Delete" or "+n". For "+2", Substring(1) yields "2", which selects
        /// edge P2–P3 in AddTriangle.
        /// </summary>
        private void MenuItem_Triangle_Click (object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem mi)
                {
                    if (mi.Tag is string s)
                    {
                        if (mi.DataContext is Triangle tr)
                        {
                            if (s == "Delete")
                            {
                                Triangles.Remove(tr);
                                // Removing a triangle can orphan points, and those orphans would
                                // otherwise be written out by MakeShape.
                                RemoveRedundantPoints();
                            }
                            else
                            { // it's one of the +#
                                AddTriangle(tr, Convert.ToInt32(s.Substring(1)));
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
        /// Adds a triangle on one edge: side 1 is P1–P2, side 2 is P2–P3, and any other value is
        /// P3–P1. The new vertex starts at that edge's midpoint, a fresh object not yet in Points,
        /// and is pushed outward along the direction from the centroid to that midpoint.
        /// </summary>
        private void AddTriangle(Triangle triangle, int side)
        {
            // P1,P2 and midpoint
            ObservablePoint l1p1;
            ObservablePoint l1p2;
            ObservablePoint newPoint;
            double angle;
            if (side == 1)
            {
                l1p1 = triangle.P1;
                l1p2 = triangle.P2;
                newPoint = triangle.Line1MidPoint;
                angle = triangle.MidPointToLine1MidPointAngle;
            }
            else if (side == 2)
            {
                l1p1 = triangle.P2;
                l1p2 = triangle.P3;
                newPoint = triangle.Line2MidPoint;
                angle = triangle.MidPointToLine2MidPointAngle;
            }
            else
            {
                l1p1 = triangle.P3;
                l1p2 = triangle.P1;
                newPoint = triangle.Line3MidPoint;
                angle = triangle.MidPointToLine3MidPointAngle;
            }

            // Because the angle comes from Atan2(dx, dy), the sine gives the X part and the cosine
            // the Y part, so each step is 0.01 long in the outward direction.
            var partialX = Math.Sin(angle) / 100;
            var partialY = Math.Cos(angle) / 100;

            double totalX = 0;
            double totalY = 0;
            int counter = 0;

            // Steps outward while the next position stays inside the unit square and the offset
            // length is under 0.1, which is roughly ten steps.
            while (newPoint.Y + totalY + partialY >= 0 && newPoint.Y + totalY + partialY <= 1 &&
                   newPoint.X + totalX + partialX >= 0 && newPoint.X + totalX + partialX <= 1 &&
                   counter < 1000 && (totalX * totalX + totalY * totalY < 0.01))
            {
                totalX += partialX;
                totalY += partialY;
            }
            // The threshold falls below one step's squared length of 0.0001, so the "no space"
            // message appears only when not even one step fit, e.g. an edge lying on the square's
            // border.
            if (totalX * totalX + totalY * totalY < 0.00002)
            {
                MessageBox.Show(SpannerLanguage.No + " " +  SpannerLanguage.Space);
                return;
            }
            else
            {
                newPoint.X += totalX;
                newPoint.Y += totalY;

                // Both windings of the same three points are built. The one with the larger
                // ClockwiseAngleChange from its first to its second edge direction is kept.
                var testTri1 = new Triangle (l1p1, l1p2, newPoint);
                var testTri2 = new Triangle (l1p1, newPoint, l1p2);

                var changeAngle1 = SpannerFunctions.ClockwiseAngleChange(testTri1.Line1Angle, testTri1.Line2Angle);
                var changeAngle2 = SpannerFunctions.ClockwiseAngleChange(testTri2.Line1Angle, testTri2.Line2Angle);

                if (changeAngle1 > changeAngle2)
                    Triangles.Add (testTri1);
                else
                    Triangles.Add (testTri2);
                Points.Add(newPoint);
            }
        }

        /// <summary>
        /// Escape cancels the drag. Drop is then not raised, so the dragged point keeps its
        /// position.
        /// </summary>
        private void Grid_QueryContinueDrag (object sender, QueryContinueDragEventArgs e)
        {
            try
            {
                if (e.EscapePressed)
                {
                    e.Action = DragAction.Cancel;
                    DragVisibility = "Collapsed";
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Tests the side of each edge with a cross product. The point is inside only if all three
        /// signs agree, which works for either winding. Example: triangle (0,0),(1,0),(0,1) with
        /// point (0.25,0.25) gives 0.25, 0.5 and 0.25, so it is inside. Any zero result, i.e. a
        /// point on an edge or a vertex, returns false.
        /// </summary>
        private bool IsPointInTriangle (ObservablePoint P1, ObservablePoint P2, ObservablePoint P3, ObservablePoint pnt)
        {
            ObservablePoint v1 = new ObservablePoint (P2.X - P1.X, P2.Y - P1.Y); // Vector along the edge P1P2
            ObservablePoint v2 = new ObservablePoint (pnt.X - P1.X, pnt.Y - P1.Y); // Vector from P1 to the point p
            double cp1 = CrossProduct (v1, v2);

            ObservablePoint v3 = new ObservablePoint (P3.X - P2.X, P3.Y - P2.Y); // Vector along the edge P2P3
            ObservablePoint v4 = new ObservablePoint (pnt.X - P2.X, pnt.Y - P2.Y); // Vector from P2 to the point p
            double cp2 = CrossProduct (v3, v4);

            ObservablePoint v5 = new ObservablePoint (P1.X - P3.X, P1.Y - P3.Y); // Vector along the edge P3P1
            ObservablePoint v6 = new ObservablePoint (pnt.X - P3.X, pnt.Y - P3.Y); // Vector from P3 to the point p
            double cp3 = CrossProduct (v5, v6);

            bool isClockWise = cp1 > 0 && cp2 > 0 && cp3 > 0;
            bool isCntrClockWise = cp1 < 0 && cp2 < 0 && cp3 < 0;

            return isClockWise || isCntrClockWise;
        }

        /// <summary>
        /// The Z component of the 2D cross product: positive when b turns counterclockwise from a,
        /// negative when clockwise, zero when they are parallel.
        /// </summary>
        private double CrossProduct (ObservablePoint a, ObservablePoint b)
        {
            return a.X * b.Y - a.Y * b.X;
        }

        /// <summary>
        /// True only when every edge is shared with another triangle lying on the far side, judged
        /// the same way as in ContextMenu_Triangle_Opened.
        /// </summary>
        private bool TriangleEnclosed(Triangle triangle)
        {
            var triangleMidPoint = triangle.MidPoint;
            var line1 = new List<ObservablePoint> { triangle.P1, triangle.P2 };
            var line2 = new List<ObservablePoint> { triangle.P2, triangle.P3 };
            var line3 = new List<ObservablePoint> { triangle.P3, triangle.P1 };

            return Triangles.Any((tr => tr.HasPoints(line1) && !IsPointInTriangle(tr.P1, tr.P2, tr.P3, triangleMidPoint))) &&
                   Triangles.Any((tr => tr.HasPoints(line2) && !IsPointInTriangle(tr.P1, tr.P2, tr.P3, triangleMidPoint))) &&
                   Triangles.Any((tr => tr.HasPoints(line3) && !IsPointInTriangle(tr.P1, tr.P2, tr.P3, triangleMidPoint)));
        }

        /// <summary>
        /// First gathers each undirected edge once, then, for every point, looks for a closed
        /// three-edge path pnt → otherPoint → otherPoint2 → pnt. Any such cycle that is not already
        /// a triangle gets one. Example: edges A–B, B–C and C–A exist but no triangle ABC, so ABC
        /// is added.
        /// </summary>
        private void FillHoles()
        {
            if (Triangles.Count > 0)
            {
                var lines = new List<Tuple<ObservablePoint, ObservablePoint>>();
                foreach (var tri in Triangles)
                {
                    // Each edge is checked in both directions, so an edge shared by two triangles
                    // is listed once.
                    if (!lines.Any((ln => ln.Item1 == tri.P1 && ln.Item2 == tri.P2 || ln.Item1 == tri.P2 && ln.Item2 == tri.P1)))
                        lines.Add(new Tuple<ObservablePoint, ObservablePoint>(tri.P1, tri.P2));
                    if (!lines.Any((ln => ln.Item1 == tri.P2 && ln.Item2 == tri.P3 || ln.Item1 == tri.P3 && ln.Item2 == tri.P2)))
                        lines.Add(new Tuple<ObservablePoint, ObservablePoint>(tri.P2, tri.P3));
                    if (!lines.Any((ln => ln.Item1 == tri.P3 && ln.Item2 == tri.P1 || ln.Item1 == tri.P1 && ln.Item2 == tri.P3)))
                        lines.Add(new Tuple<ObservablePoint, ObservablePoint>(tri.P3, tri.P1));
                }
                foreach (var pnt in Points)
                {
                    foreach (var line1 in lines.Where((ln => ln.Item1 == pnt || ln.Item2 == pnt)).ToList())
                    {
                        var otherPoint = line1.Item1 == pnt ? line1.Item2 : line1.Item1;
                        // Edges that touch pnt are excluded so that otherPoint2 is a third,
                        // distinct point.
                        foreach (var line2 in lines.Where(ln => (ln.Item1 == otherPoint || ln.Item2 == otherPoint) &&
                                                                 ln.Item1 != pnt && ln.Item2 != pnt).ToList())
                        {
                            var otherPoint2 = line2.Item1 == otherPoint ? line2.Item2 : line2.Item1;
                            // Triangles is updated as triangles are added, so the same cycle found
                            // again from another starting point is skipped by the HasPoint check.
                            if (lines.Any(ln => ln.Item1 == otherPoint2 && ln.Item2 == pnt || ln.Item1 == pnt && ln.Item2 == otherPoint2) &&
                                !Triangles.Any(tr => tr.HasPoint(pnt) && tr.HasPoint(otherPoint) && tr.HasPoint(otherPoint2)))
                            {
                                // The winding is chosen as in AddTriangle, comparing the turn from
                                // the first edge direction to the next for both orderings.
                                var changeAngle1 = SpannerFunctions.ClockwiseAngleChange(
                                    Math.Atan2(otherPoint.X - pnt.X, otherPoint.Y - pnt.Y),
                                    Math.Atan2(otherPoint2.X - otherPoint.X, otherPoint2.Y - otherPoint.Y));
                                var changeAngle2 = SpannerFunctions.ClockwiseAngleChange(
                                    Math.Atan2(otherPoint2.X - pnt.X, otherPoint2.Y - pnt.Y),
                                    Math.Atan2(otherPoint.X - otherPoint2.X, otherPoint.Y - otherPoint2.Y));

                                if (changeAngle1 > changeAngle2)
                                    Triangles.Add(new Triangle(pnt, otherPoint, otherPoint2));
                                else
                                    Triangles.Add(new Triangle(pnt, otherPoint2, otherPoint));
                            }
                        }
                    }
                }
            }
        }

        private void JellyButton_EncloseHoles_Click (object sender, RoutedEventArgs e)
        {
            try
            {
                FillHoles();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void UpdateProducts()
        {

        }

        /// <summary>
        /// Writes the editor state back to side 0 of the shape, then saves it. Nothing happens
        /// without a selected shape and at least one triangle.
        /// </summary>
        private void MakeShape()
        {
            if (Triangles.Count > 0 && selectedShape != null)
            {
                var pnts = new Point3DCollection();
                var texs = new PointCollection();

                // Dropping unreferenced points first means every written point is used by some
                // triangle.
                RemoveRedundantPoints();

                foreach (var p in Points)
                {
                    // Z is fixed at 1.0, which keeps the shape in the constructor's filter. The
                    // texture coordinates reuse the same unit X and Y.
                    pnts.Add(new Point3D(p.X, p.Y, 1.0));
                    texs.Add(new Point(p.X, p.Y));
                }

                var tris = new Int32Collection();
                foreach (var tri in Triangles)
                {
                    // IndexOf matches by reference, so each index points to the exact point object
                    // the triangle shares.
                    tris.Add(Points.IndexOf(tri.P1));
                    tris.Add(Points.IndexOf(tri.P2));
                    tris.Add(Points.IndexOf(tri.P3));
                }
                selectedShape.sides[0].proportions = pnts;
                selectedShape.sides[0].textures = texs;
                selectedShape.sides[0].triangles = tris;

                // With exactly one shapes path, the file is written there without asking. With
                // several, a dialog lets the user pick which to write. With none, only the
                // in-memory shape changes. The file name is the shape ID plus ".spanner-shape".
                if (MainWindow.SharedApp.ShapesPaths.Count == 1)
                {
                    File.WriteAllLines(SpannerFunctions.FilePathSubstitutions(MainWindow.SharedApp.ShapesPaths[0]) + "\\" + selectedShape.ID + ".spanner-shape", selectedShape.ShapeStrings());
                }
                else if (MainWindow.SharedApp.ShapesPaths.Count > 1)
                {
                    CheckListDialog saveDlg = new CheckListDialog(MainWindow.SharedApp.ShapesPaths.Select(s => SpannerFunctions.FilePathSubstitutions(s) + "\\" + selectedShape.ID + ".spanner-shape").ToList (), false);

                    saveDlg.TitleText = $"{SpannerLanguage.Save} {SpannerLanguage.Shape}";
                    saveDlg.MessageText = $"{SpannerLanguage.Select} {SpannerLanguage.Shape} {SpannerLanguage.File} {SpannerLanguage.Path} {SpannerLanguage.to} {SpannerLanguage.Save}";

                    if (saveDlg.ShowDialog () == true)
                    {
                        foreach (var file in saveDlg.CheckList)
                        {
                            if (file.Check)
                            {
                                File.WriteAllLines (file.What, selectedShape.ShapeStrings ());
                            }
                        }
                    }
                }
            }
        }

        private void JellyButton_MakeShape_Click (object sender, RoutedEventArgs e)
        {
            try
            {
                MakeShape ();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// A mutable 2D point whose X and Y setters raise change notices, so bound views follow
        /// edits. The constructor sets the fields directly and raises nothing. It defines no
        /// equality of its own, so comparisons are by reference.
        /// </summary>
        public class ObservablePoint : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            public void CallPropertyChanged(string propertyName)
            {
                NotifyPropertyChanged(propertyName);
            }

            double x;
            public double X
            {
                get { return x; }
                set
                {
                    x = value;
                    NotifyPropertyChanged();
                }
            }

            double y;
            public double Y
            {
                get { return y; }
                set
                {
                    y = value;
                    NotifyPropertyChanged();
                }
            }

            public ObservablePoint (double px, double py)
            {
                x = px;
                y = py;
            }
        }
        /// <summary>
        /// Holds references to three shared points. Every derived property is recomputed from their
        /// current positions on each read, so it reflects drags at once.
        /// </summary>
        public class Triangle : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            public void CallPropertyChanged(string propertyName)
            {
                NotifyPropertyChanged(propertyName);
            }

            public ObservablePoint P1 { get; set; }
            public ObservablePoint P2 { get; set; }
            public ObservablePoint P3 { get; set; }

            public bool HasPoint(ObservablePoint point)
            {
                return P1 == point || P2 == point || P3 == point;
            }

            public bool HasPoints(IEnumerable<ObservablePoint> points)
            {
                return points.All((pnt => HasPoint (pnt)));
            }

            public Triangle (ObservablePoint p1, ObservablePoint p2, ObservablePoint p3)
            {
                P1 = p1;
                P2 = p2;
                P3 = p3;
            }

            /// <summary>
            /// Centroid: (0,0),(1,0),(0,1) gives (1/3,1/3). Each read returns a new object, so it
            /// never equals any point in Points by reference.
            /// </summary>
            public ObservablePoint MidPoint
            {
                get { return new ObservablePoint (P1.X / 3 + P2.X / 3 + P3.X / 3, P1.Y / 3 + P2.Y / 3 + P3.Y / 3); }
            }

            public ObservablePoint Line1MidPoint
            {
                get { return new ObservablePoint (P1.X / 2 + P2.X / 2, P1.Y / 2 + P2.Y / 2); }
            }

            /// <summary>
            /// Edge directions use Atan2(dx, dy), measured from +Y toward +X: P1 (0,0) to P2 (1,0)
            /// gives π/2.
            /// </summary>
            public double Line1Angle
            {
                get { return Math.Atan2 (P2.X - P1.X, P2.Y - P1.Y); }
            }

            public ObservablePoint Line2MidPoint
            {
                get { return new ObservablePoint (P2.X / 2 + P3.X / 2, P2.Y / 2 + P3.Y / 2); }
            }

            public double Line2Angle
            {
                get { return Math.Atan2 (P3.X - P2.X, P3.Y - P2.Y); }
            }

            public ObservablePoint Line3MidPoint
            {
                get { return new ObservablePoint (P3.X / 2 + P1.X / 2, P3.Y / 2 + P1.Y / 2); }
            }

            public double Line3Angle
            {
                get { return Math.Atan2 (P1.X - P3.X, P1.Y - P3.Y); }
            }

            /// <summary>
            /// Direction from the centroid outward through edge 1's midpoint. For
            /// (0,0),(1,0),(0,1): midpoint (0.5,0) minus centroid (1/3,1/3) is (1/6,-1/3), which
            /// gives about 2.68 rad, or 153°.
            /// </summary>
            public double MidPointToLine1MidPointAngle
            {
                get { return Math.Atan2 (Line1MidPoint.X - MidPoint.X, Line1MidPoint.Y - MidPoint.Y); }
            }

            public double MidPointToLine2MidPointAngle
            {
                get { return Math.Atan2 (Line2MidPoint.X - MidPoint.X, Line2MidPoint.Y - MidPoint.Y); }
            }

            public double MidPointToLine3MidPointAngle
            {
                get { return Math.Atan2 (Line3MidPoint.X - MidPoint.X, Line3MidPoint.Y - MidPoint.Y); }
            }
        }

    }
}
