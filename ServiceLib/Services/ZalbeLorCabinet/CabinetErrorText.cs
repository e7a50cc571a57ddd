/*
 * Turns a failed reply into a message for the user. A non-blank string "detail" in a JSON object
 * body is taken as the message. Otherwise the status maps to fixed Russian text: 503 gives the
 * server-error text, and 418 gives "Ошибка 418".
 */
using System.Text.Json;

namespace ServiceLib.Services.ZalbeLorCabinet;

public static class CabinetErrorText
{
    /// <summary>The user's text for a non-success reply: the server's own "detail" when it sends one.</summary>
    public static string Describe(int statusCode, string? body)
    {
        try
        {
            // A null or non-JSON body makes Parse throw JsonException, which is swallowed so the
            // status table decides.
            using var doc = JsonDocument.Parse(body ?? "");
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(d.GetString()))
                return d.GetString()!;
        }
        catch (JsonException)
        {
        }
        return statusCode switch
        {
            0 => "Сервер недоступен",
            401 => "Требуется вход",
            403 => "Доступ запрещён",
            404 => "Не найдено",
            429 => "Слишком много попыток — попробуйте позже",
            >= 500 => "Ошибка сервера — попробуйте позже",
            _ => $"Ошибка {statusCode}"
        };
    }
}
