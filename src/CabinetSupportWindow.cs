/*
 * Two WPF windows, built entirely in code, let the user work with support tickets through a shared
 * CabinetApi. TicketCreateDialog checks the subject and message, creates a ticket, and then posts
 * a diagnostics report as a reply to the returned id. On an HTTP 409 it finds the first ticket in
 * the list that is not closed and, if the user agrees, appends the text to that ticket instead.
 * TicketChatWindow extends SimpleListWindow and adds a reply row under its grid. On load it
 * fetches the ticket and renders each message as a bubble; after each reply it reloads the whole
 * thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ServiceLib.Services.ZalbeLorCabinet;

namespace v2rayN.Views;

/// <summary>Modal: create a support ticket from the client.</summary>
public class TicketCreateDialog : Window
{
    /// <summary>
    /// The API client is shared by creation, the open-ticket lookup and the diagnostics replies.
    /// </summary>
    private readonly CabinetApi _api;
    private readonly TextBox _txtSubject;
    private readonly TextBox _txtMessage;
    private readonly Button _btnSend;
    /// <summary>
    /// Single feedback line for validation errors, progress notes and failures; each new status
    /// overwrites the previous one.
    /// </summary>
    private readonly TextBlock _lblHint;

    public TicketCreateDialog(CabinetApi api)
    {
        _api = api;
        Title = "Новый тикет";
        Width = 480; Height = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(0x0A, 0x0E, 0x14));
        Foreground = Brushes.White;
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/ZalbeLor.ico"));
        v2rayN.Common.DarkTitleBar.Apply(this);

        var content = new Grid { Margin = new Thickness(24) };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // label subject
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // subject box
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // label message
        // Only the message row is star-sized, so the message box takes whatever height the other
        // auto rows leave.
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // message box
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // hint
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // buttons

        var lblSubject = new TextBlock
        {
            Text = "ТЕМА",
            FontSize = 10, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x7A, 0x8F)),
            Margin = new Thickness(0, 0, 0, 6)
        };
        Grid.SetRow(lblSubject, 0);
        content.Children.Add(lblSubject);

        var subBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1B, 0x24, 0x31)),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(4),
            Margin = new Thickness(0, 0, 0, 16)
        };
        _txtSubject = new TextBox
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = Brushes.White, CaretBrush = Brushes.White,
            FontSize = 14, Padding = new Thickness(10, 8, 10, 8)
        };
        subBorder.Child = _txtSubject;
        Grid.SetRow(subBorder, 1);
        content.Children.Add(subBorder);

        var lblMsg = new TextBlock
        {
            Text = "СООБЩЕНИЕ",
            FontSize = 10, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x7A, 0x8F)),
            Margin = new Thickness(0, 0, 0, 6)
        };
        Grid.SetRow(lblMsg, 2);
        content.Children.Add(lblMsg);

        var msgBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1B, 0x24, 0x31)),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(4)
        };
        _txtMessage = new TextBox
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = Brushes.White, CaretBrush = Brushes.White,
            FontSize = 14, Padding = new Thickness(10, 8, 10, 8),
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 120
        };
        msgBorder.Child = _txtMessage;
        Grid.SetRow(msgBorder, 3);
        content.Children.Add(msgBorder);

        _lblHint = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x55, 0x72)),
            FontSize = 11, Margin = new Thickness(0, 10, 0, 0)
        };
        Grid.SetRow(_lblHint, 4);
        content.Children.Add(_lblHint);

        _btnSend = new Button
        {
            Content = "Отправить",
            Height = 44,
            Margin = new Thickness(0, 14, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(0x3F, 0xA7, 0xFF)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x3F, 0xA7, 0xFF)),
            Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 14,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // The handler awaits SendAsync, which catches its own exceptions, so failures show up in
        // the hint line.
        _btnSend.Click += async (_, _) => await SendAsync();
        Grid.SetRow(_btnSend, 5);
        content.Children.Add(_btnSend);

        Content = content;
        // Focus is requested on Loaded because the subject box cannot take keyboard focus before
        // the window is shown.
        Loaded += (_, _) => _txtSubject.Focus();
    }

    private async Task SendAsync()
    {
        // Checks run on trimmed text: a subject of "  ab " becomes "ab" (length 2) and is
        // rejected, and the message needs at least 10 characters.
        var subj = (_txtSubject.Text ?? "").Trim();
        var msg = (_txtMessage.Text ?? "").Trim();
        if (subj.Length < 3) { _lblHint.Text = "Тема слишком короткая"; return; }
        if (msg.Length < 10) { _lblHint.Text = "Опишите проблему подробнее (≥10 символов)"; return; }
        // Disabled before the request so a second click cannot create a duplicate ticket; only the
        // failure paths enable it again, because success closes the window.
        _btnSend.IsEnabled = false;
        try
        {
            var response = await _api.CreateTicketAsync(subj, msg);
            // The id is taken only when the response is a JSON object with an "id" property; a
            // number such as 42 becomes "42". Otherwise it stays empty, and AttachDiagnosticsAsync
            // then does nothing.
            var id = response.ValueKind == System.Text.Json.JsonValueKind.Object
                     && response.TryGetProperty("id", out var idEl) ? idEl.ToString() : "";
            // Diagnostics are awaited before closing; their errors are logged and swallowed, so
            // the ticket still counts as sent.
            await AttachDiagnosticsAsync(id);
            // Tells a ShowDialog caller that the ticket went through.
            DialogResult = true;
            Close();
        }
        catch (CabinetException ce) when (ce.StatusCode == 409)
        {
            // There is already an open ticket — do not litter the
            // support desk with parallel threads. Offer to append instead.
            if (await OfferAppendToOpenTicketAsync(subj, msg))
            {
                DialogResult = true;
                Close();
                return;
            }
            // Reached when no open ticket was found, the user declined, or appending failed; it
            // replaces the progress text that the append attempt may have left.
            _lblHint.Text = "У вас уже есть открытое обращение — новое можно создать, когда поддержка его закроет.";
            _btnSend.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // Any other status or network error shows its message and allows a retry.
            _lblHint.Text = ex.Message;
            _btnSend.IsEnabled = true;
        }
    }

    /// <summary>Asks whether to append to the open ticket. True if appended.</summary>
    private async Task<bool> OfferAppendToOpenTicketAsync(string subj, string msg)
    {
        // An empty id means either that the lookup failed or that no ticket is open; both cases
        // fall back to the hint in the caller.
        var (openId, openSubject) = await FindOpenTicketAsync();
        if (string.IsNullOrEmpty(openId))
            return false;

        // The box is owned by this dialog, and the subject is quoted only when the lookup returned
        // one.
        var ask = MessageBox.Show(this,
            $"У вас уже есть открытое обращение №{openId}"
            + (string.IsNullOrEmpty(openSubject) ? "" : $" «{openSubject}»")
            + ".\n\nНовое можно открыть, когда поддержка закроет текущее.\nДобавить это сообщение в открытое обращение?",
            "ZalbeLor", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer other than Yes ends the offer without sending anything.
        if (ask != MessageBoxResult.Yes)
            return false;

        try
        {
            _lblHint.Text = "Добавляем в открытое обращение…";
            // Subject and message are sent as one reply, separated by a blank line, e.g. "No
            // connection\n\nFails since update".
            await _api.ReplyToTicketAsync(openId, $"{subj}\n\n{msg}");
            // The diagnostics go to the existing ticket, just as they do for a newly created one.
            await AttachDiagnosticsAsync(openId);
            return true;
        }
        catch (Exception ex)
        {
            // Logged, and false is returned so the caller shows the "already open" hint and
            // enables the button again.
            Logging.SaveLog("Tickets.AppendToOpen", ex);
            return false;
        }
    }

    /// <summary>Most recent non-closed ticket, if any. Failures → empty.</summary>
    private async Task<(string Id, string Subject)> FindOpenTicketAsync()
    {
        try
        {
            // Accepts either a bare JSON array or an object that wraps the array under "tickets",
            // "items" or "data"; keys are tried in that order and the first array found wins.
            var list = await _api.GetTicketsAsync();
            System.Text.Json.JsonElement? arr = list.ValueKind == System.Text.Json.JsonValueKind.Array
                ? list
                : null;
            if (list.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                foreach (var name in new[] { "tickets", "items", "data" })
                {
                    if (list.TryGetProperty(name, out var a) && a.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        arr = a;
                        break;
                    }
                }
            }

            if (arr == null)
                return ("", "");
            // Entries are scanned in the order the server sends them, and the first one that is
            // not closed is returned.
            foreach (var t in arr.Value.EnumerateArray())
            {
                // Reads a property as text; a missing key or JSON null gives "".
                string S(string k) => t.TryGetProperty(k, out var x) && x.ValueKind != System.Text.Json.JsonValueKind.Null
                    ? x.ToString() : "";
                var status = S("status");
                // The comparison is exact and case-sensitive. For example,
                // [{status:"closed",id:1},{status:"open",id:2,subject:"X"}] skips the first entry
                // and yields ("2","X").
                if (status == "closed" || status == "resolved")
                    continue;
                var title = S("title");
                // The title is preferred and the subject is the fallback; both may be empty.
                return (S("id"), string.IsNullOrEmpty(title) ? S("subject") : title);
            }
        }
        catch (Exception ex)
        {
            // Any error during fetch or parsing is logged, and execution falls through to the
            // empty result.
            Logging.SaveLog("Tickets.FindOpen", ex);
        }

        return ("", "");
    }

    /// <summary>Safety net: attach post-mortem diagnostics as first reply.</summary>
    private async Task AttachDiagnosticsAsync(string id)
    {
        try
        {
            // An empty id comes from a creation response that had no "id"; in that case nothing is
            // collected or sent.
            if (string.IsNullOrEmpty(id))
                return;
            _lblHint.Text = "Прикладываем диагностику…";
            var report = await FcDiagnostics.CollectAsync();
            // The report is posted as an ordinary reply, with a header line in front of it.
            await _api.ReplyToTicketAsync(id, "[Диагностика]\n" + report);
        }
        catch (Exception ex)
        {
            // Errors are swallowed so that a diagnostics failure cannot undo a ticket that was
            // already created or appended.
            Logging.SaveLog("Tickets.AttachDiagnostics", ex);
        }
    }
}

/// <summary>Ticket chat window.</summary>
public class TicketChatWindow : SimpleListWindow
{
    private readonly CabinetApi _api;
    /// <summary>
    /// The ticket id is used for the title, for every fetch and for every reply.
    /// </summary>
    private readonly string _id;
    private readonly TextBox _txtMessage;
    private readonly Button _btnSend;

    public TicketChatWindow(CabinetApi api, string id)
    {
        _api = api;
        _id = id;
        SetTitle("Тикет #" + id);

        // Inject reply input at the bottom of the base grid, in a new row.
        var content = (Grid)Content;
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var inputRow = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        // The message box takes the remaining width, and the second column fits the fixed 44-pixel
        // send button.
        inputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var msgBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1B, 0x24, 0x31)),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(4)
        };
        // MaxHeight keeps the box from growing past 80; longer text scrolls inside it.
        _txtMessage = new TextBox
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = Brushes.White, CaretBrush = Brushes.White,
            FontSize = 13, Padding = new Thickness(10, 8, 10, 8),
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 80
        };
        msgBorder.Child = _txtMessage;
        Grid.SetColumn(msgBorder, 0);
        inputRow.Children.Add(msgBorder);

        _btnSend = new Button
        {
            Content = "→",
            Width = 44, Height = 44,
            Margin = new Thickness(8, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(0x3F, 0xA7, 0xFF)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x3F, 0xA7, 0xFF)),
            Foreground = Brushes.White, FontSize = 20, FontWeight = FontWeights.Bold,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        _btnSend.Click += async (_, _) => await SendAsync();
        Grid.SetColumn(_btnSend, 1);
        inputRow.Children.Add(_btnSend);

        Grid.SetRow(inputRow, 3);
        content.RowDefinitions[2].Height = GridLength.Auto;
        content.Children.Add(inputRow);

        // Messages are loaded asynchronously once the window is shown, not in the constructor.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Cleared first so that a reload after sending, or after an error, does not duplicate
        // bubbles.
        Container.Children.Clear();
        try
        {
            // TryGetProperty throws if the response is not a JSON object; that exception reaches
            // the catch below, which shows it as an error line.
            var d = await _api.GetTicketAsync(_id);
            // Each ticket returns messages under whichever key. Try common names.
            System.Text.Json.JsonElement? msgArr = null;
            if (d.TryGetProperty("messages", out var m1) && m1.ValueKind == System.Text.Json.JsonValueKind.Array) msgArr = m1;
            else if (d.TryGetProperty("items", out var m2) && m2.ValueKind == System.Text.Json.JsonValueKind.Array) msgArr = m2;
            // A missing key and an empty array both show the same placeholder.
            if (msgArr == null || msgArr.Value.GetArrayLength() == 0)
            {
                SetEmpty("Пока нет сообщений");
                return;
            }
            foreach (var msg in msgArr.Value.EnumerateArray())
            {
                // GetString and GetBoolean throw if the value has a different JSON kind; the catch
                // then replaces the thread with an error line.
                var text = msg.TryGetProperty("message", out var tx) ? tx.GetString() : "";
                var isAdmin = msg.TryGetProperty("is_admin", out var ia) && ia.GetBoolean();
                var created = msg.TryGetProperty("created_at", out var ca) ? ca.GetString() : "";
                var border = new Border
                {
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 4, 0, 4),
                    MaxWidth = 380,
                    HorizontalAlignment = isAdmin ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    Background = isAdmin
                        ? new SolidColorBrush(Color.FromRgb(0x21, 0x26, 0x2D))
                        : new SolidColorBrush(Color.FromRgb(0x3F, 0xA7, 0xFF))
                };
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock
                {
                    Text = text ?? "",
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13
                });
                // The creation time is shown exactly as the server sent it, without parsing, in
                // semi-transparent white.
                stack.Children.Add(new TextBlock
                {
                    Text = created,
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromArgb(170, 255, 255, 255)),
                    Margin = new Thickness(0, 4, 0, 0)
                });
                border.Child = stack;
                Container.Children.Add(border);
            }
        }
        catch (Exception ex)
        {
            SetEmpty("Ошибка: " + ex.Message);
        }
    }

    private async Task SendAsync()
    {
        var txt = (_txtMessage.Text ?? "").Trim();
        // Empty or whitespace-only input is ignored without any message.
        if (txt.Length < 1) return;
        _btnSend.IsEnabled = false;
        try
        {
            await _api.ReplyToTicketAsync(_id, txt);
            // The box is cleared only after the server accepts the reply, so on failure the text
            // stays for a retry.
            _txtMessage.Text = "";
            // The whole thread is fetched again instead of adding the new bubble locally, so the
            // view matches the server.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message);
        }
        finally
        {
            // Enabled again whether the send succeeded or failed, because this window stays open
            // after a reply.
            _btnSend.IsEnabled = true;
        }
    }
}
