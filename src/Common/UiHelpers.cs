using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace v2rayN.Common;

/// <summary>
/// Pieces of the card-list windows (SimpleListWindow): cards, titles, subtitles and buttons on
/// its dark background.
/// </summary>
public static class UiHelpers
{
    private static readonly Color CardColor = Color.FromRgb(0x16, 0x1B, 0x22);
    private static readonly Color CardLine = Color.FromRgb(0x26, 0x2D, 0x38);
    private static readonly Color MutedText = Color.FromRgb(0xAA, 0xAA, 0xAA);

    public static FontFamily EmojiFont { get; } = new("Segoe UI Emoji, Segoe UI Variable Text, Segoe UI");

    public static StackPanel Stack(params UIElement[] children)
    {
        var sp = new StackPanel();
        foreach (var c in children)
            if (c != null) sp.Children.Add(c);
        return sp;
    }

    /// <summary>A rounded card; <paramref name="accentColor"/> tints its fill and edge.</summary>
    public static Border Card(UIElement child, double radius = 12, Color? accentColor = null) => new()
    {
        Child = child,
        CornerRadius = new CornerRadius(radius),
        Padding = new Thickness(14),
        Margin = new Thickness(0, 0, 0, 10),
        Background = new SolidColorBrush(accentColor ?? CardColor),
        BorderBrush = new SolidColorBrush(accentColor is { } a ? Color.FromArgb(0x66, a.R, a.G, a.B) : CardLine),
        BorderThickness = new Thickness(1),
    };

    public static TextBlock Title(string text, double size = 15, FontWeight? weight = null, Color? color = null) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight ?? FontWeights.SemiBold,
        Foreground = new SolidColorBrush(color ?? Colors.White),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 4),
    };

    public static TextBlock Subtitle(string text, Color? color = null) => new()
    {
        Text = text,
        FontSize = 13,
        Foreground = new SolidColorBrush(color ?? MutedText),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 2),
    };

    /// <summary>The emoji in its own box on the left, the title beside it.</summary>
    public static UIElement TitleWithEmoji(string emoji, string text, double size = 15, double emojiSize = 18)
    {
        var title = Title(text, size);
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Margin = new Thickness(0);
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4), LastChildFill = true };
        if (EmojiImage(emoji, emojiSize) is { } em)
        {
            em.Margin = new Thickness(0, 0, 8, 0);
            em.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(em, Dock.Left);
            row.Children.Add(em);
        }
        row.Children.Add(title);
        return row;
    }

    /// <summary>A title whose leading emoji, if any, is drawn like TitleWithEmoji.</summary>
    public static UIElement SmartTitle(string text, double size, double emojiSize)
    {
        var lead = 0;
        var parts = StringInfo.GetTextElementEnumerator(text);
        while (parts.MoveNext() && IsEmoji((string)parts.Current)) lead = parts.ElementIndex + ((string)parts.Current).Length;
        return lead == 0 || lead == text.Length
            ? Title(text, size)
            : TitleWithEmoji(text[..lead], text[lead..].TrimStart(), size, emojiSize);
    }

    /// <summary>A subtitle whose emoji are drawn in the emoji font.</summary>
    public static UIElement RichSubtitle(string text)
    {
        var tb = Subtitle("");
        var parts = StringInfo.GetTextElementEnumerator(text);
        while (parts.MoveNext())
        {
            var part = (string)parts.Current;
            var emoji = IsEmoji(part);
            if (tb.Inlines.LastInline is Run last && (last.FontFamily == EmojiFont) == emoji)
                last.Text += part;
            else
                tb.Inlines.Add(emoji ? new Run(part) { FontFamily = EmojiFont } : new Run(part));
        }
        return tb;
    }

    /// <summary>Accent button filling the card's width; the callback runs on click.</summary>
    public static Button PrimaryButton(string text, Action onClick)
    {
        var b = new Button
        {
            Content = text,
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Style = Application.Current?.TryFindResource("FdBtnPrimary") as Style,
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>A clickable row: label on the left, price on the right.</summary>
    public static UIElement OptionRow(string label, string priceText, Action onClick)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = label, FontSize = 14, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        var price = new TextBlock { Text = priceText, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Hex("#3FA7FF")), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(price, 1);
        grid.Children.Add(price);

        var idle = new SolidColorBrush(Color.FromRgb(0x1C, 0x23, 0x30));
        var hover = new SolidColorBrush(Color.FromRgb(0x25, 0x2D, 0x3C));
        var row = new Border
        {
            Child = grid,
            Background = idle,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 8, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        row.MouseEnter += (_, _) => row.Background = hover;
        row.MouseLeave += (_, _) => row.Background = idle;
        row.MouseLeftButtonUp += (_, _) => onClick();
        return row;
    }

    /// <summary>
    /// The emoji as a square of <paramref name="size"/> (WPF draws the emoji font's glyphs in one
    /// colour); null for an empty emoji.
    /// </summary>
    public static FrameworkElement? EmojiImage(string emoji, double size)
    {
        if (string.IsNullOrEmpty(emoji)) return null;
        return new TextBlock
        {
            Text = emoji,
            FontFamily = EmojiFont,
            FontSize = size * 0.8,
            Width = size,
            Height = size,
            TextAlignment = TextAlignment.Center,
            LineHeight = size,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>"#RRGGBB" (or any form ColorConverter reads) as a colour.</summary>
    public static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private static bool IsEmoji(string element)
        => char.IsSurrogate(element[0])
           || CharUnicodeInfo.GetUnicodeCategory(element[0]) == UnicodeCategory.OtherSymbol;
}
