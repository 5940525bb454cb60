using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.IO;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Windows.Input;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using MadWorldNL.EarCut.Logic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualBasic;
using System.Windows.Controls;

namespace Spanner2;

/// <summary>
/// Interaction logic for TransparencyTextureEdit.xaml
/// </summary>
public partial class TransparencyTextureEdit : Window, INotifyPropertyChanged
{
    // --------------------------------------------------------------------------
    // Properties and methods for the PropertyChanged event handler.
    public event PropertyChangedEventHandler? PropertyChanged;

    // This method is called by the Set accessor of each property.
    // The CallerMemberName attribute that is applied to the optional propertyName
    // parameter causes the property name of the caller to be substituted as an argument.
    private void NotifyPropertyChanged([CallerMemberName] String propertyName = "") {
        if (PropertyChanged != null) {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    // --------------------------------------------------------------------------

    public BitmapSource TransparencyImage
    {
        // Setting this raises change notification; the add-point handler also reassigns it with a
        // Bgra32-converted copy.
        get => transparencyImage;
        set
        {
            transparencyImage = value;
            NotifyPropertyChanged();
        }
    }
    /// <summary>
    /// Outline vertices in ring order, X running 0..1 left to right and Y 0..1 bottom to top.
    /// Triangles hold these objects by reference, while tessellation and tooltips use their list
    /// positions.
    /// </summary>
    public ObservableCollection<ObservablePoint> Points { get; } = new();

    /// <summary>
    /// Each triangle references entries of Points, so moving one point moves every triangle that
    /// shares it.
    /// </summary>
    public ObservableCollection<Triangle> Triangles { get; } = new();

    /// <summary>
    /// The image as passed in, kept with its alpha so boundary detection can work on opacity.
    /// </summary>
    private BitmapSource originalImage;
    /// <summary>
    /// Alpha-stripped copy that is displayed and cropped for the triangle images.
    /// </summary>
    private BitmapSource transparencyImage;

    /// <summary>
    /// Horizontal pixel position of the drag preview within the image area, set during drag-over.
    /// </summary>
    public double DragLeft
    {
        get => dragLeft;
        set
        {
            dragLeft = value;
            NotifyPropertyChanged();
        }
    }

    /// <summary>
    /// Vertical pixel position of the drag preview measured upward from the bottom, matching the
    /// bottom-origin Y of the points.
    /// </summary>
    public double DragBottom
    {
        get => dragBottom;
        set
        {
            dragBottom = value;
            NotifyPropertyChanged();
        }
    }

    /// <summary>
    /// Visibility name held as a string; an unset or empty value reads as Collapsed, so the preview
    /// starts hidden.
    /// </summary>
    public string DragVisible
    {
        get
        {
            if (string.IsNullOrEmpty(dragVisible))
                return "Collapsed";
            return dragVisible;
        }
        set
        {
            dragVisible = value;
            NotifyPropertyChanged();
        }
    }

    /// <summary>
    /// Ellipse pressed last; set on mouse-down and cleared when a drag ends, when Escape cancels
    /// it, or when drag-over removes its point. Drop ignores the drag while it is null.
    /// </summary>
    private Ellipse? dragable;
    /// <summary>
    /// Mouse position in Grid_Container at mouse-down; origin for both the drag threshold and the
    /// preview offset.
    /// </summary>
    public Point dragStartPoint;
    private double dragLeft, dragBottom;
    private string? dragVisible;

    /// <summary>
    /// Points clicked in add-triangle mode; trimmed so at most the last three are kept between
    /// clicks.
    /// </summary>
    private ObservableCollection<ObservablePoint> AddTriangle { get; } = new();
    /// <summary>
    /// True from the add-triangle button until a triangle is accepted or Escape is pressed.
    /// </summary>
    private bool addTriangles;

    private ProductObj? product;
    /// <summary>
    /// Setting it also notifies HasProduct, which is derived from it.
    /// </summary>
    public ProductObj? Product
    {
        get => product;
        set
        {
            product = value;
            NotifyPropertyChanged();
            NotifyPropertyChanged("HasProduct");
        }
    }

    public bool HasProduct
    {
        get => product != null;
    }

    /// <summary>
    /// Visible only while a product is set, returned as a visibility name string.
    /// </summary>
    public string ShowTessellate
    {
        get
        {
            if (product != null)
                return "Visible";
            return "Collapsed";
        }
    }

    /// <summary>
    /// The substrings "case", "tray" and "other", compared ignoring case, select which product
    /// dimensions and shape property the make-shape handler uses, and the value also forms the
    /// shape ID and file name. A null value makes that handler fail before anything is registered.
    /// </summary>
    public string? imageCode;
    /// <summary>
    /// Outcome for the caller after closing: "Remove" after a shape is made, "Save" after points
    /// are saved.
    /// </summary>
    public string? postAction;

    /// <summary>
    /// The displayed image is the alpha-stripped copy, while the original is kept unchanged.
    /// Texture pairs use a top-left origin and are flipped, so (0.25, 0.1) becomes the point (0.25,
    /// 0.9).
    /// </summary>
    public TransparencyTextureEdit(BitmapSource bitmapSource, List<Tuple<double, double>> texture)
    {
        InitializeComponent();

        TransparencyImage = RemoveTransparency(bitmapSource);
        originalImage = bitmapSource;
        texture.ForEach(tpl =>
        {
            // The x and y coordinates of the points will be scale 0 to 1 
            //   where 1 is the width of the image. The 0,0 is at the top
            //   left corner.
            Points.Add(new ObservablePoint(tpl.Item1, 1.0 - tpl.Item2));
        });
    }
    /// <summary>
    /// Space available in the grid less 3 pixels, set on resize. ImageWidth and ImageHeight cap the
    /// image at this space: a 1200-pixel-wide image in an 803-pixel grid gives 800, while before
    /// the first resize, when the value is zero, the pixel size is used as is.
    /// </summary>
    private double gridWidth = 0, gridHeight = 0;
    // This is the max width the image can fill within the Grid_Container without
    //   generating a warning in the debug window.
    public double ImageWidth => TransparencyImage == null ? gridWidth : gridWidth > 0 ? Math.Min(TransparencyImage.PixelWidth, gridWidth) : TransparencyImage.PixelWidth;
    // This is the max height the image can fill within the Grid_Container without
    //   generating a warning in the debug window.
    public double ImageHeight => TransparencyImage == null ? gridHeight : gridHeight > 0 ? Math.Min(TransparencyImage.PixelHeight, gridHeight) : TransparencyImage.PixelHeight;

    /// <summary>
    /// Returns a Bgra32 copy with every alpha byte set to 255, so the colors under transparent
    /// pixels show. Each Bgra32 pixel is four bytes ending in alpha, hence starting at index 3 and
    /// stepping by 4. The stride rounds bits per row up to a 32-bit boundary, which for 32-bit
    /// pixels is width times 4: a 3-pixel row gives (96+31)/32*4 = 12 bytes. On failure the error
    /// is reported and the input is returned, possibly already converted.
    /// </summary>
    private BitmapSource RemoveTransparency(BitmapSource bms)
    {
        try
        {
            if (bms.Format != PixelFormats.Bgra32)
                bms = new FormatConvertedBitmap(bms, PixelFormats.Bgra32, null, 0);

            int stride = (bms.PixelWidth * 32 + 31) / 32 * 4;
            byte[] bytes = new byte[bms.PixelHeight * stride];

            bms.CopyPixels(bytes, stride, 0);

            for (int i = 3; i < bytes.Length; i += 4)
                bytes[i] = 255;

            return BitmapSource.Create(bms.PixelWidth, bms.PixelHeight, bms.DpiX, bms.DpiY, PixelFormats.Bgra32, null, bytes, stride);
        }
        catch (Exception e)
        {
            MainWindow.SharedApp.ProcessError(e);
            return bms;
        }
    }

    private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        try
        {
            if (sender is Grid g)
            {
                // We'll calculate the dimensions that the image can fill
                //   if it were to fill the Grid_Container.
                gridWidth = Math.Max(0, g.ActualWidth - 3);
                gridHeight = Math.Max(0, g.ActualHeight - 3);

                // The two sizes are computed properties with no setters, so their change has to be
                // raised here for bindings to re-read them.
                NotifyPropertyChanged("ImageWidth");
                NotifyPropertyChanged("ImageHeight");
            }
        }
        catch (Exception ex)
        {
            // Process the error
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Records the pressed ellipse and start position for a possible drag. In add-triangle mode the
    /// point is also queued; once three are queued, the last three are tried in click order and
    /// then as first, third, second. The first order that passes the corner test becomes a triangle
    /// and ends the mode. If neither passes, the mode stays on and the oldest point drops out, so
    /// the next click is tested with the last two.
    /// </summary>
    private void Ellipse_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (sender is Ellipse el)
            {
                dragable = el;
                dragStartPoint = e.GetPosition(Grid_Container);

                if (addTriangles && el.DataContext is ObservablePoint)
                {
                    AddTriangle.Add((ObservablePoint)el.DataContext);

                    if (AddTriangle.Count > 2)
                    {
                        // the angles have to be turned so north is zero degrees and works out 
                        //   clockwise to pi which is the same as -pi.
                        // Then the summation of the angles has to be around 2pi counter clockwise.

                        // Calculate clockwise angle change
                        var pnt1 = AddTriangle[AddTriangle.Count - 3];
                        var pnt2 = AddTriangle[AddTriangle.Count - 2];
                        var pnt3 = AddTriangle[AddTriangle.Count - 1];
                        var deltaX = pnt2.X - pnt1.X;
                        var deltaY = pnt2.Y - pnt1.Y;
                        var deltaX2 = pnt3.X - pnt2.X;
                        var deltaY2 = pnt3.Y - pnt2.Y;
                        var deltaX3 = pnt1.X - pnt3.X;
                        var deltaY3 = pnt1.Y - pnt3.Y;
                        var atanAngle1 = Math.Atan2(deltaX, deltaY);
                        var atanAngle2 = Math.Atan2(deltaX2, deltaY2);
                        var atanAngle3 = Math.Atan2(deltaX3, deltaY3);
                        var cwChange1 = ACAngleChange(atanAngle1, atanAngle2);
                        var cwChange2 = ACAngleChange(atanAngle2, atanAngle3);
                        var cwChange3 = ACAngleChange(atanAngle3, atanAngle1);
                        // Accepts the order only if every corner value from ACAngleChange lies
                        // strictly between 0 and pi, which holds for a counterclockwise walk in
                        // these Y-up coordinates; collinear points give 0 or pi at some corner and
                        // fail in both orders.
                        if (cwChange3 > 0 && cwChange1 > 0 && cwChange2 > 0
                              && cwChange3 < Math.PI && cwChange1 < Math.PI && cwChange2 < Math.PI)
                        {
                            var tr = new Triangle(pnt1, pnt2, pnt3);
                            Triangles.Add(tr);
                            CalculateTriangleImage(tr);
                            addTriangles = false;
                        }
                        else
                        {
                            // Calculate clockwise angle change
                            deltaX = pnt3.X - pnt1.X;
                            deltaY = pnt3.Y - pnt1.Y;
                            deltaX2 = pnt2.X - pnt3.X;
                            deltaY2 = pnt2.Y - pnt3.Y;
                            deltaX3 = pnt1.X - pnt2.X;
                            deltaY3 = pnt1.Y - pnt2.Y;
                            atanAngle1 = Math.Atan2(deltaX, deltaY);
                            atanAngle2 = Math.Atan2(deltaX2, deltaY2);
                            atanAngle3 = Math.Atan2(deltaX3, deltaY3);
                            cwChange1 = ACAngleChange(atanAngle1, atanAngle2);
                            cwChange2 = ACAngleChange(atanAngle2, atanAngle3);
                            cwChange3 = ACAngleChange(atanAngle3, atanAngle1);
                            // Same test for the swapped order, so a triangle clicked clockwise is
                            // accepted here with two vertices swapped.
                            if (cwChange3 > 0 && cwChange1 > 0 && cwChange2 > 0
                                  && cwChange3 < Math.PI && cwChange1 < Math.PI && cwChange2 < Math.PI)
                            {
                                var tr = new Triangle(pnt1, pnt3, pnt2);
                                Triangles.Add(tr);
                                CalculateTriangleImage(tr);
                                addTriangles = false;
                            }
                        }
                    }

                    // Keeps only the last three clicked points for the next attempt.
                    if (AddTriangle.Count > 3)
                        AddTriangle.RemoveAt(0);
                }
            }
        }
        catch (Exception ex)
        {
            // Process the error
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Updates the drag preview and stores the candidate position in the drag data for the drop.
    /// The point's pixel position is shifted by the mouse travel, with Y reversed because screen Y
    /// grows downward: with ImageWidth 400, X 0.25 and 20 pixels of travel to the right, left is
    /// 120 and Left is stored as 0.3. Missing or foreign drag data hides the preview.
    /// </summary>
    private void General_DragOver(object sender, DragEventArgs e)
    {
        try
        {
            if (e.Data is DataObject)
            {
                var pos = e.GetPosition(Grid_Container);
                var d = e.Data as DataObject;
                var sp = d.GetData("DragStartPoint");
                var pointObj = d.GetData("Point");
                if (sp != null && sp is Point)
                {
                    var startPoint = (Point)sp;
                    var dragPoint = pointObj as ObservablePoint;
                    if (dragPoint != null)
                    {
                        var left = dragPoint.X * ImageWidth + pos.X - startPoint.X;
                        var bottom = dragPoint.Y * ImageHeight + startPoint.Y - pos.Y;
                        DragVisible = "Visible";// Alternately, it could be changed visible from white to transparent
                        DragLeft = left;
                        DragBottom = bottom;
                        d.SetData("Left", left / ImageWidth);
                        d.SetData("Bottom", bottom / ImageHeight);

                        // Once triangles exist, dragging a point that belongs to none removes that
                        // point and clears dragable, so the drop that follows changes nothing.
                        var trgs = Triangles.Where(tr => tr.P1 == dragPoint || tr.P2 == dragPoint || tr.P3 == dragPoint).ToList();
                        if (Triangles.Count > 0 && trgs.Count == 0)
                        {
                            DragVisible = "Collapsed";
                            Points.Remove(dragPoint);
                            dragable = null;
                        }
                    }
                    else
                        DragVisible = "Collapsed";
                }
                else
                    DragVisible = "Collapsed";
            }
            else
                DragVisible = "Collapsed";
        }
        catch (Exception ex)
        {
            // Process the error
            MainWindow.SharedApp.ProcessError(ex);

            DragVisible = "Collapsed";
        }
    }

    /// <summary>
    /// Applies the normalized Left and Bottom stored by drag-over to the dragged point, using the
    /// values as drag-over computed them, then re-crops only the triangles that share it. The
    /// preview is hidden whether or not the drop applied.
    /// </summary>
    private void General_Drop(object sender, DragEventArgs e)
    {
        try
        {
            // dragable is still set here because DoDragDrop does not return until the drop
            // finishes; it is null when Escape or drag-over cleared it.
            if (dragable != null && e.Data is DataObject)
            {
                var pos = e.GetPosition(Grid_Container);
                var d = e.Data as DataObject;
                var dx = d.GetData("Left");
                var dy = d.GetData("Bottom");
                var pnt = d.GetData("Point");
                if (dx != null && dx is double)
                {
                    var left = (double)dx;
                    if (dy != null && dy is double)
                    {
                        var bottom = (double)dy;
                        if (pnt != null)
                        {
                            var pointObj = pnt as ObservablePoint;
                            if (pointObj != null)
                            {
                                pointObj.X = left;
                                pointObj.Y = bottom;
                                // Only recalculate the triangles that include this point
                                Triangles.Where(tr => tr.P1 == pointObj || tr.P2 == pointObj || tr.P3 == pointObj).ToList()
                                    .ForEach(tr => CalculateTriangleImage(tr));
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Process the error
            MainWindow.SharedApp.ProcessError(ex);
        }

        DragVisible = "Collapsed";
    }

    /// <summary>
    /// Escape cancels the drag and hides the preview; any other state lets the drag continue.
    /// </summary>
    private void Grid_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
    {
        try
        {
            if (e.EscapePressed)
            {
                e.Action = DragAction.Cancel;
                dragable = null;
                DragVisible = "Collapsed";
            }
        }
        catch (Exception ex)
        {
            // Process the error
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Starts drag-and-drop only after the mouse moves past the system drag distance from the press
    /// point. The drag data carries the start point, the ellipse and its point object, which
    /// drag-over and drop read back. DoDragDrop blocks until the drag ends, after which dragable is
    /// cleared.
    /// </summary>
    private void Grid_MouseMove(object sender, MouseEventArgs e)
    {
        try
        {
            if (e.LeftButton == MouseButtonState.Pressed && dragable != null)
            {
                var el = dragable;
                if (el != null)
                {
                    // Get the current mouse position
                    var mousePos = dragStartPoint - e.GetPosition(Grid_Container);
                    if (Math.Abs(mousePos.X) > SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(mousePos.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        // Initialize the drag & drop operation
                        DataObject dragData = new DataObject();
                        dragData.SetData("DragStartPoint", dragStartPoint);
                        dragData.SetData("Ellipse", el);
                        dragData.SetData("Point", el.DataContext);

                        DragDrop.DoDragDrop(el, dragData, DragDropEffects.Move);
                        dragable = null;
                    }
                    else
                        DragVisible = "Collapsed";
                }
            }
            else
                DragVisible = "Collapsed";

        }
        catch (Exception ex)
        {
            // Process the error
            MainWindow.SharedApp.ProcessError(ex);
        }

    }

    /// <summary>
    /// Rebuilds every triangle from the current Points.
    /// </summary>
    private void JellyButton_Tessellate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Tessellate the points creating the triangles
            Tessellate();
        }
        catch (Exception ex)
        {
            // Process the error
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Builds one side from the current triangles, wraps it in a shape for the product and hands it
    /// on. Vertices are collected once each in first-seen order, and each triangle becomes three
    /// indices into that list, so shared points are stored only once.
    /// </summary>
    private void JellyButton_MakeShape_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Distinct compares references, so two separate points with equal coordinates stay
            // separate entries.
            var pnts = Triangles.SelectMany(tr => new List<ObservablePoint> { tr.P1, tr.P2, tr.P3 }).Distinct().ToList();

            var point3Ds = new Point3DCollection();
            // Proportions keep the bottom-origin coordinates, with Z fixed at 1.
            pnts.Select((p) => new Point3D(p.X, p.Y, 1)).ToList().ForEach(p => point3Ds.Add(p));

            var points = new System.Windows.Media.PointCollection();
            pnts.Select((p) => new System.Windows.Point(p.X, 1.0 - p.Y)).ToList().ForEach(p => points.Add(p)); // We need to turn the y into a top origin

            var imageIndices = new List<int> { 1, 0 };

            var triangles = new Int32Collection();
            foreach (var tr in Triangles)
            {
                triangles.Add(pnts.IndexOf(tr.P1));
                triangles.Add(pnts.IndexOf(tr.P2));
                triangles.Add(pnts.IndexOf(tr.P3));
            }

            // The shape's height, width and depth come from case dimensions when imageCode
            // contains "case", else tray dimensions for "tray", else the plain dimensions, each
            // divided by 10000; "other" therefore uses the plain ones.
            var side = new SideObj()
            {
                sideIndex = 1,
                proportions = point3Ds,
                textures = points,
                triangles = triangles,
                imageIndices = imageIndices
            };

            // make shape and link to product
            var shp = new ShapeObj()
            {
                // We need to scale the heights 1/10000
                ExampleHeight = (imageCode.Contains("case", StringComparison.OrdinalIgnoreCase) ? product.CaseHeight :
                            (imageCode.Contains("tray", StringComparison.OrdinalIgnoreCase) ? product.TrayHeight : product.Height)) / 10000.0,
                ExampleWidth = (imageCode.Contains("case", StringComparison.OrdinalIgnoreCase) ? product.CaseWidth :
                            (imageCode.Contains("tray", StringComparison.OrdinalIgnoreCase) ? product.TrayWidth : product.Width)) / 10000.0,
                ExampleDepth = (imageCode.Contains("case", StringComparison.OrdinalIgnoreCase) ? product.CaseDepth :
                            (imageCode.Contains("tray", StringComparison.OrdinalIgnoreCase) ? product.TrayDepth : product.Depth)) / 10000.0,
                Description = $"Front flat shape for {product.ID} {product.UPC} {product.Name}",
                ID = $"{product.ID}_{imageCode}"
            };
            shp.sides.Add(side);

            var undoList = new List<Tuple<string, string, object, object>>();
            // Shapes are keyed by the lowercased ID, so an existing shape whose ID differs only in
            // letter case is replaced.
            if (MainWindow.SharedApp.shapes.ContainsKey(shp.ID.ToLower()))
                MainWindow.SharedApp.shapes[shp.ID.ToLower()] = shp;
            else
                MainWindow.SharedApp.shapes.Add(shp.ID.ToLower(), shp);
            // Each branch records property name, type name, old value and new value for the undo
            // entry before assigning the new ID. Branch order matters: a code containing both
            // "case" and "tray" is treated as case.
            if (imageCode.Contains("case", StringComparison.OrdinalIgnoreCase))
            {
                undoList.Add(new Tuple<string, string, object, object>("CaseShapeID", "System.String", product.CaseShapeID, shp.ID));
                product.CaseShapeID = shp.ID;
            }
            else if (imageCode.Contains("tray", StringComparison.OrdinalIgnoreCase))
            {
                undoList.Add(new Tuple<string, string, object, object>("TrayShapeID", "System.String", product.TrayShapeID, shp.ID));
                product.TrayShapeID = shp.ID;
            }
            else if (imageCode.Contains("other", StringComparison.OrdinalIgnoreCase))
            {
                undoList.Add(new Tuple<string, string, object, object>("OtherShapeID", "System.String", product.OtherShapeID, shp.ID));
                product.OtherShapeID = shp.ID;
            }
            else
            {
                undoList.Add(new Tuple<string, string, object, object>("ShapeID", "System.String", product.ShapeID, shp.ID));
                product.ShapeID = shp.ID;
            }
            // Add undo
            product.Doc.AddUndo(new DoingObj(product.Doc)
            {
                doingAction = "Edit Product",
                targetObject = product,
                referenceObject1 = undoList
            });


            // save the shape to the database if only 1 path; otherwise, ask which database
            if (product.Doc.App.ShapesPaths.Count > 0)
            {
                // With one shapes path the file is written without asking and the dialog result is
                // true; with several, the user chooses, and the result is true only if at least
                // one path was checked. With no paths, no file is written and DialogResult is left
                // unset.
                if (product.Doc.App.ShapesPaths.Count == 1)
                {
                    // Create shape file
                    File.WriteAllLines(SpannerFunctions.FilePathSubstitutions(product.Doc.App.ShapesPaths[0]) + "\\" + product.ID +
                                    "_" + imageCode + ".spanner-shape", shp.ShapeStrings());
                    DialogResult = true;
                }
                else
                {
                    // pick which database(s) to save the shape
                    var dlg = new CheckListDialog(product.Doc.App.ShapesPaths.Select(s => gso(s)).ToList(), false);
                    dlg.TitleText = SpannerLanguage.Save + " " + SpannerLanguage.Shape;
                    dlg.MessageText = SpannerLanguage.Shape + " " + SpannerLanguage.File + " " + SpannerLanguage.Path + " " + SpannerLanguage.to + " " + SpannerLanguage.Save;
                    if (dlg.ShowDialog() == true)
                    {
                        foreach (var c in dlg.CheckList)
                        {
                            // Create shape file
                            if (c.Check)
                                File.WriteAllLines(c.What, shp.ShapeStrings());
                        }
                        DialogResult = dlg.CheckList.Any(cl => cl.Check);
                    }
                }
            }

            // postAction is set whenever this point is reached, including when the path dialog was
            // cancelled.
            postAction = "Remove";
            Close();
        }
        catch (Exception ex)
        {
            // Process the error
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Clears and rebuilds Triangles by ear-clipping the ring in Points. Coordinates go in flat as
    /// x0, y0, x1, y1 and so on, scaled by 100, with no holes; the result holds indices into
    /// Points, three per triangle. Each triangle must pass the same counterclockwise corner test as
    /// a manual one, or it is counted and reported as an error. Afterwards, if any triangle was
    /// kept, points used by none are removed; triangles hold point objects rather than indices, so
    /// this leaves them intact.
    /// </summary>
    private void Tessellate()
    {
        Triangles.Clear();

        var returnedTriangles = EarCut.Tessellate(Points.Select(pnt => new List<double> { pnt.X * 100, pnt.Y * 100 }).SelectMany(lst => lst).ToArray(), null);

        var issues = 0;
        // This for loop walks the triangle point indexes three at a time
        for (int i = 0; i < returnedTriangles.Count - 2; i = i + 3)
        {
            // The loop bound keeps i + 2 inside the list even if its length is not a multiple of
            // three.
            var p1 = returnedTriangles[i + 0];
            var p2 = returnedTriangles[i + 1];
            var p3 = returnedTriangles[i + 2];

            // the angles have to be turned so north is zero degrees and works out 
            //   clockwise to pi which is the same as -pi.
            // Then the summation of the angles has to be around 2pi counter clockwise.
            var deltaX = Points[p2].X - Points[p1].X;
            var deltaY = Points[p2].Y - Points[p1].Y;
            var deltaX2 = Points[p3].X - Points[p2].X;
            var deltaY2 = Points[p3].Y - Points[p2].Y;
            var deltaX3 = Points[p1].X - Points[p3].X;
            var deltaY3 = Points[p1].Y - Points[p3].Y;
            var atanAngle1 = Math.Atan2(deltaX, deltaY);
            var atanAngle2 = Math.Atan2(deltaX2, deltaY2);
            var atanAngle3 = Math.Atan2(deltaX3, deltaY3);
            var cwChange1 = ACAngleChange(atanAngle1, atanAngle2);
            var cwChange2 = ACAngleChange(atanAngle2, atanAngle3);
            var cwChange3 = ACAngleChange(atanAngle3, atanAngle1);
            if (cwChange3 > 0 && cwChange1 > 0 && cwChange2 > 0
                  && cwChange3 < Math.PI && cwChange1 < Math.PI && cwChange2 < Math.PI)
            {
                var tr = new Triangle(Points[p1], Points[p2], Points[p3]);
                CalculateTriangleImage(tr);
                Triangles.Add(tr);
            }
            else
                issues++;
        }
        if (issues > 0)
            MessageBox.Show(issues.ToString() + " " + SpannerLanguage.Shape + " " + SpannerLanguage.Errors);

        if (Triangles.Count > 0)
        {// Remove any points that are not used within a triangle
            Points.Where(pnt => !Triangles.Any(tr => tr.P1 == pnt || tr.P2 == pnt || tr.P3 == pnt)).ToList().ForEach(pnt => Points.Remove(pnt));
        }
    }

    /// <summary>
    /// Returns the turn at a vertex going from the direction 'fromAngle' to the direction 'toAngle'.
    /// </summary>
    /// <param name="fromAngle">Angle in radians</param>
    /// <param name="toAngle">Angle in radians</param>
    /// <returns>Angle change in radians.</returns>
    private double ACAngleChange(double fromAngle, double toAngle)
    {
        // Inputs are edge headings from Atan2(dx, dy), where 0 points up (+Y) and pi/2 points
        // right (+X). The result is pi - fromAngle + toAngle, less 2pi when only fromAngle is
        // negative. For the square (0,0), (1,0), (1,1), (0,1), headings pi/2, 0, -pi/2, pi give
        // pi/2 at every corner; walked the other way, the corners give 3pi/2 or -pi/2, outside
        // 0..pi.
        if ((fromAngle >= 0 && toAngle >= 0) || (fromAngle < 0 && toAngle < 0))
            return Math.PI - fromAngle + toAngle; // Return the angle change in radians
        else if (fromAngle < 0)
            return (-Math.PI) - fromAngle + toAngle; // Return the angle change in radians
        else
            return Math.PI - fromAngle + toAngle; // Return the angle change in radians
    }

    /// <summary>
    /// The body contains no await, so the crop runs to completion before the call returns, using
    /// transparencyImage as it is at that moment.
    /// </summary>
    private async Task CalculateTriangleImage(Triangle triangle)
    {
        triangle.CalculateImage(transparencyImage);
    }

    /// <summary>
    /// Shows the point's 1-based position in Points, recomputed each time the tooltip opens because
    /// inserts and removals shift positions; an existing TextBlock is reused.
    /// </summary>
    private void ToolTip_Opened(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is ToolTip t)
            {
                var pnt = t.DataContext as ObservablePoint;
                if (pnt != null)
                {
                    if (t.Content == null)
                    {
                        var tb = new TextBlock { Text = (Points.IndexOf(pnt) + 1).ToString() };
                        t.Content = tb;
                    }
                    else
                    {
                        var tb = t.Content as TextBlock;
                        if (tb != null)
                            tb.Text = (Points.IndexOf(pnt) + 1).ToString();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Process the error
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Enters add-triangle mode with no clicked points; a completed triangle or Escape in
    /// Window_KeyDown leaves it.
    /// </summary>
    private void JellyButton_AddTriangle_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            addTriangles = true;
            AddTriangle.Clear();
        }
        catch (Exception ex)
        {
            // Process the error
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Removes the point and every triangle using it. If other triangles remain, all of them are
    /// rebuilt from the remaining ring; with none left, the points stay untriangulated.
    /// </summary>
    private void MenuItem_DeletePoint_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is MenuItem m)
            {
                var dc = m.DataContext;
                var pnt = dc as ObservablePoint;
                if (pnt != null)
                {
                    Triangles.Where(tr => tr.P1 == pnt || tr.P2 == pnt || tr.P3 == pnt).ToList().ForEach(tr => Triangles.Remove(tr));
                    Points.Remove(pnt);

                    if (Triangles.Count > 0)
                        Tessellate();
                }
            }
        }
        catch (Exception ex)
        {
            // Process the error
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Inserts a point next to the chosen one in ring order: Tag "C" inserts after it and any other
    /// tag before it, with both ends wrapping. Without triangles, the new point is the midpoint to
    /// that neighbour; in a ring of three, "C" on the last point pairs it with the first and
    /// appends the midpoint at the end. With triangles, the partner comes from a triangle around
    /// the point, the midpoint is pushed along an angle taken from the image, and the whole ring is
    /// re-tessellated.
    /// </summary>
    private void MenuItem_AddPoint_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is MenuItem m)
            {
                var pnt = m.DataContext as ObservablePoint;
                if (pnt != null)
                {
                    var a = m.Tag as string;
                    if (a != null)
                    {
                        var insAt = Points.IndexOf(pnt);
                        if (insAt > -1)
                        {
                            if (Triangles.Count == 0)
                            {
                                ObservablePoint p;
                                if (a == "C")
                                {
                                    if (insAt >= Points.Count - 1)
                                        p = Points[0];
                                    else
                                        p = Points[insAt + 1];
                                }
                                else
                                {
                                    if (insAt == 0)
                                        p = Points.Last();
                                    else
                                        p = Points[insAt - 1];
                                }
                                var np = new ObservablePoint(pnt.X / 2 + p.X / 2, pnt.Y / 2 + p.Y / 2);

                                Points.Insert(a == "C" ? insAt + 1 : insAt, np);
                            }
                            else
                            {
                                // Get the Triangle or Triangles that use this point
                                var triangles = Triangles.Where(tr => tr.P1 == pnt || tr.P2 == pnt || tr.P3 == pnt).ToList();
                                if (triangles.Count > 0 && transparencyImage != null)
                                {
                                    // With these triangles, get the average point for each and use the angle 
                                    //   of that point and the current point.
                                    // Then rotate clockwise or counter.
                                    var imageX = (int)(Math.Min(transparencyImage.PixelWidth - 1, Math.Max(0, Math.Round(pnt.X * (transparencyImage.PixelWidth - 1)))));
                                    // Pixel under the point, with Y flipped to the image's top
                                    // origin and both coordinates clamped to the image.
                                    var imageY = (int)(Math.Min(transparencyImage.PixelHeight - 1, Math.Max(0, Math.Round((1.0 - pnt.Y) * (transparencyImage.PixelHeight - 1)))));

                                    // Converting updates the displayed image too, because the copy
                                    // is assigned through TransparencyImage.
                                    if (transparencyImage.Format != PixelFormats.Bgra32)
                                        TransparencyImage = new FormatConvertedBitmap(transparencyImage, PixelFormats.Bgra32, null, 0);

                                    int stride = (transparencyImage.PixelWidth * 32 + 31) / 32 * 4;
                                    byte[] bytes = new byte[transparencyImage.PixelHeight * stride];

                                    transparencyImage.CopyPixels(bytes, stride, 0);

                                    // Only Item2 of this result is used below, as the reference
                                    // angle for ranking and for the push direction.
                                    var magAngle = SpannerFunctions.BoundaryAngleMagnitude(bytes, stride, new Tuple<int, int>(imageX, imageY));

                                    // Each triangle around the point is ranked by
                                    // SpannerFunctions.ClockwiseAngleChange from the reference
                                    // angle to the heading toward its centroid, with negative
                                    // values shifted by 2pi. "C" takes the lowest value and any
                                    // other tag the highest.
                                    var ds = triangles.Select(tr => new
                                    {
                                        triangle = tr,
                                        midX = (tr.P1.X + tr.P2.X + tr.P3.X) / 3,
                                        midY = (tr.P1.Y + tr.P2.Y + tr.P3.Y) / 3
                                    })
                                        .Select(fn => new
                                        {
                                            fn.triangle,
                                            dX = fn.midX - pnt.X,
                                            dY = fn.midY - pnt.Y
                                        })
                                        .Select(fn => new
                                        {
                                            fn.triangle,
                                            fn.dX,
                                            fn.dY,
                                            angle = Math.Atan2(fn.dX, fn.dY)
                                        })
                                        .Select(fn => new
                                        {
                                            fn.triangle,
                                            fn.dX,
                                            fn.dY,
                                            fn.angle,
                                            cloclwiseChange = SpannerFunctions.ClockwiseAngleChange(magAngle.Item2, fn.angle) // Angles will be from pi/2 to -pi/2 with -pi/2 = north
                                        })
                                        .Select(fn => new
                                        {
                                            fn.triangle,
                                            fn.dX,
                                            fn.dY,
                                            fn.angle,
                                            cloclwiseChange = fn.cloclwiseChange < 0 ? fn.cloclwiseChange + Math.PI * 2 : fn.cloclwiseChange // Angles will be from pi/2 to 2pi+pi/2 now with pi/2 = north
                                        })
                                        .OrderBy(fn => fn.cloclwiseChange);
                                    var trArr = a == "C" ? ds.First().triangle : ds.Last().triangle; // should be first when C for clockwise

                                    var p1 = trArr.P1;
                                    var p2 = trArr.P2;
                                    var p3 = trArr.P3;
                                    // Leaves p1 and p2 as the triangle's two other vertices: the
                                    // point is dropped from whichever slot holds it, and the rest
                                    // keep their order.
                                    if (pnt == p1) // Find the points that make up the trianle with this point
                                    {
                                        p1 = p2;
                                        p2 = p3;
                                    }
                                    else if (pnt == p2)
                                    {
                                        p2 = p3;
                                    }

                                    var angle1 = Math.Atan2(p1.X - pnt.X, p1.Y - pnt.Y);
                                    var angle2 = Math.Atan2(p2.X - pnt.X, p2.Y - pnt.Y);
                                    // The two candidates are ranked the same way, normalized into
                                    // 0..2pi; "C" takes the smaller value and any other tag the
                                    // larger.
                                    var cwAngle1 = SpannerFunctions.ClockwiseAngleChange(magAngle.Item2, angle1);
                                    var cwAngle2 = SpannerFunctions.ClockwiseAngleChange(magAngle.Item2, angle2);
                                    while (cwAngle1 < 0)
                                        cwAngle1 += (Math.PI * 2);
                                    while (cwAngle2 < 0)
                                        cwAngle2 += (Math.PI * 2);
                                    ObservablePoint cp;
                                    if (a == "C")   // Clockwise
                                        cp = cwAngle1 < cwAngle2 ? p1 : p2; // clockwise means less clockwise angle when texture angle is zero (north)
                                    else
                                        cp = cwAngle1 > cwAngle2 ? p1 : p2;

                                    // The new point starts halfway between the point and the
                                    // chosen partner.
                                    var np = new ObservablePoint(pnt.X / 2 + cp.X / 2, pnt.Y / 2 + cp.Y / 2);

                                    // Steps of 0.01 along the reference angle, with X taking the
                                    // sine and Y the cosine to match headings where 0 is up. The
                                    // loop tests before each step, so it ends one step past the
                                    // unit square or past a third of the summed distances to the
                                    // two other vertices; if both are 0.3 away, the limit is 0.2,
                                    // about 20 steps.
                                    var moveX = Math.Cos(magAngle.Item2) / 100;
                                    var moveY = Math.Sin(magAngle.Item2) / 100;
                                    double addX = 0;
                                    double addY = 0;
                                    var ds3 = Math.Sqrt((p1.X - pnt.X) * (p1.X - pnt.X) + (p1.Y - pnt.Y) * (p1.Y - pnt.Y)) / 3 + Math.Sqrt((p2.X - pnt.X) * (p2.X - pnt.X) + (p2.Y - pnt.Y) * (p2.Y - pnt.Y)) / 3;
                                    while (np.X + addX >= 0 && np.X + addX <= 1 && np.Y + addY >= 0 && np.Y + addY <= 1 && Math.Sqrt(addX * addX + addY * addY) <= ds3)
                                    {
                                        addX += moveY;
                                        addY += moveX;
                                    }
                                    // A zero offset means the midpoint itself lies outside the
                                    // unit square, so nothing is inserted and an error is shown.
                                    if (addX == 0 && addY == 0)
                                    {
                                        MessageBox.Show(SpannerLanguage.Point + " " + SpannerLanguage.Error);
                                    }
                                    else
                                    {
                                        np.X += addX;
                                        np.Y += addY;
                                        // Insertion position mirrors the no-triangle case, then
                                        // Tessellate replaces every triangle.
                                        Points.Insert(a == "C" ? insAt + 1 : insAt, np);
                                        Tessellate();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Process the error
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Escape cancels add-triangle mode and forgets the clicked points; a running drag is cancelled
    /// separately in Grid_QueryContinueDrag.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && addTriangles)
        {
            AddTriangle.Clear();
            addTriangles = false;
        }
    }

    /// <summary>
    /// Replaces everything with the four image corners as the ring, with no triangles until
    /// tessellation runs.
    /// </summary>
    private void JellyButton_Rectangle_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Triangles.Clear();
            Points.Clear();
            Points.Add(new ObservablePoint(0, 0));
            Points.Add(new ObservablePoint(0, 1));
            Points.Add(new ObservablePoint(1, 1));
            Points.Add(new ObservablePoint(1, 0));
        }
        catch (Exception ex)
        {
            // Process the error
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Detects the outline from the opacity of the original image, not the alpha-stripped copy. An
    /// image above the LargeImagePixels setting is scaled down first by the limit over its pixel
    /// count: 4,000,000 pixels with a limit of 1,000,000 passes 0.25. Points and triangles are
    /// cleared first, so a failure in detection leaves the ring empty.
    /// </summary>
    private void JellyButton_CalculatePoints_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (originalImage != null)
            {
                Triangles.Clear();
                Points.Clear();

                List<Tuple<double, double>>? textures;
                if (((originalImage.PixelHeight * originalImage.PixelWidth) > Properties.Settings.Default.LargeImagePixels))
                    textures = SpannerFunctions.BMSOpacityBoundaryTextures(ImageManipulation.ScaleDown(originalImage,
                        Convert.ToDouble(Properties.Settings.Default.LargeImagePixels) / Convert.ToDouble(originalImage.PixelHeight * originalImage.PixelWidth)));
                else
                    textures = SpannerFunctions.BMSOpacityBoundaryTextures(originalImage);
                // The returned textures has 0,0 at the top left corner whereas the WPF coordinates have 0,0 at the bottom left corner
                textures.ForEach(tpl =>
                {
                    Points.Add(new ObservablePoint(tpl.Item1, 1.0 - tpl.Item2));
                });
            }
        }
        catch (Exception ex)
        {
            // Process the error
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Closes with a true dialog result and postAction "Save", leaving Points as edited.
    /// </summary>
    private void JellyButton_SavePoints_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            DialogResult = true;
            postAction = "Save";
            Close();
        }
        catch (Exception ex)
        {
            // Process the error
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Full shape file path inside one shapes folder, in the same form the single-path save writes;
    /// the check list shows these paths and writes to the checked ones.
    /// </summary>
    private string gso(string s)
    {
        return SpannerFunctions.FilePathSubstitutions(s) + "\\" + product!.ID + "_" + imageCode + ".spanner-shape";
    }

    /// <summary>
    /// Mutable point whose X and Y raise change notification so bound views follow a move. Equality
    /// is by reference, which Distinct, IndexOf and the triangle lookups in the window rely on.
    /// </summary>
    public class ObservablePoint : INotifyPropertyChanged
    {
        // --------------------------------------------------------------------------
        // Properties and methods for the PropertyChanged event handler.

        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        // This method is called by the Set accessor of each property.
        // The CallerMemberName attribute that is applied to the optional propertyName
        // parameter causes the property name of the caller to be substituted as an argument.
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // This method will raise property changed event
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        #endregion
        // --------------------------------------------------------------------------
        public double X
        {
            get => x;
            set
            {
                x = value;
                NotifyPropertyChanged();
            }
        }

        public double Y
        {
            get => y;
            set
            {
                y = value;
                NotifyPropertyChanged();
            }
        }

        private double x, y;

        /// <summary>
        /// Assigns the fields directly, so construction raises no notification.
        /// </summary>
        public ObservablePoint(double px, double py)
        {
            x = px;
            y = py;
        }
    }

    /// <summary>
    /// Three shared point references plus a cropped image of their bounding box; coordinates are
    /// bottom-origin 0..1 like the window's Points.
    /// </summary>
    public class Triangle : INotifyPropertyChanged
    {
        // --------------------------------------------------------------------------
        // Properties and methods for the PropertyChanged event handler.

        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        // This method is called by the Set accessor of each property.
        // The CallerMemberName attribute that is applied to the optional propertyName
        // parameter causes the property name of the caller to be substituted as an argument.
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // This method will raise property changed event
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        #endregion
        // --------------------------------------------------------------------------
        public ObservablePoint P1 { get; set; }

        public ObservablePoint P2 { get; set; }

        public ObservablePoint P3 { get; set; }

        /// <summary>
        /// Crops the triangle's bounding box from bms into Img. X maps to columns through
        /// PixelWidth - 1, and Y is flipped to rows; both are clamped. A 101x101 image with
        /// vertices spanning X 0.2..0.5 and Y 0.1..0.6 gives columns 20..50 and rows 40..90, so the
        /// 30x50 crop takes rows 40 to 89 and bytes 80 to 199 of each row, leaving out the last row
        /// and column. An empty box or any failure sets Img to null, while a null bms leaves Img
        /// unchanged.
        /// </summary>
        public void CalculateImage(BitmapSource bms)
        {
            if (bms != null)
            {
                try
                {
                    // We want to map the whole texture to this polygon
                    // The texture coordinates are relevant to the image's width (1..0) and the image's height (1..0)

                    var minX = Math.Min(bms.PixelWidth - 1, Math.Max(0, (int)Math.Round((bms.PixelWidth - 1) * Points.Min(p => p.X))));
                    // Points here is this triangle's own three-point collection, not the window's
                    // list.
                    var maxX = Math.Min(bms.PixelWidth - 1, Math.Max(0, (int)Math.Round((bms.PixelWidth - 1) * Points.Max(p => p.X))));
                    var maxY = Math.Min(bms.PixelHeight - 1, Math.Max(0, (int)Math.Round((bms.PixelHeight - 1) * (1.0f - Points.Min(p => p.Y)))));
                    var minY = Math.Min(bms.PixelHeight - 1, Math.Max(0, (int)Math.Round((bms.PixelHeight - 1) * (1.0f - Points.Max(p => p.Y)))));

                    if (maxX > minX && maxY > minY)
                    {
                        var height = maxY - minY;
                        var width = maxX - minX;

                        if (bms.Format != PixelFormats.Bgra32)
                            bms = new FormatConvertedBitmap(bms, PixelFormats.Bgra32, null, 0);
                        int stride = (bms.PixelWidth * 32 + 31) / 32 * 4;
                        byte[] bytes = new byte[bms.PixelHeight * stride];

                        bms.CopyPixels(bytes, stride, 0);

                        // The strides will have to be calculated on a bit base (32 is 32 bits used per pixel at the time of implmenetation; it may change)
                        var strideOfSubImage = (width * 32 + 31) / 32 * 4;
                        // Row start offsets for height rows from minY, and byte offsets spanning
                        // the crop's stride from minX*4; for 32-bit pixels that stride is exactly
                        // width*4, so the gathered bytes form a packed Bgra32 crop.
                        var startPointFromYs = Enumerable.Range(minY, height).Select(i => i * stride).ToList<int>();
                        var xLine = Enumerable.Range(minX * 4, strideOfSubImage).ToList<int>();
                        var dataArr = startPointFromYs.SelectMany(y => xLine.Select(x => bytes[y + x])).ToArray();

                        Img = BitmapSource.Create(width, height, bms.DpiX, bms.DpiY, PixelFormats.Bgra32, null, dataArr, strideOfSubImage);
                    }
                    else
                        Img = null;
                }
                catch
                {
                    Img = null;
                }
            }
        }

        /// <summary>
        /// Lowest X and Y among the three vertices, in the same 0..1 space.
        /// </summary>
        public double MinX => Math.Min(Math.Min(P1.X, P2.X), P3.X);
        public double MinY => Math.Min(Math.Min(P1.Y, P2.Y), P3.Y);

        private BitmapSource? img;

        public BitmapSource? Img
        {
            get => img;
            set
            {
                img = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Built fresh on each read from the vertices' current values.
        /// </summary>
        public System.Windows.Media.PointCollection Points
        {
            get
            {
                var pc = new System.Windows.Media.PointCollection();
                pc.Add(new Point(P1.X, P1.Y));
                pc.Add(new Point(P2.X, P2.Y));
                pc.Add(new Point(P3.X, P3.Y));
                return pc;
            }
        }

        /// <summary>
        /// Stores the given references; Img stays null until CalculateImage runs.
        /// </summary>
        public Triangle(ObservablePoint p1, ObservablePoint p2, ObservablePoint p3)
        {
            P1 = p1;
            P2 = p2;
            P3 = p3;
        }
    }
}
