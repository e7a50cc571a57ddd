/*
 * Loads up to 50 transactions from the first page and rebuilds the history list from them, showing
 * the empty-state panel when none are found.
 */
using System;
using System.Net.Http;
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
    private async Task LoadHistoryTabAsync()

    {
        try
        {
            var h = await _api.GetTransactionsAsync(1, 50);
            JsonElement? items = null;
            // The first of these keys that holds an array wins, so a response with both items and
            // data uses items; a non-object response leaves items null.
            foreach (var key in new[] { "items", "transactions", "data" })
            {
                if (h.ValueKind == JsonValueKind.Object && h.TryGetProperty(key, out var t) && t.ValueKind == JsonValueKind.Array)
                {
                    items = t;
                    break;
                }
            }

            // Cards are cleared before the empty check so an empty result does not leave cards
            // from an earlier load on screen.
            hiList.Children.Clear();
            if (items == null || items.Value.GetArrayLength() == 0)
            {
                hiEmpty.Visibility = Visibility.Visible;
                return;
            }

            hiEmpty.Visibility = Visibility.Collapsed;
            foreach (var tr in items.Value.EnumerateArray())
            {
                var type = tr.TryGetProperty("type", out var st) ? (st.GetString() ?? "") : "";
                // A missing amount_kopeks counts as 0, but a present non-numeric value makes
                // GetInt64 throw, which ends the loop with only the earlier cards added.
                var amount = tr.TryGetProperty("amount_kopeks", out var sa) ? sa.GetInt64() : 0L;
                var desc = tr.TryGetProperty("description", out var sd) ? (sd.GetString() ?? "") : "";
                var date = tr.TryGetProperty("created_at", out var scd) ? (scd.GetString() ?? "") : "";
                hiList.Children.Add(BuildHistoryCard(amount, type, desc, date));
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.LoadHistoryTab", ex);
        }
    }

}
