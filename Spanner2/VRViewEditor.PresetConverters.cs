/*
 * Holds a preset's description, image key and size for data binding, and converts bound values for
 * drawing. Each property setter on PresetObj raises PropertyChanged under its own name.
 * PresetObj's Image looks its key up in the Images dictionary of the first open VRPlanograms
 * window. PolyPoints rescales grid points to pixel sizes, and IntTimesDouble scales a value by a
 * ratio; both converters work one way only.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices.ObjectiveC;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using SharpGLTF.Schema2;
using SkiaSharp;
using Color = System.Windows.Media.Color;
using Clipboard = System.Windows.Clipboard;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Size = System.Windows.Size;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace Spanner2
{
    public partial class VRViewEditor : Window, INotifyPropertyChanged
    {
        public class PresetObj : INotifyPropertyChanged
        {
            string description;
            string img;
            double width;
            double height;

            public event PropertyChangedEventHandler? PropertyChanged;
            void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            /// <summary>
            /// Lets other code raise a change for any property name. Image has no setter, and
            /// setting Img does not raise "Image", so a binding to Image refreshes only when this
            /// is called with that name.
            /// </summary>
            public void CallPropertyChanged(string propertyName)
            {
                NotifyPropertyChanged(propertyName);
            }
            public string Description
            {
                get
                {
                    // The getter never returns null: a null or empty field reads as string.Empty,
                    // so bindings and string calls need no null check.
                    if (!String.IsNullOrEmpty(description)) return description;
                    else return string.Empty;
                }
                set
                {
                    description = value;
                    NotifyPropertyChanged();
                }
            }
            public string Img
            {
                get
                {
                    if (!String.IsNullOrEmpty(img)) return img;
                    else return string.Empty;
                }
                set
                {
                    img = value;
                    NotifyPropertyChanged();
                }
            }
            public double Width
            {
                get { return width; }
                set
                {
                    width = value;
                    NotifyPropertyChanged();
                }
            }
            public double Height
            {
                get { return height; }
                set
                {
                    height = value;
                    NotifyPropertyChanged();
                }
            }
            /// <summary>
            /// The getter returns null when there is no VRPlanograms window, Images is not a
            /// Dictionary&lt;string, BitmapSource&gt;, the key is empty, or the key is not found.
            /// </summary>
            public BitmapSource Image
            {
                get
                {
                    try
                    {
                        // First throws if no VRPlanograms window is open; the catch turns that
                        // into the null result below.
                        var images = Application.Current.Windows.OfType<VRPlanograms>().First().Images as Dictionary<string, BitmapSource>;
                        if (images != null && !String.IsNullOrEmpty(img) && images.ContainsKey(img)) return images[img];
                    }
                    catch
                    {
                        // ignored
                    }
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// The values must arrive in this order: the point collection, the height, the width, the grid
    /// height and the grid width. Any other count or type yields an empty PointCollection.
    /// </summary>
    public class PolyPoints : System.Windows.Data.IMultiValueConverter
    {
        object System.Windows.Data.IMultiValueConverter.Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {            
            if (values.Length == 5 && values[0] is ObservableCollection<Point> && values[1] is double && values[2] is double && values[3] is int && values[4] is int)
            {
                PointCollection pointCollection = [];                
                double h = (double)values[1];
                double w = (double)values[2];                
                int pointsH = (int)values[3];
                int pointsW = (int)values[4];
                
                
                // X is scaled by width over grid width and Y by height over grid height. For
                // example, (5,2) with width 200, grid width 10, height 50 and grid height 4
                // becomes (100,25). A zero grid size gives infinity or NaN, not an exception,
                // because the division is done in double.
                foreach (Point p in (ObservableCollection<Point>)values[0])                
                    pointCollection.Add(new Point(p.X * w / pointsW, p.Y * h / pointsH));
                
                return pointCollection;
            }
            else
                return new PointCollection();
        }
        /// <summary>
        /// Throwing here means these converters suit only one-way bindings; a two-way binding that
        /// writes back would fail.
        /// </summary>
        object[] System.Windows.Data.IMultiValueConverter.ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
    /// <summary>
    /// Returns the first value times the second, divided by the third. The first value may be an
    /// int or a double, and the third must be an int.
    /// </summary>
    public class IntTimesDouble : System.Windows.Data.IMultiValueConverter
    {
        object System.Windows.Data.IMultiValueConverter.Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            
            if (values.Length == 3 && values[0] is int && values[1] is double && values[2] is int)
            {
                // The product is already a double, so the division is not integer division. For
                // example, 3 * 20.0 / 4 gives 15.0, and a divisor of 0 gives infinity or NaN.
                return (int)values[0] * (double)values[1] / (int)values[2];
            }
            else if (values.Length == 3 && values[0] is double && values[1] is double && values[2] is int)
            {
                return (double)values[0] * (double)values[1] / (int)values[2];
            }
            // Any other shape of input gives 0.0, so the binding receives a number rather than an
            // error.
            return 0.0;
        }
        object[] System.Windows.Data.IMultiValueConverter.ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
