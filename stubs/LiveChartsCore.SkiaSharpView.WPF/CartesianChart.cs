// Stand-in for LiveChartsCore.SkiaSharpView.WPF's CartesianChart (that package is not served here).
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LiveChartsCore.Measure;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class CartesianChart : Control
{
    public static readonly DependencyProperty SeriesProperty =
        DependencyProperty.Register(nameof(Series), typeof(IEnumerable<ISeries>), typeof(CartesianChart));

    public static readonly DependencyProperty LegendPositionProperty =
        DependencyProperty.Register(nameof(LegendPosition), typeof(LegendPosition), typeof(CartesianChart));

    public IEnumerable<ISeries> Series
    {
        get => (IEnumerable<ISeries>)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public LegendPosition LegendPosition
    {
        get => (LegendPosition)GetValue(LegendPositionProperty);
        set => SetValue(LegendPositionProperty, value);
    }
}
