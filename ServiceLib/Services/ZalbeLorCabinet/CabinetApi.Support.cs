using System.Text.Json;
using ServiceLib.Services.FastConnectCabinet.Client.Notifications;
using ServiceLib.Services.FastConnectCabinet.Client.Support;

namespace ServiceLib.Services.ZalbeLorCabinet;

public partial class CabinetApi
{
    /// <summary>This account's tickets, most recently updated first (a bare array).</summary>
    public Task<JsonElement> GetTicketsAsync() => GetAsync("api/tickets");

    /// <summary>One ticket with its <c>messages</c>.</summary>
    public Task<JsonElement> GetTicketAsync(string id) => GetAsync($"api/tickets/{Uri.EscapeDataString(id)}");

    /// <summary>409 while the account has an open ticket.</summary>
    public Task<JsonElement> CreateTicketAsync(string subject, string message)
        => PostAsync("api/tickets", new TicketRequest(subject, message));

    public Task ReplyToTicketAsync(string ticketId, string text)
        => PostAsync($"api/tickets/{Uri.EscapeDataString(ticketId)}/reply", new TicketReply(text));

    /// <summary>429 when the account left a review recently.</summary>
    public Task<JsonElement> CreateReviewAsync(int rating, string text) => PostAsync("api/reviews", new ReviewRequest(rating, text));

    public Task<JsonElement> GetFaqPagesAsync() => GetAsync("api/faq");

    /// <summary>A legal document by slug (<c>public-offer</c>, <c>privacy-policy</c>, <c>rules</c>); its HTML is in <c>content</c>.</summary>
    public Task<JsonElement> GetLegalDocAsync(string slug) => GetAsync($"api/legal/{Uri.EscapeDataString(slug)}");

    /// <summary>The document's HTML; the argument is the slug <c>FdLegal.DocType</c> gives. Null when there is none.</summary>
    public async Task<string?> GetLegalHtmlAsync(string? docType)
    {
        if (string.IsNullOrWhiteSpace(docType))
            return null;
        var doc = await GetLegalDocAsync(docType);
        return doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String
            ? c.GetString()
            : null;
    }

    public Task<JsonElement> GetNotificationSettingsAsync() => GetAsync("api/notifications/settings");

    public Task UpdateNotificationsAsync(Dictionary<string, object?> settings)
        => SendAsync(HttpMethod.Put, "api/notifications/settings", new NotificationSettingsUpdate(settings));
}
