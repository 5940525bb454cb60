/*
 * Shows every entry of the application's shape dictionary as a 3D preview that the user can
 * rotate. The constructor keeps the AppObj, builds LoadedShapes and only then binds the window to
 * itself. Each shape's side points are rescaled into a unit cube, centred by the shape's example
 * width, height and depth. Arrow paths change a shape's rotation while the left button is held,
 * and a button copies the shape's settings string to the clipboard. Enter or the close button
 * shuts the window. Most failures go to the shared ProcessError handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using static Spanner2.MainWindow;

namespace Spanner2
{
	public partial class ShapesViewer : Window
    {
        #region Public Backer
        public AppObj App { get; set; }
        #endregion

        #region Public Backer
        public ObservableCollection<ShapeViewObj> LoadedShapes { get; set; }
        #endregion

        #region Public Class
        /// <summary>
        /// Per-shape view model. Every setter raises PropertyChanged, so a rotation change made in
        /// Path_MouseDown reaches bound controls at once.
        /// </summary>
        public class ShapeViewObj : INotifyPropertyChanged
        {
            #region Private Events
            public event PropertyChangedEventHandler? PropertyChanged;
            #endregion

            #region Event Handlers
            private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            #endregion

            #region Private Backer
            private string id;
            public string ID
            {
                #region Getter
                get { return id; }
                #endregion

                #region Setter
                set
                {
                    id = value;
                    NotifyPropertyChanged(nameof(ID));
                }
                #endregion
            }
            #endregion

            #region Private Backer
            private string source;
            public string Source
            {
                #region Getter
                get { return source; }
                #endregion

                #region Setter
                set
                {
                    source = value;
                    NotifyPropertyChanged(nameof(Source));
                }
                #endregion
            }
            #endregion

            #region Private Backer
            private string description;
            public string Description
            {
                #region Getter
                get { return description; }
                #endregion

                #region Setter
                set
                {
                    description = value;
                    NotifyPropertyChanged(nameof(Description));
                }
                #endregion
            }
            #endregion

            #region Private Backer
            /// <summary>
            /// ListPoints3D and ListIndices3D are parallel lists: entry i in each describes the
            /// same side of the shape.
            /// </summary>
            private List<Point3DCollection> listPoints3D;
            public List<Point3DCollection> ListPoints3D
            {
                #region Getter
                get { return listPoints3D; }
                #endregion

                #region Setter
                set
                {
                    listPoints3D = value;
                    NotifyPropertyChanged(nameof(ListPoints3D));
                }
                #endregion
            }
            #endregion

            #region Private Backer
            private List<Int32Collection> listIndices3D;
            public List<Int32Collection> ListIndices3D
            {
                #region Getter
                get { return listIndices3D; }
                #endregion

                #region Setter
                set
                {
                    listIndices3D = value;
                    NotifyPropertyChanged(nameof(ListIndices3D));
                }
                #endregion
            }
            #endregion

            #region Private Backer
            /// <summary>
            /// RotateX and RotateY start at 0. Path_MouseDown moves them in steps of 0.01 with no
            /// upper or lower limit.
            /// </summary>
            private double rotateX;
            public double RotateX
            {
                #region Getter
                get { return rotateX; }
                #endregion

                #region Setter
                set
                {
                    rotateX = value;
                    NotifyPropertyChanged(nameof(RotateX));
                }
                #endregion
            }
            #endregion

            #region Private Backer
            private double rotateY;
            public double RotateY
            {
                #region Getter
                get { return rotateY; }
                #endregion

                #region Setter
                set
                {
                    rotateY = value;
                    NotifyPropertyChanged(nameof(RotateY));
                }
                #endregion
            }
            #endregion
        }
        #endregion

        #region Constructor
        /// <summary>
        /// DataContext is set after MakeLoadedShapes on purpose. The LoadedShapes property raises
        /// no change notification, so binding first would leave the bindings holding the earlier
        /// null value.
        /// </summary>
        public ShapesViewer(AppObj app)
        {
            InitializeComponent();
            try
            {
                this.App = app;
                MakeLoadedShapes();
                this.DataContext = this;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Builds a fresh collection on each call, with one view object per dictionary entry, in
        /// the dictionary's enumeration order.
        /// </summary>
        private void MakeLoadedShapes()
        {
            try
            {
                LoadedShapes = new ObservableCollection<ShapeViewObj>();
                foreach (var obj in App.shapes)
                {
                    string sourceSubstituted;
                    // Only the "Application" and "Settings" source labels are passed through
                    // language substitution. Any other source text is shown as stored.
                    if (obj.Value.Source == "Application" || obj.Value.Source == "Settings")
                    {
                        sourceSubstituted = App.LanguageSubstitution(obj.Value.Source);
                    }
                    else
                    {
                        sourceSubstituted = obj.Value.Source;
                    }
                    string descriptionSubstituted;
                    // Only descriptions of "Application" shapes are translated. Descriptions of
                    // every other shape appear exactly as stored.
                    if (obj.Value.Source == "Application")
                    {
                        descriptionSubstituted = App.LanguageSubstitution(obj.Value.Description);
                    }
                    else
                    {
                        descriptionSubstituted = obj.Value.Description;
                    }
                    List<Point3DCollection> listPoints3D = new List<Point3DCollection>();
                    List<Int32Collection> listIndices3D = new List<Int32Collection>();
                    // maxBoxDim is the longest example dimension. Each factor then shifts a
                    // shorter axis so that it sits centred inside 0..1. For example, width 4,
                    // height 2 and depth 1 give max 4, factorW 0, factorH (4-2)/8 = 0.25 and
                    // factorD (4-1)/8 = 0.375. If all three dimensions are zero, the divisions
                    // yield NaN.
                    double maxBoxDim = Math.Max(obj.Value.exampleDepth, Math.Max(obj.Value.exampleHeight, obj.Value.exampleWidth));
                    double factorH = (maxBoxDim - obj.Value.exampleHeight) / (2 * maxBoxDim);
                    double factorW = (maxBoxDim - obj.Value.exampleWidth) / (2 * maxBoxDim);
                    double factorD = (maxBoxDim - obj.Value.exampleDepth) / (2 * maxBoxDim);
                    foreach (var side in obj.Value.sides)
                    {
                        Point3DCollection poseTransformPoints = new Point3DCollection();
                        foreach (var proportions in side.proportions)
                        {
                            // Each proportion is scaled by its dimension divided by the maximum,
                            // then offset. In the example above, Y proportions 0..1 map to
                            // 0.25..0.75, which keeps the shape's aspect ratio with its longest
                            // axis spanning the full cube.
                            poseTransformPoints.Add(new Point3D(factorW + proportions.X * obj.Value.exampleWidth / maxBoxDim, factorH + proportions.Y * obj.Value.exampleHeight / maxBoxDim, factorD + proportions.Z * obj.Value.exampleDepth / maxBoxDim));
                        }
                        listPoints3D.Add(poseTransformPoints);
                        // The side's triangle indices are added as they are. Their positions in
                        // the lists match the points built just above.
                        listIndices3D.Add(side.triangles);
                    }
                    LoadedShapes.Add(new ShapeViewObj() { ID = obj.Value.ID, Source = sourceSubstituted, Description = descriptionSubstituted, ListPoints3D = listPoints3D, ListIndices3D = listIndices3D, RotateX = 0, RotateY = 0 });
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Closes the window from the custom close button.
        /// </summary>
        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Tag names the direction: "Left" and "Right" change RotateY, "Up" and "Down" change
        /// RotateX. Any other tag leaves the rotation unchanged while the loop still runs.
        /// </summary>
        private void Path_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Shapes.Path path)
                {
                    if (path.Tag is string && path.DataContext is ShapeViewObj)
                    {
                        string tagString = (string)path.Tag;
                        ShapeViewObj context = path.DataContext as ShapeViewObj;
                        // The handler loops on the UI thread until the pointer leaves the path or
                        // the left button is released, changing the rotation by 0.01 on each pass.
                        while (path.IsMouseOver && Mouse.LeftButton == MouseButtonState.Pressed)
                        {
                            switch (tagString)
                            {
                                case "Left":
                                    context.RotateY -= 0.01;
                                    break;
                                case "Right":
                                    context.RotateY += 0.01;
                                    break;
                                case "Up":
                                    context.RotateX -= 0.01;
                                    break;
                                case "Down":
                                    context.RotateX += 0.01;
                                    break;
                            }
                            // Invoking UpdateLayout at Render priority inside the loop lets the
                            // changed rotation appear while the handler is still running.
                            this.Dispatcher.Invoke(new Action(() => { this.UpdateLayout(); }), System.Windows.Threading.DispatcherPriority.Render);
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
        /// Tries an exact key match first, then a case-insensitive one that takes the first hit. If
        /// the ID is empty or matches no key, nothing is copied.
        /// </summary>
        private void Button_SettingsString_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.Button btn)
                {
                    if (btn.DataContext is ShapeViewObj context)
                    {
                        if (!string.IsNullOrEmpty(context.ID))
                        {
                            string idCode = context.ID;
                            if (this.App.shapes.ContainsKey(idCode))
                            {
                                Clipboard.SetText(this.App.shapes[idCode].ShapeString());
                            }
                            else if (this.App.shapes.Any(keyVal => string.Equals(keyVal.Key, idCode, StringComparison.OrdinalIgnoreCase)))
                            {
                                Clipboard.SetText(this.App.shapes.First(keyVal => string.Equals(keyVal.Key, idCode, StringComparison.OrdinalIgnoreCase)).Value.ShapeString());
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Enter closes the window; every other key is ignored.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        #endregion
    }
}
