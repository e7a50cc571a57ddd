/*
 * Checks the cabinet's games for a fresh account: the wheel needs a subscription and stops at its
 * daily limit, a contest round is judged and then marked played, a poll moves forward one question
 * per answer until it completes, and pending gifts belong only to the account that holds them.
 * Limits, ids and question counts are read from the service rather than fixed in the test, and the
 * expected errors are checked through NewAccount.StatusOf.
 */
using System.Text.Json;

namespace ServiceLib.Tests;

public class CabinetGamesTests
{
    [Fact]
    public async Task WheelSpinNeedsSubscriptionDaysAndStopsAtTheDailyLimit()
    {
        var (api, email) = NewAccount.SignIn();
        Assert.False((await api.GetWheelConfigAsync()).GetProperty("can_spin").GetBoolean());
        // Without subscription days to pay with, a spin is refused with 402.
        Assert.Equal(402, await NewAccount.StatusOf(() => api.SpinWheelAsync("subscription_days")));

        await TestEnv.ControlAsync("/control/subscription", new { email, days = 30 });
        var config = await api.GetWheelConfigAsync();
        var prizes = config.GetProperty("prizes").EnumerateArray().Select(p => p.GetProperty("display_name").GetString()).ToList();
        var limit = config.GetProperty("daily_limit").GetInt32();
        // Spins exactly daily_limit times; each spin must succeed, land on one of the configured
        // prize names and report a numeric rotation.
        for (var i = 0; i < limit; i++)
        {
            var spin = await api.SpinWheelAsync("subscription_days");
            Assert.True(spin.GetProperty("success").GetBoolean());
            Assert.Contains(spin.GetProperty("prize_display_name").GetString(), prizes);
            Assert.Equal(JsonValueKind.Number, spin.GetProperty("rotation_degrees").ValueKind);
        }

        config = await api.GetWheelConfigAsync();
        // After the loop the config counts every spin made today and no longer allows spinning.
        Assert.Equal(limit, config.GetProperty("user_spins_today").GetInt32());
        Assert.False(config.GetProperty("can_spin").GetBoolean());
        // Past the limit the service answers 429.
        Assert.Equal(429, await NewAccount.StatusOf(() => api.SpinWheelAsync("subscription_days")));
    }

    [Fact]
    public async Task ContestAnswerIsJudgedAndTheContestIsThenPlayed()
    {
        var (api, _) = NewAccount.SignIn();
        var contests = await api.GetContestsAsync();
        // The prize value arrives as a JSON string, not a number.
        Assert.Equal(JsonValueKind.String, contests[0].GetProperty("prize_value").ValueKind);
        var id = contests[0].GetProperty("id").GetInt32();

        var round = await api.GetContestRoundAsync(id);
        Assert.Equal("anagram", round.GetProperty("game_type").GetString());
        // The round is an anagram; "сервер" uses the letters of the scrambled word and is judged a
        // win.
        Assert.Equal("РЕВЕРС", round.GetProperty("game_data").GetProperty("scrambled").GetString());
        var answer = await api.AnswerContestAsync(round.GetProperty("round_id").GetInt32(), "сервер");
        Assert.True(answer.GetProperty("is_winner").GetBoolean());
        // A wrong answer is judged without an error but is not a winner.
        Assert.False((await api.AnswerContestAsync(contests[1].GetProperty("id").GetInt32(), "нет")).GetProperty("is_winner").GetBoolean());

        var played = (await api.GetContestsAsync()).First(c => c.GetProperty("id").GetInt32() == id);
        Assert.True(played.GetProperty("already_played").GetBoolean());
        // Answering the played contest again is refused with 409.
        Assert.Equal(409, await NewAccount.StatusOf(() => api.AnswerContestAsync(id, "сервер")));
    }

    [Fact]
    public async Task PollMovesQuestionByQuestionToCompletion()
    {
        var (api, _) = NewAccount.SignIn();
        var poll = Assert.Single(await api.GetPollsAsync());
        var responseId = poll.GetProperty("response_id").GetInt32();
        var total = poll.GetProperty("total_questions").GetInt32();

        var data = await api.StartPollAsync(responseId);
        // Answers the first option of every question except the last; with total 3 it checks
        // indexes 0 and 1, and the answer after the loop takes question 2. No reply inside the
        // loop may report the poll as completed.
        for (var i = 0; i < total - 1; i++)
        {
            Assert.Equal(i, data.GetProperty("current_question_index").GetInt32());
            var q = data.GetProperty("question");
            data = await api.AnswerPollAsync(responseId, q.GetProperty("id").GetInt32(), q.GetProperty("options")[0].GetProperty("id").GetInt32());
            Assert.False(data.GetProperty("is_completed").GetBoolean());
        }
        var last = data.GetProperty("question");
        var done = await api.AnswerPollAsync(responseId, last.GetProperty("id").GetInt32(), last.GetProperty("options")[0].GetProperty("id").GetInt32());
        Assert.True(done.GetProperty("is_completed").GetBoolean());
        // The completing answer reports the granted reward as a number.
        Assert.Equal(JsonValueKind.Number, done.GetProperty("reward_granted").ValueKind);

        poll = Assert.Single(await api.GetPollsAsync());
        Assert.True(poll.GetProperty("is_completed").GetBoolean());
        // The poll list then shows the poll completed with every question answered.
        Assert.Equal(total, poll.GetProperty("answered_questions").GetInt32());
    }

    [Fact]
    public async Task PendingGiftsAreTheAccountsOwn()
    {
        // The shared account holds exactly one pending gift with a token and 30 days, while a
        // fresh account holds none.
        var gift = Assert.Single(await TestEnv.SignedIn().GetPendingGiftsAsync());
        Assert.False(string.IsNullOrEmpty(gift.GetProperty("token").GetString()));
        Assert.Equal(30, gift.GetProperty("period_days").GetInt32());
        Assert.Empty(await NewAccount.SignIn().Api.GetPendingGiftsAsync());
    }
}
