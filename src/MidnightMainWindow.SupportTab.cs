/*
 * Loads the support tickets into the support tab and opens legal documents in a modal window. The
 * ticket list is rebuilt on each load from whichever array the response carries, and each ticket
 * element goes unparsed to BuildTicketCard.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Services.FastConnectCabinet;
using ServiceLib.Services.FastConnectCabinet.Client.Billing;
using ServiceLib.Services.FastConnectCabinet.Client.Marketing;
using ServiceLib.Services.FastConnectCabinet.Client.Support;
using ServiceLib.Handler;

namespace v2rayN.Views;

public partial class MidnightMainWindow
{
    private async Task LoadSupportTabAsync()

    {
        try
        {
            var t = await _api.GetTicketsAsync();
            JsonElement? items = null;
            // The tickets endpoint is accepted either as an object wrapping the array under
            // tickets, items or data (first match wins) or as a bare top-level array.
            if (t.ValueKind == JsonValueKind.Object)
            {
                foreach (var key in new[] { "tickets", "items", "data" })
                {
                    if (t.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array)
                    {
                        items = a;
                        break;
                    }
                }
            }
            else if (t.ValueKind == JsonValueKind.Array)
            {
                items = t;
            }

            spList.Children.Clear();
            if (items == null || items.Value.GetArrayLength() == 0)
            {
                spEmpty.Visibility = Visibility.Visible;
                return;
            }

            spEmpty.Visibility = Visibility.Collapsed;
            foreach (var tk in items.Value.EnumerateArray())
            {
                spList.Children.Add(BuildTicketCard(tk));
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.LoadSupportTab", ex);
        }
    }

    /// <summary>
    /// Each legal-document button carries its document slug in Tag; a button without a string Tag
    /// does nothing.
    /// </summary>
    private async void LegalDoc_Click(object sender, RoutedEventArgs e)
    {
        var slug = (sender as FrameworkElement)?.Tag as string;
        if (string.IsNullOrEmpty(slug)) return;
        try
        {
            var doc = await _api.GetLegalDocAsync(slug);
            var content = doc.TryGetProperty("content", out var ct) ? ct.GetString() : null;
            // Unknown slugs still load and get a generic title.
            var title = slug switch
            {
                "public-offer" => "Публичная оферта",
                "privacy-policy" => "Политика конфиденциальности",
                "rules" => "Правила сервиса",
                _ => "Документ"
            };
            // A missing, null or blank content field shows a toast that the document is not filled
            // in yet, and no window opens.
            if (string.IsNullOrWhiteSpace(content))
            {
                ShowToast("Документ пока не заполнен");
                return;
            }
            // Owner is set so the modal dialog stays over this window while it blocks input to it.
            new LegalDocWindow(title, content) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            ShowToast("Не удалось загрузить документ");
            Logging.SaveLog("Midnight.LegalDoc", ex);
        }
    }

}
