// Stand-in for LiveChartsCore.SkiaSharpView.WPF's CartesianChart (that package is not served here).
// The chart itself is LiveChartsCore.SkiaSharpView's in-memory SKCartesianChart: this control hands
// its properties on to it, has it draw at the control's size and shows the picture it draws.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;
using LiveChartsCore.VisualElements;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class CartesianChart : Control
{
    public static readonly DependencyProperty SeriesProperty =
        DependencyProperty.Register(nameof(Series), typeof(IEnumerable<ISeries>), typeof(CartesianChart), new PropertyMetadata(null, OnChartPropertyChanged));

    public static readonly DependencyProperty XAxesProperty =
        DependencyProperty.Register(nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart), new PropertyMetadata(null, OnChartPropertyChanged));

    public static readonly DependencyProperty YAxesProperty =
        DependencyProperty.Register(nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart), new PropertyMetadata(null, OnChartPropertyChanged));

    public static readonly DependencyProperty SectionsProperty =
        DependencyProperty.Register(nameof(Sections), typeof(IEnumerable<CoreSection>), typeof(CartesianChart), new PropertyMetadata(null, OnChartPropertyChanged));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(VisualElement), typeof(CartesianChart), new PropertyMetadata(null, OnChartPropertyChanged));

    public static readonly DependencyProperty LegendPositionProperty =
        DependencyProperty.Register(nameof(LegendPosition), typeof(LegendPosition), typeof(CartesianChart), new PropertyMetadata(LegendPosition.Hidden, OnChartPropertyChanged));

    public static readonly DependencyProperty DrawMarginFrameProperty =
        DependencyProperty.Register(nameof(DrawMarginFrame), typeof(CoreDrawMarginFrame), typeof(CartesianChart), new PropertyMetadata(null, OnChartPropertyChanged));

    /// <summary>
    /// No pointer input is handled, so ZoomMode is only handed on to the engine. Unlike the
    /// LiveCharts WPF control, this one neither zooms, pans nor shows tooltips under the mouse.
    /// </summary>
    public static readonly DependencyProperty ZoomModeProperty =
        DependencyProperty.Register(nameof(ZoomMode), typeof(ZoomAndPanMode), typeof(CartesianChart), new PropertyMetadata(ZoomAndPanMode.None, OnChartPropertyChanged));

    private readonly SKCartesianChart chart = new();
    private readonly List<INotifyCollectionChanged> watched = new();
    private readonly List<INotifyPropertyChanged> watchedElements = new();
    private WriteableBitmap picture;
    private bool drawQueued, drawing;

    public CartesianChart()
    {
        chart.UpdateFinished += view => UpdateFinished?.Invoke(view);
        SizeChanged += (_, _) => QueueDraw();
        Loaded += (_, _) => QueueDraw();
    }

    /// <summary>Raised each time the chart has been measured and drawn.</summary>
    public event ChartEventHandler UpdateFinished;

    public IEnumerable<ISeries> Series
    {
        get => (IEnumerable<ISeries>)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public IEnumerable<ICartesianAxis> XAxes
    {
        get => (IEnumerable<ICartesianAxis>)GetValue(XAxesProperty);
        set => SetValue(XAxesProperty, value);
    }

    public IEnumerable<ICartesianAxis> YAxes
    {
        get => (IEnumerable<ICartesianAxis>)GetValue(YAxesProperty);
        set => SetValue(YAxesProperty, value);
    }

    public IEnumerable<CoreSection> Sections
    {
        get => (IEnumerable<CoreSection>)GetValue(SectionsProperty);
        set => SetValue(SectionsProperty, value);
    }

    public VisualElement Title
    {
        get => (VisualElement)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public LegendPosition LegendPosition
    {
        get => (LegendPosition)GetValue(LegendPositionProperty);
        set => SetValue(LegendPositionProperty, value);
    }

    public CoreDrawMarginFrame DrawMarginFrame
    {
        get => (CoreDrawMarginFrame)GetValue(DrawMarginFrameProperty);
        set => SetValue(DrawMarginFrameProperty, value);
    }

    public ZoomAndPanMode ZoomMode
    {
        get => (ZoomAndPanMode)GetValue(ZoomModeProperty);
        set => SetValue(ZoomModeProperty, value);
    }

    /// <summary>The chart engine, with the draw margin of the last drawing.</summary>
    public Chart CoreChart => chart.CoreChart;

    /// <summary>The legend drawn on the chart (an SKDefaultLegend).</summary>
    public IChartLegend Legend => chart.Legend;

    /// <summary>The points under a location given in the control's coordinates.</summary>
    public IEnumerable<ChartPoint> GetPointsAt(LvcPointD point, FindingStrategy strategy = FindingStrategy.Automatic, FindPointFor findPointFor = FindPointFor.HoverEvent)
    {
        return chart.GetPointsAt(point, strategy, findPointFor);
    }

    private static void OnChartPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (CartesianChart)d;
        if (e.Property == SeriesProperty || e.Property == XAxesProperty || e.Property == YAxesProperty || e.Property == SectionsProperty)
        {
            c.WatchCollections();
        }
        c.QueueDraw();
    }

    /// <summary>
    /// Redraws when a collection the chart shows changes, or when one of its series, axes or
    /// sections changes a property.
    /// </summary>
    private void WatchCollections()
    {
        foreach (var w in watched)
        {
            w.CollectionChanged -= Collection_Changed;
        }
        foreach (var e in watchedElements)
        {
            e.PropertyChanged -= Element_PropertyChanged;
        }
        watched.Clear();
        watchedElements.Clear();
        foreach (object o in new object[] { Series, XAxes, YAxes, Sections })
        {
            if (o is INotifyCollectionChanged ncc)
            {
                ncc.CollectionChanged += Collection_Changed;
                watched.Add(ncc);
            }
            if (o is System.Collections.IEnumerable items)
            {
                foreach (object item in items)
                {
                    if (item is INotifyPropertyChanged npc)
                    {
                        npc.PropertyChanged += Element_PropertyChanged;
                        watchedElements.Add(npc);
                    }
                }
            }
        }
    }

    private void Collection_Changed(object sender, NotifyCollectionChangedEventArgs e)
    {
        WatchCollections();
        QueueDraw();
    }

    private void Element_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Changes the chart makes to its own elements while drawing don't ask for another drawing.
        if (!drawing)
        {
            QueueDraw();
        }
    }

    /// <summary>Draws once, after the current round of changes has been made.</summary>
    private void QueueDraw()
    {
        if (drawQueued)
        {
            return;
        }
        drawQueued = true;
        Dispatcher.BeginInvoke(new Action(Draw), DispatcherPriority.Render);
    }

    private void Draw()
    {
        drawQueued = false;
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (width < 1 || height < 1)
        {
            return;
        }
        chart.Width = width;
        chart.Height = height;
        chart.Series = Series ?? Array.Empty<ISeries>();
        // The engine needs at least one axis each way; an empty list draws with a default one.
        chart.XAxes = XAxes != null && XAxes.Any() ? XAxes : new ICartesianAxis[] { new Axis() };
        chart.YAxes = YAxes != null && YAxes.Any() ? YAxes : new ICartesianAxis[] { new Axis() };
        chart.Sections = Sections ?? Array.Empty<CoreSection>();
        chart.Title = Title;
        chart.LegendPosition = LegendPosition;
        chart.DrawMarginFrame = DrawMarginFrame;
        chart.ZoomMode = ZoomMode;
        if (Background is SolidColorBrush b)
        {
            chart.Background = new SKColor(b.Color.R, b.Color.G, b.Color.B, b.Color.A);
        }

        SKImage image;
        drawing = true;
        try
        {
            image = chart.GetImage();
        }
        catch (Exception)
        {
            // A chart caught half-way through being rebuilt keeps its last picture; the change
            // that completes it asks for another drawing.
            return;
        }
        finally
        {
            drawing = false;
        }
        using var drawn = image;
        if (picture == null || picture.PixelWidth != image.Width || picture.PixelHeight != image.Height)
        {
            picture = new WriteableBitmap(image.Width, image.Height, 96, 96, PixelFormats.Pbgra32, null);
        }
        var info = new SKImageInfo(image.Width, image.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        picture.Lock();
        image.ReadPixels(info, picture.BackBuffer, picture.BackBufferStride, 0, 0);
        picture.AddDirtyRect(new Int32Rect(0, 0, image.Width, image.Height));
        picture.Unlock();
        InvalidateVisual();
    }

    protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (picture != null)
        {
            drawingContext.DrawImage(picture, new Rect(0, 0, picture.PixelWidth, picture.PixelHeight));
        }
    }
}
