using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using ServiceLib.Services.ZalbeLorCabinet;

namespace v2rayN.Views;

/// <summary>
/// FAQ pages as cards, in their "order"; a click on a card opens or folds its answer, as on the
/// main window's FAQ tab.
/// </summary>
public class FaqWindow : SimpleListWindow
{
    public FaqWindow(CabinetApi api)
    {
        SetTitle("Вопросы и ответы");
        Loaded += async (_, _) =>
        {
            try
            {
                var pages = await api.GetFaqPagesAsync();
                if (pages.ValueKind != JsonValueKind.Array || pages.GetArrayLength() == 0)
                {
                    SetEmpty("Вопросов пока нет.");
                    return;
                }
                var rows = pages.EnumerateArray().Select(p => (
                        Title: p.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
                        Content: p.TryGetProperty("content", out var c) ? c.GetString() ?? "" : "",
                        Order: p.TryGetProperty("order", out var o) && o.ValueKind == JsonValueKind.Number ? o.GetInt32() : 0))
                    .OrderBy(x => x.Order);
                foreach (var (title, content, _) in rows)
                {
                    var body = UiHelpers.Subtitle(PlainText(content));
                    body.Margin = new Thickness(0, 8, 0, 0);
                    body.Visibility = Visibility.Collapsed;
                    var card = UiHelpers.Card(UiHelpers.Stack(UiHelpers.Title(title, 14), body));
                    card.Cursor = Cursors.Hand;
                    card.MouseLeftButtonUp += (_, _) =>
                        body.Visibility = body.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                    Container.Children.Add(card);
                }
            }
            catch (Exception ex)
            {
                SetEmpty("Ошибка: " + ex.Message);
            }
        };
    }

    // <br> becomes a line break, other tags are dropped, entities decoded last.
    private static string PlainText(string html)
        => WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<br ?/?>", "\n", RegexOptions.IgnoreCase), "<.*?>", "")).Trim();
}
