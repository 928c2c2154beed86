/*
 * Draws a square grade badge: the grade's color fills the square at 12% opacity and outlines it,
 * with the grade letter centered on top. Size sets the side length, and every measurement and
 * drawing step is derived from that side. The static constructor hooks Grade and Size to
 * AffectsRender, so the badge redraws when either one changes. ColorOf and Brush share the same
 * palette with other views.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using WelriNex.Core.Grading;

namespace WelriNex.App.Controls;

/// <summary>Tamanhos do selo de classe usados nas telas.</summary>
public enum GradeBadgeSize
{
    Normal,
    Large,
    Huge,
}

/// <summary>Selo da classe (E a SS): a letra na cor da classe, num quadro da mesma cor.</summary>
public sealed class GradeBadge : Control
{
    public static readonly StyledProperty<Grade?> GradeProperty =
        AvaloniaProperty.Register<GradeBadge, Grade?>(nameof(Grade));

    public static readonly StyledProperty<GradeBadgeSize> SizeProperty =
        AvaloniaProperty.Register<GradeBadge, GradeBadgeSize>(nameof(Size));

    private static readonly FontFamily Display = new("avares://LorraVan/Assets/Fonts#Orbitron");

    /// <summary>
    /// Without this registration, setting Grade or Size would not redraw the badge.
    /// </summary>
    static GradeBadge() => AffectsRender<GradeBadge>(GradeProperty, SizeProperty);

    public Grade? Grade
    {
        get => GetValue(GradeProperty);
        set => SetValue(GradeProperty, value);
    }

    public GradeBadgeSize Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>Cor de cada classe: ouro no topo, verde no meio, laranja e vermelho embaixo.</summary>
    public static Color ColorOf(Grade grade) => Color.Parse(grade switch
    {
        Core.Grading.Grade.SS => "#FFB800",
        Core.Grading.Grade.S => "#E0A100",
        Core.Grading.Grade.A => "#C9B037",
        Core.Grading.Grade.B => "#2E8B47",
        Core.Grading.Grade.C => "#7E9A1E",
        Core.Grading.Grade.D => "#D97A12",
        _ => "#D93A2F",
    });

    /// <summary>Pincel da cor da classe, para o ponto da navegação; sem classe, nada.</summary>
    public static readonly IValueConverter Brush =
        new FuncValueConverter<Grade?, IBrush?>(g => g is { } grade ? new SolidColorBrush(ColorOf(grade)) : null);

    /// <summary>
    /// For example, a Large badge has a 40 side, so its corner radius is 40 × 0.18 = 7.2.
    /// </summary>
    private double Side => Size switch
    {
        GradeBadgeSize.Huge => 72,
        GradeBadgeSize.Large => 40,
        _ => 26,
    };

    /// <summary>
    /// Always requests the fixed square and ignores the available space.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(Side, Side);

    public override void Render(DrawingContext context)
    {
        // With no grade, the badge is drawn in gray and shows a dash.
        var color = Grade is { } g ? ColorOf(g) : Color.Parse("#6D6961");
        // Deflate(1) keeps the outline stroke from being clipped at the control's edge.
        var rect = new Rect(0, 0, Side, Side).Deflate(1);
        context.DrawRectangle(new SolidColorBrush(color, 0.12), new Pen(new SolidColorBrush(color), Size == GradeBadgeSize.Huge ? 2 : 1),
            rect, Side * 0.18, Side * 0.18);
        var letter = Grade?.ToString() ?? "—";
        // The two-letter "SS" uses a smaller font: on Large it is 16.8 instead of 22.
        var text = new FormattedText(letter, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(Display, FontStyle.Normal, FontWeight.Black),
            Side * (letter.Length > 1 ? 0.42 : 0.55), new SolidColorBrush(color));
        // Centers the text by its measured width and height.
        context.DrawText(text, new Point((Side - text.Width) / 2, (Side - text.Height) / 2));
    }
}
