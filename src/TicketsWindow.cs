/*
 * Shows a list of support tickets fetched from the cabinet API, with a button to create a new one,
 * and each row opens a chat window for that ticket. LoadAsync rebuilds the whole list from scratch
 * and runs again after a ticket is created and after each chat window closes, so the list reflects
 * changes made there. The response is read loosely as JSON: either a bare array or an object
 * holding the array under one of several keys. Each row tolerates missing fields by falling back
 * to alternate keys.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ServiceLib.Models;
using ServiceLib.Services.ZalbeLorCabinet;

namespace v2rayN.Views;

public class TicketsWindow : SimpleListWindow
{
    private readonly CabinetApi _api;

    public TicketsWindow(CabinetApi api)
    {
        _api = api;
        SetTitle("Поддержка");
        // Loading starts only after the window is loaded, so the first request is not made inside
        // the constructor.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Clears earlier rows first, because every reload builds the list again rather than
        // updating it in place.
        Container.Children.Clear();

        var createBtn = UiHelpers.PrimaryButton("✚  Новый тикет", () =>
        {
            var dlg = new TicketCreateDialog(_api) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                // Reloads only when the dialog reports success; the reload is not awaited, so the
                // click handler returns at once.
                _ = LoadAsync();
            }
        });
        createBtn.Margin = new Thickness(0, 0, 0, 16);
        Container.Children.Add(createBtn);

        try
        {
            var response = await _api.GetTicketsAsync();
            JsonElement? arr = null;
            if (response.ValueKind == JsonValueKind.Object)
            {
                // Keys are tried in this order and the first one holding an array wins; an object
                // with none of them, or any other JSON kind, leaves arr null and ends in the empty
                // message.
                foreach (var key in new[] { "tickets", "items", "data" })
                {
                    if (response.TryGetProperty(key, out var x) && x.ValueKind == JsonValueKind.Array)
                    {
                        arr = x;
                        break;
                    }
                }
            }
            else if (response.ValueKind == JsonValueKind.Array)
            {
                arr = response;
            }
            if (arr == null || arr.Value.GetArrayLength() == 0)
            {
                SetEmpty("Нет открытых тикетов.\nСоздайте новый — мы ответим в течение часа.");
                return;
            }
            foreach (var t in arr.Value.EnumerateArray())
            {
                Container.Children.Add(BuildTicketRow(t));
            }
        }
        catch (Exception e) { SetEmpty("Ошибка: " + e.Message); }
    }

    private Border BuildTicketRow(JsonElement t)
    {
        // Returns the property as text, or an empty string when it is absent or JSON null; numbers
        // come back as their raw text, so an id of 42 yields "42".
        string S(string k) => t.TryGetProperty(k, out var x) && x.ValueKind != JsonValueKind.Null ? x.ToString() : "";

        var id = S("id");
        var subject = S("title");
        if (string.IsNullOrEmpty(subject))
        {
            subject = S("subject");
        }
        var status = S("status");
        var updated = S("updated_at");
        if (string.IsNullOrEmpty(updated))
        {
            updated = S("created_at");
        }

        // Four known statuses get a label and colour; any other value is shown as received in the
        // same grey as closed, and an empty status gives an empty tag.
        var (statusText, statusColor) = status switch
        {
            "open" => ("Открыт", Color.FromRgb(74, 222, 128)),
            "answered" => ("Отвечен", Color.FromRgb(63, 167, 255)),
            "closed" => ("Закрыт", Color.FromRgb(107, 122, 143)),
            "pending" => ("Ожидает", Color.FromRgb(232, 184, 75)),
            _ => (status, Color.FromRgb(107, 122, 143))
        };

        // Two rows by two columns: the title stretches in the first column, the status tag takes
        // its natural width on the right, and the date line spans both columns underneath.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleText = UiHelpers.Title(subject.Length > 0 ? subject : "Тикет #" + id);
        Grid.SetRow(titleText, 0);
        Grid.SetColumn(titleText, 0);
        grid.Children.Add(titleText);

        var tag = new Border
        {
            Background = new SolidColorBrush(statusColor),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        tag.Child = new TextBlock
        {
            Text = statusText,
            FontSize = 10,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.White,
        };
        Grid.SetRow(tag, 0);
        Grid.SetColumn(tag, 1);
        grid.Children.Add(tag);

        // The timestamp is shown exactly as the server sent it, with no parsing or formatting.
        var sub = UiHelpers.Subtitle("Обновлён: " + updated);
        Grid.SetRow(sub, 1);
        Grid.SetColumn(sub, 0);
        Grid.SetColumnSpan(sub, 2);
        grid.Children.Add(sub);

        var border = UiHelpers.Card(grid);
        border.Cursor = Cursors.Hand;
        border.MouseLeftButtonUp += (_, _) =>
        {
            // ShowDialog blocks until the chat closes, and the list is then reloaded whatever the
            // outcome, since the ticket may have changed.
            var chat = new TicketChatWindow(_api, id);
            chat.Owner = this;
            chat.ShowDialog();
            _ = LoadAsync();
        };
        return border;
    }
}
