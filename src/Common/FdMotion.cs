using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace v2rayN.Common;

/// <summary>Small UI animations: press bounce, brush fades, sliding indicators, text swaps.</summary>
public static class FdMotion
{
    private static readonly IEasingFunction EaseOut = Frozen(new CubicEase { EasingMode = EasingMode.EaseOut });

    /// <summary>Shrinks the element to <paramref name="scale"/> and lets it spring back.</summary>
    public static void Press(FrameworkElement? el, double scale)
    {
        if (el == null) return;
        var st = ScaleOf(el);
        var anim = new DoubleAnimation(scale, TimeSpan.FromMilliseconds(90)) { AutoReverse = true, EasingFunction = EaseOut };
        st.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    /// <summary>
    /// Fades a brush property from its current colour to <paramref name="to"/>; at the end the
    /// property holds <paramref name="to"/> itself.
    /// </summary>
    public static void AnimateBrush(DependencyObject target, DependencyProperty prop, Brush to, int ms = 240)
    {
        if (target.GetValue(prop) is not SolidColorBrush from || to is not SolidColorBrush toSolid || from.Color == toSolid.Color)
        {
            target.SetValue(prop, to);
            return;
        }
        var moving = new SolidColorBrush(from.Color);
        target.SetValue(prop, moving);
        var anim = new ColorAnimation(toSolid.Color, TimeSpan.FromMilliseconds(ms)) { EasingFunction = EaseOut };
        // A later call replaces the moving brush; only the latest one hands over to its target.
        anim.Completed += (_, _) => { if (ReferenceEquals(target.GetValue(prop), moving)) target.SetValue(prop, to); };
        moving.BeginAnimation(SolidColorBrush.ColorProperty, anim);
    }

    /// <summary>
    /// Moves and sizes <paramref name="indicator"/> (top-left inside <paramref name="layer"/>) over
    /// <paramref name="target"/>; hidden when there is no target or it is not laid out yet.
    /// </summary>
    public static void SlideIndicator(FrameworkElement indicator, FrameworkElement layer, FrameworkElement? target, bool animate)
    {
        Point pos;
        try
        {
            if (target == null || !target.IsVisible || target.ActualWidth <= 0) throw new InvalidOperationException();
            pos = target.TranslatePoint(new Point(0, 0), layer);
        }
        catch (InvalidOperationException)
        {
            indicator.Visibility = Visibility.Collapsed;
            return;
        }
        indicator.HorizontalAlignment = HorizontalAlignment.Left;
        indicator.VerticalAlignment = VerticalAlignment.Top;
        if (indicator.RenderTransform is not TranslateTransform tt || tt.IsFrozen)
            indicator.RenderTransform = tt = new TranslateTransform();
        var wasHidden = indicator.Visibility != Visibility.Visible;
        indicator.Visibility = Visibility.Visible;
        if (!animate || wasHidden)
        {
            tt.BeginAnimation(TranslateTransform.XProperty, null);
            tt.BeginAnimation(TranslateTransform.YProperty, null);
            indicator.BeginAnimation(FrameworkElement.HeightProperty, null);
            tt.X = pos.X;
            tt.Y = pos.Y;
            indicator.Width = target!.ActualWidth;
            indicator.Height = target.ActualHeight;
            return;
        }
        var d = TimeSpan.FromMilliseconds(260);
        tt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(pos.X, d) { EasingFunction = EaseOut });
        tt.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(pos.Y, d) { EasingFunction = EaseOut });
        indicator.Width = target!.ActualWidth;
        indicator.BeginAnimation(FrameworkElement.HeightProperty, new DoubleAnimation(target.ActualHeight, d) { EasingFunction = EaseOut });
    }

    /// <summary>Sets the text and fades it in; a null foreground keeps the current colour.</summary>
    public static void SwapText(TextBlock tb, string text, Brush? foreground = null)
    {
        if (foreground != null) tb.Foreground = foreground;
        if (tb.Text == text) return;
        tb.Text = text;
        tb.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.15, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = EaseOut });
    }

    /// <summary>Slow endless pulse of the glow.</summary>
    public static void Breathe(DropShadowEffect fx)
    {
        var d = TimeSpan.FromSeconds(1.6);
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        fx.BeginAnimation(DropShadowEffect.OpacityProperty,
            new DoubleAnimation(fx.Opacity * 0.4, fx.Opacity, d) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
        fx.BeginAnimation(DropShadowEffect.BlurRadiusProperty,
            new DoubleAnimation(fx.BlurRadius * 0.7, fx.BlurRadius, d) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
    }

    /// <summary>Grows the element in from slightly smaller with a small overshoot.</summary>
    public static void PopIn(FrameworkElement el)
    {
        var st = ScaleOf(el);
        var anim = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = new BackEase { Amplitude = 0.4, EasingMode = EasingMode.EaseOut } };
        st.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    private static ScaleTransform ScaleOf(FrameworkElement el)
    {
        el.RenderTransformOrigin = new Point(0.5, 0.5);
        if (el.RenderTransform is ScaleTransform st && !st.IsFrozen) return st;
        st = new ScaleTransform();
        el.RenderTransform = st;
        return st;
    }

    private static T Frozen<T>(T f) where T : Freezable
    {
        f.Freeze();
        return f;
    }
}
