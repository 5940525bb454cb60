/*
 * Registers FrameNo as a WPF dependency property on the animation window, so any change re-renders
 * the window and runs OnFrameNoChanged, and defines a four-edge integer RECT struct.
 */
using FFMpegCore;
using LiveChartsCore.Geo;
using Microsoft.Win32;
using SkiaSharp;
using System.CodeDom;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Resources;
using System.Windows.Shapes;
using static System.Collections.Specialized.BitVector32;
using Pen = System.Drawing.Pen;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;

namespace Spanner2
{
    public partial class SpannerAnimation : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Goes through GetValue and SetValue, so bindings and the change callback see every write.
        /// </summary>
        public int FrameNo { get => (int)GetValue(FrameNoProperty); set => SetValue(FrameNoProperty, value); }
        #region Coded Properties
        /// <summary>
        /// Must stay above FrameNoProperty, because static initializers run in textual order and
        /// Register would otherwise get null metadata; the default value is 0.
        /// </summary>
        private static FrameworkPropertyMetadata FrameNoMetaData
        = new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, OnFrameNoChanged);
        public static readonly DependencyProperty FrameNoProperty = DependencyProperty.Register(
            "FrameNo", typeof(int), typeof(SpannerAnimation), FrameNoMetaData);
        #endregion

        /// <summary>
        /// Holds edges rather than a size, so Left 10 and Right 110 give a width of 100.
        /// </summary>
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
