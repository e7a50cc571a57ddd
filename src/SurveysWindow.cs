/*
 * Lists active polls as cards and walks the user through a poll one question at a time. LoadAsync
 * rebuilds the cards, and a card's button calls StartAsync, which fetches the current question and
 * runs ShowQuestionLoopAsync. The loop shows PollQuestionDialog per question, posts the chosen
 * option and continues with the question carried in the reply. It stops on completion, on a reply
 * with no further question, on cancel, or on a failed call. The completion and no-question exits
 * reload the list; cancel and failure leave it as it was.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ServiceLib.Services.FastConnectCabinet;
using v2rayN.Common;

namespace v2rayN.Views;

/// <summary>
/// Surveys list window:
/// list of active polls with progress + reward, start/answer flow with
/// a question dialog offering one button per option.
/// </summary>
public class SurveysWindow : SimpleListWindow
{
    private readonly CabinetApi _api;

    public SurveysWindow(CabinetApi api)
    {
        _api = api;
        SetTitle("Опросы");
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Clearing matters because the question loop calls LoadAsync again; without it the
        // refreshed cards would be added after the old ones.
        Container.Children.Clear();
        try
        {
            var items = await _api.GetPollsAsync();
            if (items.Count == 0)
            {
                SetEmpty("Активных опросов нет.");
                return;
            }

            foreach (var el in items)
            {
                // A missing or non-numeric response_id becomes 0, and that 0 is still passed to
                // StartPollAsync if the card is started.
                var responseId = el.TryGetProperty("response_id", out var rid) && rid.ValueKind == JsonValueKind.Number
                    ? rid.GetInt32()
                    : 0;
                var title = el.TryGetProperty("title", out var t) ? t.GetString() ?? "Опрос" : "Опрос";
                var description = el.TryGetProperty("description", out var d) ? d.GetString() : null;
                var totalQ = el.TryGetProperty("total_questions", out var tq) && tq.ValueKind == JsonValueKind.Number ? tq.GetInt32() : 0;
                var answeredQ = el.TryGetProperty("answered_questions", out var aq) && aq.ValueKind == JsonValueKind.Number ? aq.GetInt32() : 0;
                // GetBoolean throws on a non-boolean value, which sends control to the catch below
                // and replaces the list with the error.
                var isCompleted = el.TryGetProperty("is_completed", out var ic) && ic.GetBoolean();
                // The reward stays null when absent or non-numeric, and the reward line appears
                // only for a value above zero.
                int? reward = el.TryGetProperty("reward_amount", out var rw) && rw.ValueKind == JsonValueKind.Number ? rw.GetInt32() : null;

                var stack = UiHelpers.Stack(
                    UiHelpers.TitleWithEmoji("📊", title)
                );
                if (!string.IsNullOrWhiteSpace(description))
                    stack.Children.Add(UiHelpers.Subtitle(description));

                // Example: 2 of 5 answered shows 2/5, and because answeredQ is not 0 the button
                // below reads as continue instead of start.
                stack.Children.Add(UiHelpers.Subtitle($"Прогресс: {answeredQ}/{totalQ}"));
                if (reward.HasValue && reward.Value > 0)
                    stack.Children.Add(UiHelpers.Subtitle($"Награда: {reward} дней подписки", Color.FromRgb(0xFF, 0xD6, 0x0A)));

                if (isCompleted)
                {
                    stack.Children.Add(UiHelpers.Subtitle("✓ Завершён", Color.FromRgb(0x34, 0xC7, 0x59)));
                }
                else
                {
                    stack.Children.Add(UiHelpers.PrimaryButton(
                        answeredQ == 0 ? "Начать" : "Продолжить",
                        async () => { await StartAsync(responseId); }));
                }

                Container.Children.Add(UiHelpers.Card(stack));
            }
        }
        catch (Exception ex)
        {
            SetEmpty("Ошибка: " + ex.Message);
        }
    }

    private async Task StartAsync(int responseId)
    {
        try
        {
            var data = await _api.StartPollAsync(responseId);
            // The loop has its own try for the answer call. Exceptions thrown while reading the
            // question fields end up in this catch as a message box.
            await ShowQuestionLoopAsync(responseId, data);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Ошибка");
        }
    }

    /// <summary>
    /// Renders the current question in a dedicated dialog window
    /// (PollQuestionDialog) with a button for each option, submits the
    /// answer and continues with the next question until the poll completes.
    /// </summary>
    private async Task ShowQuestionLoopAsync(int responseId, JsonElement data)
    {
        // The loop has no exit condition of its own; every way out is a return, and the only way
        // round again is through continue.
        while (true)
        {
            // No question object (under question, or next_question as an answer may carry it)
            // means nothing is left to ask, so the list is reloaded to show the new state.
            if ((!data.TryGetProperty("question", out var q) || q.ValueKind != JsonValueKind.Object)
                && (!data.TryGetProperty("next_question", out q) || q.ValueKind != JsonValueKind.Object))
            {
                await LoadAsync();
                return;
            }

            // Unlike the list parsing, these reads do not check ValueKind, so a non-numeric value
            // throws and ends the loop through StartAsync's catch.
            var total = data.TryGetProperty("total_questions", out var tq) ? tq.GetInt32() : 0;
            var currentIdx = data.TryGetProperty("current_question_index", out var ci) ? ci.GetInt32() : 0;
            var qId = q.TryGetProperty("id", out var qid) ? qid.GetInt32() : 0;
            var qText = q.TryGetProperty("text", out var qt) ? qt.GetString() ?? "" : "";
            var options = q.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array
                ? new List<JsonElement>(opts.EnumerateArray())
                : new List<JsonElement>();

            // A question with no id or no options cannot be answered, so the loop gives up and
            // reloads the list.
            if (qId == 0 || options.Count == 0)
            {
                await LoadAsync();
                return;
            }

            // The index is zero-based, so current_question_index 0 with total_questions 3 gives
            // the header "Вопрос 1/3".
            var win = new PollQuestionDialog(
                $"Вопрос {currentIdx + 1}/{total}",
                qText,
                options
            ) { Owner = this };

            var result = win.ShowDialog();
            // Closing the dialog, or choosing an option whose id reads as 0, returns at once
            // without posting an answer or reloading the list.
            if (result != true || win.SelectedOptionId == 0) return;

            try
            {
                var res = await _api.AnswerPollAsync(responseId, qId, win.SelectedOptionId);
                if (res.TryGetProperty("is_completed", out var ic) && ic.GetBoolean())
                {
                    var reward = res.TryGetProperty("reward_granted", out var rg) && rg.ValueKind == JsonValueKind.Number ? rg.GetInt32() : (int?)null;
                    // A granted reward above zero produces the thank-you text with the day count.
                    // Otherwise the server's message is used, falling back to the default
                    // completed text.
                    var message = reward is > 0
                        ? $"🎉 Спасибо! +{reward} дней"
                        : (res.TryGetProperty("message", out var m) ? m.GetString() ?? "Опрос завершён" : "Опрос завершён");
                    MessageBox.Show(this, message, "Готово", MessageBoxButton.OK, MessageBoxImage.Information);
                    await LoadAsync();
                    return;
                }
                // Otherwise next question is returned.
                if (res.TryGetProperty("next_question", out _) || res.TryGetProperty("question", out _))
                {
                    data = res;
                    continue;
                }
                // A reply that is neither completed nor carries a question ends the walk with a
                // reload.
                await LoadAsync();
                return;
            }
            catch (Exception ex)
            {
                // A failed answer stops the walk without reloading, so the card keeps its earlier
                // progress until the window is refreshed.
                MessageBox.Show(this, ex.Message, "Ошибка");
                return;
            }
        }
    }
}

/// <summary>
/// Small dialog used to render a single poll question as a stack of buttons.
/// Sets SelectedOptionId and closes with DialogResult=true when an option is chosen.
/// </summary>
public class PollQuestionDialog : Window
{
    /// <summary>
    /// Stays 0 until an option is clicked. The loop treats 0 as no choice, so an option with a
    /// missing or zero id acts like a cancel.
    /// </summary>
    public int SelectedOptionId { get; private set; }

    public PollQuestionDialog(string header, string question, List<JsonElement> options)
    {
        Title = header;
        Width = 460;
        // The height follows the content, so longer option lists make the window taller; the
        // ScrollViewer below adds a scrollbar when the content is taller than the window.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0x0E, 0x12, 0x18));
        DarkTitleBar.Apply(this);

        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(new TextBlock
        {
            Text = header,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0x8B, 0x94, 0x9E)),
            Margin = new Thickness(0, 0, 0, 6),
        });
        stack.Children.Add(new TextBlock
        {
            Text = question,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14),
        });

        foreach (var opt in options)
        {
            // The id is read without a kind check, so a non-numeric id throws inside the
            // constructor, and the loop's caller catches it.
            var id = opt.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
            var text = opt.TryGetProperty("text", out var txt) ? txt.GetString() ?? "" : "";
            var btn = new Button
            {
                Content = text,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = new SolidColorBrush(Color.FromRgb(0x16, 0x1B, 0x22)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 14,
            };
            // Each handler captures its own id, because a foreach variable is fresh on every
            // iteration, so each button reports its own option.
            btn.Click += (_, _) =>
            {
                SelectedOptionId = id;
                DialogResult = true;
                Close();
            };
            stack.Children.Add(btn);
        }

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.Content = stack;
        Content = scroll;
    }
}
