// Stand-in for MaterialDesignThemes.Wpf (the package is not served here): the PackIcon control
// and the one PackIconKind the app uses, drawn as a stroked outline in the Foreground brush.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    TrashCanOutline,
}

public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new FrameworkPropertyMetadata(PackIconKind.TrashCanOutline, FrameworkPropertyMetadataOptions.AffectsRender));

    // The one kind's outline, in a 24×24 box.
    private static readonly Geometry TrashCanOutline =
        (Geometry)Geometry.Parse("M4,7 H20 M9.5,7 V4.5 H14.5 V7 M6,7 L7,20 H17 L18,7 M10,11 V16 M14,11 V16").GetAsFrozen();

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public PackIcon()
    {
        Width = 24;
        Height = 24;
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == ForegroundProperty) InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        var scale = Math.Min(ActualWidth, ActualHeight) / 24;
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.DrawGeometry(null, new Pen(Foreground, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, TrashCanOutline);
        dc.Pop();
    }
}
