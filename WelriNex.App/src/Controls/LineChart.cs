/*
 * Draws a fixed-height Avalonia chart: five horizontal grid lines, then up to two polylines. Each
 * series is scaled from its own range onto the control's height, with a 4-pixel inset at the top
 * and bottom. Assigning a new Series, Series2 or Minimum value triggers a redraw. The lists are
 * read only when Render runs, so changing a list in place does not redraw the chart.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace WelriNex.App.Controls;

/// <summary>
/// Gráfico de duas linhas: <see cref="Series"/> em ouro e <see cref="Series2"/> em vermelho, cada
/// uma na sua própria escala vertical, esticadas na largura do controle.
/// </summary>
public sealed class LineChart : Control
{
    public static readonly StyledProperty<IReadOnlyList<double>?> SeriesProperty =
        AvaloniaProperty.Register<LineChart, IReadOnlyList<double>?>(nameof(Series));

    public static readonly StyledProperty<IReadOnlyList<double>?> Series2Property =
        AvaloniaProperty.Register<LineChart, IReadOnlyList<double>?>(nameof(Series2));

    /// <summary>Piso da escala vertical; sem ele, a escala começa no menor valor da série.</summary>
    public static readonly StyledProperty<double?> MinimumProperty =
        AvaloniaProperty.Register<LineChart, double?>(nameof(Minimum));

    /// <summary>
    /// These pens are static and shared by every chart, so their colours and widths are fixed and
    /// cannot be changed per instance or by styles.
    /// </summary>
    private static readonly IPen GridPen = new Pen(new SolidColorBrush(Color.Parse("#2E2D2A")), 1);
    private static readonly IPen FirstPen = new Pen(new SolidColorBrush(Color.Parse("#E0A100")), 2);
    private static readonly IPen SecondPen = new Pen(new SolidColorBrush(Color.Parse("#D93A2F")), 1.5);

    /// <summary>
    /// AffectsRender makes a new value of any of these three properties invalidate the visual, so
    /// Render runs again; without it, the old lines would stay on screen.
    /// </summary>
    static LineChart() => AffectsRender<LineChart>(SeriesProperty, Series2Property, MinimumProperty);

    public IReadOnlyList<double>? Series
    {
        get => GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public IReadOnlyList<double>? Series2
    {
        get => GetValue(Series2Property);
        set => SetValue(Series2Property, value);
    }

    public double? Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    /// <summary>
    /// Takes all the width it is offered, or 300 when the width is unbounded (for example, inside a
    /// horizontal StackPanel), and always asks for 160 pixels of height.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 300 : availableSize.Width, 160);

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        // i runs from 0 to 4 inclusive, giving lines at 0, 25, 50, 75 and 100 percent of the
        // height, so the top and bottom edges are ruled too.
        for (int i = 0; i <= 4; i++)
        {
            double y = size.Height * i / 4;
            context.DrawLine(GridPen, new Point(0, y), new Point(size.Width, y));
        }
        Draw(context, Series, FirstPen, size);
        // The second series is drawn after the first, so where the lines cross, the red one is on
        // top.
        Draw(context, Series2, SecondPen, size);
    }

    private void Draw(DrawingContext context, IReadOnlyList<double>? values, IPen pen, Size size)
    {
        // At least two points are needed because the x spacing divides by Count - 1. A null, empty
        // or single-value series draws nothing.
        if (values is not { Count: > 1 }) return;
        // Minimum is shared by both series, while max is always each series' own maximum.
        double min = Minimum ?? values.Min();
        double max = values.Max();
        // A flat series (max == min) would divide by zero, so span falls back to 1. For example,
        // values 10 and 10 with no Minimum give min 10 and span 1, so every point sits at y =
        // Height - 4.
        double span = max > min ? max - min : 1;
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            for (int i = 0; i < values.Count; i++)
            {
                // x spreads the points evenly from 0 to the full width. y maps min to Height - 4
                // and max to 4, flipped because screen y grows downward. For example, with Height
                // 160, min 0 and span 100, a value of 50 gives y = 156 - 152 * 0.5 = 80.
                var point = new Point(size.Width * i / (values.Count - 1),
                    size.Height - 4 - (size.Height - 8) * (values[i] - min) / span);
                // false makes the figure unfilled: the first point starts the polyline and each
                // later point adds a segment to it.
                if (i == 0) g.BeginFigure(point, false);
                else g.LineTo(point);
            }
            g.EndFigure(false);
        }
        // The null brush means only the stroke is drawn, with no fill under the line.
        context.DrawGeometry(null, pen, geometry);
    }
}
