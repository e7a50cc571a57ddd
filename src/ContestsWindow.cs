/*
 * Lists contest rounds from the cabinet API as cards and lets the user play an open round through
 * a modal answer dialog. LoadAsync clears and rebuilds the cards. A card's play button calls
 * PlayAsync, which fetches the round and passes it to ShowGameDialog. That method builds the game
 * text, shows ContestGameDialog modally and hands a non-blank, trimmed answer to SubmitAsync.
 * SubmitAsync reports the verdict in a message box and reloads the list. A failure while loading
 * replaces the list with an error line; failures while playing or submitting show a message box.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ServiceLib.Services.FastConnectCabinet;
using v2rayN.Common;

namespace v2rayN.Views;

/// <summary>
/// Contests list window:
/// catalog of games (anagram/cipher/blitz/emoji) with prize chips, status
/// badges and a "Играть" flow that opens an inline game dialog.
/// </summary>
public class ContestsWindow : SimpleListWindow
{
    /// <summary>
    /// Kept as a field because the play and submit paths call back into the API long after the
    /// constructor has run.
    /// </summary>
    private readonly CabinetApi _api;

    public ContestsWindow(CabinetApi api)
    {
        _api = api;
        SetTitle("Конкурсы");
        // The first fetch waits for the Loaded event, so it runs once the window exists. LoadAsync
        // catches its own exceptions, so nothing escapes this handler.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Clearing is required because SubmitAsync calls LoadAsync again after every answer;
        // without it the reloaded cards would be appended below the old ones.
        Container.Children.Clear();
        try
        {
            var items = await _api.GetContestsAsync();
            if (items.Count == 0)
            {
                SetEmpty("Активных конкурсов нет. Загляните позже!");
                return;
            }

            foreach (var el in items)
            {
                // A missing or non-numeric id becomes 0. The card can still get a play button, and
                // PlayAsync then requests round 0.
                var id = el.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number
                    ? idEl.GetInt32()
                    : 0;
                var name = el.TryGetProperty("name", out var n) ? n.GetString() ?? "Конкурс" : "Конкурс";
                var description = el.TryGetProperty("description", out var d) ? d.GetString() : null;
                var prizeType = el.TryGetProperty("prize_type", out var pt) ? pt.GetString() ?? "" : "";
                var prizeValue = el.TryGetProperty("prize_value", out var pv) ? pv.GetString() ?? "" : "";
                // Both flags count as false when absent. GetBoolean throws on a non-boolean value,
                // which reaches the catch below and replaces the whole list with the error text.
                var isAvailable = el.TryGetProperty("is_available", out var ia) && ia.GetBoolean();
                var alreadyPlayed = el.TryGetProperty("already_played", out var ap) && ap.GetBoolean();

                // Example: prize_type "traffic" with prize_value "5" yields the gigabyte label
                // with 5. Any other type, including an empty one, shows only the raw value.
                var prizeLabel = prizeType switch
                {
                    "days" => $"Приз: {prizeValue} дней подписки",
                    "traffic" => $"Приз: {prizeValue} ГБ трафика",
                    "balance" => $"Приз: {prizeValue} ₽ на баланс",
                    _ => $"Приз: {prizeValue}"
                };

                var stack = UiHelpers.Stack(
                    UiHelpers.TitleWithEmoji("🎯", name),
                    UiHelpers.Subtitle(prizeLabel, Color.FromRgb(0xFF, 0xD6, 0x0A))
                );
                if (!string.IsNullOrWhiteSpace(description))
                    stack.Children.Add(UiHelpers.Subtitle(description));

                // Already-played takes priority over availability, so a round marked both played
                // and available shows the badge and no play button.
                if (alreadyPlayed)
                {
                    stack.Children.Add(UiHelpers.Subtitle("✓ Уже участвовали", Color.FromRgb(0x34, 0xC7, 0x59)));
                }
                else if (isAvailable)
                {
                    stack.Children.Add(UiHelpers.PrimaryButton("Играть", async () =>
                    {
                        await PlayAsync(id);
                    }));
                }
                else
                {
                    stack.Children.Add(UiHelpers.Subtitle("Недоступно", Color.FromRgb(0x99, 0x99, 0x99)));
                }

                Container.Children.Add(UiHelpers.Card(stack));
            }
        }
        catch (Exception ex)
        {
            SetEmpty("Ошибка: " + ex.Message);
        }
    }

    private async Task PlayAsync(int roundId)
    {
        try
        {
            // Errors from the fetch or from building the dialog surface as a message box, and the
            // list is left as it was.
            var data = await _api.GetContestRoundAsync(roundId);
            ShowGameDialog(data);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Ошибка");
        }
    }

    private void ShowGameDialog(JsonElement data)
    {
        // Without a numeric non-zero round_id the method returns silently, and no dialog is shown.
        var roundId = data.TryGetProperty("round_id", out var r) && r.ValueKind == JsonValueKind.Number
            ? r.GetInt32()
            : 0;
        if (roundId == 0) return;

        var gameType = data.TryGetProperty("game_type", out var gt) ? gt.GetString() ?? "" : "";
        var instructions = data.TryGetProperty("instructions", out var ins) ? ins.GetString() ?? "Введите ответ:" : "Введите ответ:";
        // When game_data is absent, default gives a JsonElement of kind Undefined. GetJsonField
        // and the fallback arm below both check for that kind.
        var gameDataEl = data.TryGetProperty("game_data", out var gd) ? gd : default;

        // Each known game type reads one field of game_data; for example, "cipher" shows the
        // "ciphered" value. An unknown type shows game_data's raw JSON text, or an empty string,
        // in which case the dialog leaves out the display block.
        string displayText = gameType switch
        {
            "anagram" => "Анаграмма: " + GetJsonField(gameDataEl, "scrambled"),
            "cipher" => "Шифр: " + GetJsonField(gameDataEl, "ciphered"),
            "blitz" => "Вопрос: " + GetJsonField(gameDataEl, "question"),
            "emoji" => "Эмодзи: " + GetJsonField(gameDataEl, "emojis"),
            _ => gameDataEl.ValueKind != JsonValueKind.Undefined ? gameDataEl.ToString() : ""
        };

        var win = new ContestGameDialog(instructions, displayText) { Owner = this };
        var result = win.ShowDialog();
        // ShowDialog blocks until the dialog closes and returns true only through the answer
        // button. A blank or whitespace-only answer is dropped without contacting the API.
        if (result == true && !string.IsNullOrWhiteSpace(win.Answer))
        {
            SubmitAsync(roundId, win.Answer.Trim());
        }
    }

    private static string GetJsonField(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object) return "";
        if (!el.TryGetProperty(name, out var v)) return "";
        // String values are returned unquoted, and other kinds as their raw JSON text; for
        // example, the number 42 becomes "42" and an array keeps its brackets.
        return v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString();
    }

    private async Task SubmitAsync(int roundId, string answer)
    {
        try
        {
            var data = await _api.AnswerContestAsync(roundId, answer);
            // is_winner counts as false when missing. When message is missing or empty, the body
            // reuses the same text as the title.
            var isWinner = data.TryGetProperty("is_winner", out var iw) && iw.GetBoolean();
            var message = data.TryGetProperty("message", out var msg) ? msg.GetString() ?? "" : "";
            if (string.IsNullOrEmpty(message))
                message = isWinner ? "🏆 Победа!" : "Не угадали";

            MessageBox.Show(this, message, isWinner ? "🏆 Победа!" : "Не угадали",
                MessageBoxButton.OK,
                isWinner ? MessageBoxImage.Information : MessageBoxImage.Warning);

            // Reloading after each answer rebuilds the cards from fresh server data, so the played
            // state comes from the API rather than local bookkeeping.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Ошибка");
        }
    }
}

/// <summary>
/// Simple modal dialog: shows an instruction + game content and a TextBox
/// for free-text answer. Used for contest games (anagram/cipher/blitz/emoji)
/// — the user types the answer and presses "Ответить".
/// </summary>
public class ContestGameDialog : Window
{
    /// <summary>
    /// Stays null until the answer button is pressed and then holds the raw text; trimming is left
    /// to the caller.
    /// </summary>
    public string? Answer { get; private set; }

    public ContestGameDialog(string instructions, string display)
    {
        Title = "🎮 Игра";
        Width = 440;
        Height = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0x0E, 0x12, 0x18));
        DarkTitleBar.Apply(this);

        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(new TextBlock
        {
            Text = instructions,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(0x8B, 0x94, 0x9E)),
            Margin = new Thickness(0, 0, 0, 12),
        });

        // A blank display string adds no text block, so only the instructions and the input box
        // appear.
        if (!string.IsNullOrWhiteSpace(display))
        {
            stack.Children.Add(new TextBlock
            {
                Text = display,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16),
            });
        }

        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x16, 0x1B, 0x22)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8, 12, 8),
        };
        var input = new TextBox
        {
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            CaretBrush = Brushes.White,
            BorderThickness = new Thickness(0),
            FontSize = 14,
        };
        border.Child = input;
        stack.Children.Add(border);

        // This button is the only place DialogResult is set to true. Closing the window any other
        // way makes ShowDialog return false and leaves Answer null.
        var btn = UiHelpers.PrimaryButton("Ответить", () =>
        {
            Answer = input.Text;
            DialogResult = true;
            Close();
        });
        stack.Children.Add(btn);

        Content = stack;
        // Focus is set on Loaded, once the box is part of a shown window, so the user can type at
        // once.
        Loaded += (_, _) => { input.Focus(); };
    }
}
