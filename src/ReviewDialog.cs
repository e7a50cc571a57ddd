/*
 * Collects a 1–5 star rating and an optional comment in a window built entirely in code, then
 * submits them through CabinetApi. Each star's click handler stores the rating and calls Paint,
 * which recolours the stars and changes the prompt. The send button runs SendAsync, which needs a
 * rating, posts it with the trimmed comment, and shows the server's message or a default thank-you
 * before closing with DialogResult true. Failures are shown in the red hint label instead of
 * closing the window.
 */
using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using v2rayN.Common;
using ServiceLib.Services.ZalbeLorCabinet;

namespace v2rayN.Views;

public class ReviewDialog : Window
{
    private readonly CabinetApi _api;
    private readonly TextBox _txtComment;
    private readonly Button _btnSend;
    private readonly TextBlock _lblHint;
    private readonly TextBlock _lblAsk;
    /// <summary>
    /// Zero means no star has been picked yet. Clicks set it to 1–5, and SendAsync refuses to send
    /// while it is still zero.
    /// </summary>
    private int _rating;

    private static readonly SolidColorBrush StarOn = new(Color.FromRgb(255, 201, 60));
    private static readonly SolidColorBrush StarOff = new(Color.FromRgb(58, 70, 96));
    /// <summary>
    /// Kept so Paint can recolour the same five star elements after every click.
    /// </summary>
    private readonly TextBlock[] _stars = new TextBlock[5];

    public ReviewDialog(CabinetApi api)
    {
        _api = api;
        Title = "Отзыв о ZalbeLor";
        Width = 480;
        Height = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(10, 14, 20));
        Foreground = Brushes.White;
        Icon = new System.Windows.Media.Imaging.BitmapImage(
            new Uri("pack://application:,,,/Resources/ZalbeLor.ico"));
        DarkTitleBar.Apply(this);

        var grid = new Grid { Margin = new Thickness(24) };
        // Builds six rows, one per control. Row 3 holds the comment box and is star-sized, so it
        // takes the height left after the auto-sized rows.
        for (var i = 0; i < 6; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = i == 3
                    ? new GridLength(1, GridUnitType.Star)
                    : GridLength.Auto
            });
        }

        var title = new TextBlock
        {
            Text = "Как вам ZalbeLor?",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White
        };
        Grid.SetRow(title, 0);
        grid.Children.Add(title);

        // Stars row (clickable).
        var starsRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 6)
        };
        for (var i = 0; i < 5; i++)
        {
            // The for variable is shared by all iterations, so a lambda capturing i would see its
            // final value of 5. Copying i + 1 gives each star its own value, so the third star
            // sets the rating to 3.
            var idx = i + 1;
            var star = new TextBlock
            {
                Text = "★",
                FontSize = 34,
                Foreground = StarOff,
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = Cursors.Hand
            };
            star.MouseLeftButtonUp += (_, _) =>
            {
                _rating = idx;
                Paint();
            };
            _stars[i] = star;
            starsRow.Children.Add(star);
        }

        Grid.SetRow(starsRow, 1);
        grid.Children.Add(starsRow);

        _lblAsk = new TextBlock
        {
            Text = "Выберите оценку",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(138, 150, 173)),
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(_lblAsk, 2);
        grid.Children.Add(_lblAsk);

        // Multiline area.
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(27, 36, 49)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(4)
        };
        _txtComment = new TextBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Brushes.White,
            CaretBrush = Brushes.White,
            FontSize = 14,
            Padding = new Thickness(10, 8, 10, 8),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxLength = 2000,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        border.Child = _txtComment;
        Grid.SetRow(border, 3);
        grid.Children.Add(border);

        _lblHint = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(224, 85, 114)),
            FontSize = 11,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(_lblHint, 4);
        grid.Children.Add(_lblHint);

        _btnSend = new Button
        {
            Content = "Отправить отзыв",
            Height = 44,
            Margin = new Thickness(0, 14, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(63, 167, 255)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(63, 167, 255)),
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand
        };
        _btnSend.Click += async (_, _) => await SendAsync();
        Grid.SetRow(_btnSend, 5);
        grid.Children.Add(_btnSend);

        Content = grid;
    }

    /// <summary>
    /// Lights every star whose index is below the rating, so a rating of 3 lights indexes 0, 1 and
    /// 2. Ratings of 4 or 5 ask what was liked; lower ratings ask what went wrong.
    /// </summary>
    private void Paint()
    {
        for (var i = 0; i < 5; i++)
        {
            _stars[i].Foreground = i < _rating ? StarOn : StarOff;
        }
        _lblAsk.Text = _rating >= 4
            ? "Что понравилось? Пара слов поможет другим решиться (можно оставить пустым)."
            : "Что пошло не так? Мы прочитаем и ответим лично.";
    }

    private async Task SendAsync()
    {
        // Checked before the button is disabled, so the user can pick stars and press again.
        if (_rating == 0)
        {
            _lblHint.Text = "Выберите оценку звёздами";
            return;
        }
        // Stops a second submission while the request is still awaited.
        _btnSend.IsEnabled = false;
        try
        {
            var raw = await _api.CreateReviewAsync(_rating, (_txtComment.Text ?? "").Trim());
            // Takes the reply's "message" property only when the reply is a JSON object that has
            // it. Otherwise msg stays empty and the default thanks is shown.
            var msg = raw.ValueKind == JsonValueKind.Object
                && raw.TryGetProperty("message", out var m) ? m.ToString() : "";
            MessageBox.Show(this,
                string.IsNullOrWhiteSpace(msg) ? "Спасибо за отзыв!" : msg,
                "ZalbeLor", MessageBoxButton.OK, MessageBoxImage.Information);
            // Lets a caller that opened the dialog with ShowDialog know the review was accepted.
            DialogResult = true;
            Close();
        }
        catch (CabinetException ex) when (ex.StatusCode == (int)HttpStatusCode.TooManyRequests)
        {
            // On HTTP 429 the button is left disabled, so no retry is possible from this dialog.
            _lblHint.Text = "Вы недавно оставляли отзыв. Следующий можно оставить через месяц.";
        }
        catch (Exception ex)
        {
            // Any other failure shows its message and re-enables the button so the user can retry.
            _lblHint.Text = ex.Message;
            _btnSend.IsEnabled = true;
        }
    }
}
