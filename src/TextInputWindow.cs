/*
 * Builds a borderless modal dialog in code that asks for one line of text under a title and hint,
 * and reports the outcome through DialogResult. Enter or the save button sets it true, while
 * Escape or the cancel button sets it false. Setting it closes a window opened with ShowDialog,
 * and the caller then reads Value. Colours, fonts and styles are looked up from application
 * resources by key, so every key must exist or construction throws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using v2rayN.Common;

namespace v2rayN.Views;

public class TextInputWindow : Window
{
    private readonly TextBox _input;
    /// <summary>
    /// Reads the box's current text, so after the dialog closes it returns whatever was there when
    /// Enter or a button closed it.
    /// </summary>
    public string Value => _input.Text;

    /// <summary>
    /// Resolves a named brush from application resources; FindResource throws when the key is
    /// missing, and the cast fails if the resource is not a Brush.
    /// </summary>
    private static Brush Tok(string key) => (Brush)Application.Current.FindResource(key);

    public TextInputWindow(string title, string hint, string initial = "")
    {
        Title = title;
        Width = 420;
        // Width stays fixed at 420 while height follows the stacked content, so a long wrapped
        // hint makes the window taller.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        Background = Tok("FdBgCardBrush");
        FontFamily = (FontFamily)Application.Current.FindResource("FdBody");
        UseLayoutRounding = true;
        DarkTitleBar.RoundCorners(this);

        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            Style = (Style)Application.Current.FindResource("FdDisplayModal")
        });
        stack.Children.Add(new TextBlock
        {
            Text = hint,
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Tok("FdTextSecondaryBrush")
        });

        // MaxLength caps only what the user types, so an initial value longer than 64 characters
        // is still shown in full.
        _input = new TextBox
        {
            Text = initial,
            Margin = new Thickness(0, 14, 0, 0),
            Height = 40,
            MaxLength = 64,
            Padding = new Thickness(14, 0, 14, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Tok("FdBgRaiseBrush"),
            Foreground = Tok("FdTextPrimaryBrush"),
            CaretBrush = Tok("FdAccentBrush"),
            BorderBrush = Tok("FdStrokeBrush"),
            BorderThickness = new Thickness(1),
            FontSize = 13,
        };
        // Handles keys on the text box itself, so Enter accepts and Escape cancels without focus
        // having to move to a button.
        _input.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { DialogResult = true; }
            if (e.Key == Key.Escape) { DialogResult = false; }
        };
        stack.Children.Add(_input);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };

        var cancel = new Button
        {
            Content = "Отмена",
            Style = (Style)Application.Current.FindResource("FdBtnSecondary"),
            Margin = new Thickness(0, 0, 8, 0)
        };
        cancel.Click += (_, _) => { DialogResult = false; };

        // IsDefault also lets Enter activate this button when focus is elsewhere in the window.
        var ok = new Button
        {
            Content = "Сохранить",
            Style = (Style)Application.Current.FindResource("FdBtnPrimary"),
            IsDefault = true
        };
        ok.Click += (_, _) => { DialogResult = true; };

        row.Children.Add(cancel);
        row.Children.Add(ok);
        stack.Children.Add(row);

        var card = new Border
        {
            Background = Tok("FdBgCardBrush"),
            BorderBrush = Tok("FdStrokeBrush"),
            BorderThickness = new Thickness(1),
            Child = stack
        };
        Content = card;

        // With WindowStyle.None there is no title bar to drag, so pressing the left button
        // anywhere on the window moves it; DragMove throws unless the left button is down, hence
        // the state check.
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) { DragMove(); } };

        // Focusing and selecting all once the window has loaded means typing replaces the initial
        // value rather than appending to it.
        Loaded += (_, _) =>
        {
            _input.Focus();
            _input.SelectAll();
        };
    }
}
