namespace CabinetServer;

/// <summary>The fortune wheel, contests, polls and pending gifts.</summary>
public static partial class Routes
{
    public record SpinBody(string PaymentType);

    public record ContestAnswerBody(string Answer);

    public record PollAnswerBody(int QuestionId, int OptionId);

    public static void MapGames(this WebApplication app)
    {
        app.MapGet("/api/wheel/config", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
            {
                var today = SpinsToday(acc);
                var reason = today >= State.SpinDailyLimit ? "Лимит спинов на сегодня исчерпан"
                    : !CanPaySpin(acc) ? $"Нужна активная подписка (спин стоит {State.SpinCostDays} дн.)" : null;
                return Results.Ok(new
                {
                    is_enabled = true,
                    prizes = s.WheelPrizes,
                    spin_cost_days = State.SpinCostDays,
                    daily_limit = State.SpinDailyLimit,
                    user_spins_today = today,
                    can_spin = reason == null,
                    can_spin_reason = reason
                });
            }
        });

        app.MapPost("/api/wheel/spin", (SpinBody req, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            if (req.PaymentType != "subscription_days")
                return Results.Ok(new { success = false, error = "Этот способ оплаты спина недоступен" });
            lock (s)
            {
                if (SpinsToday(acc) >= State.SpinDailyLimit) return Refusal(429, "Лимит спинов на сегодня исчерпан");
                if (!CanPaySpin(acc)) return Refusal(402, "Недостаточно дней подписки");
                acc.SubscriptionUntil = acc.SubscriptionUntil!.Value.AddDays(-State.SpinCostDays);
                acc.WheelSpins.Add(DateTime.UtcNow);
                var i = Random.Shared.Next(s.WheelPrizes.Count);
                var prize = s.WheelPrizes[i];
                if (prize.PrizeType == "subscription_days") State.ExtendSubscription(acc, prize.PrizeValue);
                // Sector i is drawn clockwise from the top; this turn brings its middle under the pointer.
                var sector = 360.0 / s.WheelPrizes.Count;
                return Results.Ok(new
                {
                    success = true,
                    rotation_degrees = (360 - (i + 0.5) * sector) % 360,
                    prize_display_name = prize.DisplayName,
                    prize.Emoji,
                    prize.PrizeType,
                    prize.PrizeValue
                });
            }
        });

        app.MapGet("/api/contests", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
                return Results.Ok(s.Contests.Select(c => new
                {
                    c.Id, c.Name, c.Description, c.PrizeType,
                    prize_value = c.PrizeValue.ToString(),
                    is_available = !acc.PlayedContests.Contains(c.Id),
                    already_played = acc.PlayedContests.Contains(c.Id)
                }).ToList());
        });

        app.MapGet("/api/contests/rounds/{id:int}", (int id, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is null) return Results.Unauthorized();
            var c = s.Contests.FirstOrDefault(x => x.Id == id);
            return c == null ? Refusal(404, "Раунд не найден")
                : Results.Ok(new { round_id = c.Id, c.GameType, c.Instructions, c.GameData });
        });

        app.MapPost("/api/contests/rounds/{id:int}/answer", (int id, ContestAnswerBody req, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
            {
                var c = s.Contests.FirstOrDefault(x => x.Id == id);
                if (c == null) return Refusal(404, "Раунд не найден");
                if (!acc.PlayedContests.Add(id)) return Refusal(409, "Вы уже участвовали в этом раунде");
                var win = string.Equals(req.Answer.Trim(), c.Answer, StringComparison.OrdinalIgnoreCase);
                var message = !win ? $"Не угадали. Правильный ответ: {c.Answer}"
                    : c.PrizeType == "days" && State.ExtendSubscription(acc, c.PrizeValue) ? $"Верно! +{c.PrizeValue} дн. подписки"
                    : "Верно! Приз начисляется при активной подписке";
                return Results.Ok(new { is_winner = win, message });
            }
        });

        app.MapGet("/api/polls", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
                return Results.Ok(s.Polls.Select(p =>
                {
                    var r = PollResponseOf(s, acc, p);
                    return new
                    {
                        response_id = r.Id, p.Title, p.Description,
                        total_questions = p.Questions.Count,
                        answered_questions = r.Answers.Count,
                        is_completed = r.Answers.Count == p.Questions.Count,
                        reward_amount = p.RewardDays
                    };
                }).ToList());
        });

        app.MapPost("/api/polls/{responseId:int}/start", (int responseId, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
            {
                var r = s.PollResponses.FirstOrDefault(x => x.Id == responseId && x.Email == acc.Email);
                return r == null ? Refusal(404, "Опрос не найден") : Results.Ok(PollStep(s, r));
            }
        });

        app.MapPost("/api/polls/{responseId:int}/answer", (int responseId, PollAnswerBody req, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
            {
                var r = s.PollResponses.FirstOrDefault(x => x.Id == responseId && x.Email == acc.Email);
                if (r == null) return Refusal(404, "Опрос не найден");
                var poll = s.Polls.First(p => p.Id == r.PollId);
                if (r.Answers.Count >= poll.Questions.Count) return Refusal(409, "Опрос уже пройден");
                var q = poll.Questions[r.Answers.Count];
                if (q.Id != req.QuestionId || q.Options.All(o => o.Id != req.OptionId)) return Refusal(422, "Неверный ответ");
                r.Answers.Add(req.OptionId);
                if (r.Answers.Count < poll.Questions.Count) return Results.Ok(PollStep(s, r));
                var granted = State.ExtendSubscription(acc, poll.RewardDays) ? poll.RewardDays : 0;
                return Results.Ok(new
                {
                    is_completed = true,
                    reward_granted = granted,
                    message = granted > 0 ? "Спасибо!" : "Спасибо! Награда начисляется при активной подписке"
                });
            }
        });

        app.MapGet("/api/gifts/pending", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
                return Results.Ok(s.Gifts.Where(g => g.RecipientEmail.Equals(acc.Email, StringComparison.OrdinalIgnoreCase))
                    .Select(g => new { g.Token, g.TariffName, g.PeriodDays, g.SenderDisplay, g.GiftMessage }).ToList());
        });
    }

    private static int SpinsToday(Account acc) => acc.WheelSpins.Count(t => t.Date == DateTime.UtcNow.Date);

    private static bool CanPaySpin(Account acc) => acc.SubscriptionUntil > DateTime.UtcNow.AddDays(State.SpinCostDays);

    private static PollResponse PollResponseOf(State s, Account acc, Poll poll)
    {
        var r = s.PollResponses.FirstOrDefault(x => x.Email == acc.Email && x.PollId == poll.Id);
        if (r == null)
            s.PollResponses.Add(r = new PollResponse(s.PollResponses.Count + 1, acc.Email, poll.Id, new()));
        return r;
    }

    /// <summary>The question the response is at (none once every question is answered).</summary>
    private static object PollStep(State s, PollResponse r)
    {
        var poll = s.Polls.First(p => p.Id == r.PollId);
        var done = r.Answers.Count >= poll.Questions.Count;
        return new
        {
            is_completed = done,
            question = done ? null : poll.Questions[r.Answers.Count],
            total_questions = poll.Questions.Count,
            current_question_index = r.Answers.Count
        };
    }
}
