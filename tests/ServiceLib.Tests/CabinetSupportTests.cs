/*
 * Checks support and account content in the cabinet: a ticket opens once and collects replies, a
 * review is accepted once before a rate limit applies, FAQ pages and legal documents arrive as
 * HTML, and notification settings persist. Tests that change state use a fresh account, and the
 * read-only ones use the shared signed-in account.
 */
using System.Net;
using System.Text.Json;

namespace ServiceLib.Tests;

public class CabinetSupportTests
{
    [Fact]
    public async Task TicketIsCreatedOnceAndItsRepliesShowInTheChat()
    {
        var (api, _) = NewAccount.SignIn();
        var created = await api.CreateTicketAsync("Не работает", "Не подключается с утра");
        // The id is kept as raw JSON text, so it compares the same whether the service sends it as
        // a number or as a string.
        var id = created.GetProperty("id").ToString();

        // While the first ticket is open, a second one is refused with 409.
        Assert.Equal(409, await NewAccount.StatusOf(() => api.CreateTicketAsync("Ещё одно", "Второе обращение подряд")));

        await api.ReplyToTicketAsync(id, "[Диагностика]\nотчёт");
        var messages = (await api.GetTicketAsync(id)).GetProperty("messages").EnumerateArray().ToList();
        // The ticket's opening text is its first message and the reply follows with its line break
        // intact; no message comes from an admin.
        Assert.Equal(["Не подключается с утра", "[Диагностика]\nотчёт"], messages.Select(m => m.GetProperty("message").GetString()));
        Assert.All(messages, m => Assert.False(m.GetProperty("is_admin").GetBoolean()));

        var list = await api.GetTicketsAsync();
        var row = Assert.Single(list.EnumerateArray());
        Assert.Equal(id, row.GetProperty("id").ToString());
        Assert.Equal("open", row.GetProperty("status").GetString());
    }

    [Fact]
    public async Task ReviewIsTakenOnceInAWhile()
    {
        var (api, _) = NewAccount.SignIn();
        var reply = await api.CreateReviewAsync(5, "Всё отлично");
        Assert.False(string.IsNullOrEmpty(reply.GetProperty("message").GetString()));
        // A second review straight after the first gets 429.
        Assert.Equal((int)HttpStatusCode.TooManyRequests, await NewAccount.StatusOf(() => api.CreateReviewAsync(4, "Ещё раз")));
    }

    [Fact]
    public async Task FaqPagesComeAsAnArrayWithHtmlAndOrder()
    {
        var pages = await TestEnv.SignedIn().GetFaqPagesAsync();
        Assert.True(pages.GetArrayLength() > 0);
        Assert.All(pages.EnumerateArray(), p =>
        {
            // Each page's content must contain markup, and each page needs a numeric order.
            Assert.Contains("<", p.GetProperty("content").GetString());
            Assert.Equal(JsonValueKind.Number, p.GetProperty("order").ValueKind);
        });
    }

    [Fact]
    public async Task LegalDocumentsComeBySlug()
    {
        var api = TestEnv.SignedIn();
        foreach (var slug in new[] { "public-offer", "privacy-policy", "rules" })
        {
            var html = await api.GetLegalHtmlAsync(slug);
            Assert.StartsWith("<", html);
            // The HTML helper returns the same text as the document's content field; a null slug
            // gives null and an unknown slug gives 404.
            Assert.Equal(html, (await api.GetLegalDocAsync(slug)).GetProperty("content").GetString());
        }
        Assert.Null(await api.GetLegalHtmlAsync(null));
        Assert.Equal(404, await NewAccount.StatusOf(() => api.GetLegalDocAsync("no-such-doc")));
    }

    [Fact]
    public async Task SavedNotificationSettingsComeBack()
    {
        var (api, _) = NewAccount.SignIn();
        var keys = new[] { "subscription_expiry", "balance_low", "traffic_warning", "promo_offers", "news" };
        var before = await api.GetNotificationSettingsAsync();
        // Inverts each of the five settings, so a false or null value becomes true and a true
        // value becomes false.
        var flipped = keys.ToDictionary(k => k, k => (object?)(before.GetProperty(k).ValueKind != JsonValueKind.True));

        await api.UpdateNotificationsAsync(flipped);
        var after = await api.GetNotificationSettingsAsync();
        // Every inverted value must read back as it was saved.
        Assert.All(keys, k => Assert.Equal(flipped[k], after.GetProperty(k).ValueKind == JsonValueKind.True));
    }
}
