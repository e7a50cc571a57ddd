/*
 * Thin wrappers over the cabinet's game routes: the wheel, contests, polls and pending gifts. Most
 * replies come back as raw JsonElement, and lists come back as lists of raw elements. The
 * snake_case names in the anonymous bodies (payment_type, question_id, option_id) already match
 * the naming policy, so they go out as written.
 */
using System.Text.Json;

namespace ServiceLib.Services.ZalbeLorCabinet;

public partial class CabinetApi
{
    public Task<JsonElement> GetWheelConfigAsync() => GetAsync("api/wheel/config");

    /// <summary>402 without the means to pay, 429 past the daily limit; <c>success: false</c> with <c>error</c> otherwise.</summary>
    public Task<JsonElement> SpinWheelAsync(string paymentType) => PostAsync("api/wheel/spin", new { payment_type = paymentType });

    public Task<List<JsonElement>> GetContestsAsync() => GetAsync<List<JsonElement>>("api/contests");

    /// <summary>
    /// The id is an int, so it goes into the path without escaping.
    /// </summary>
    public Task<JsonElement> GetContestRoundAsync(int roundId) => GetAsync($"api/contests/rounds/{roundId}");

    public Task<JsonElement> AnswerContestAsync(int roundId, string answer)
        => PostAsync($"api/contests/rounds/{roundId}/answer", new { answer });

    public Task<List<JsonElement>> GetPollsAsync() => GetAsync<List<JsonElement>>("api/polls");

    /// <summary>
    /// No body is passed, so PostAsync sends an empty JSON object.
    /// </summary>
    public Task<JsonElement> StartPollAsync(int responseId) => PostAsync($"api/polls/{responseId}/start");

    public Task<JsonElement> AnswerPollAsync(int responseId, int questionId, int optionId)
        => PostAsync($"api/polls/{responseId}/answer", new { question_id = questionId, option_id = optionId });

    public Task<List<JsonElement>> GetPendingGiftsAsync() => GetAsync<List<JsonElement>>("api/gifts/pending");
}
