// Stand-in for the game's server (not rebuilt): the in-app surveys opened from a pager message —
// GET surveys/{slug} and POST surveys/{slug}/responses, shaped as src/Survey/SurveyPanelController.cs,
// SurveyQuestion.cs and SurveyAnswer.cs read and send them. The surveys are the server's own
// content; each player answers a survey once, and the answers are checked against its questions.
using System.Text.Json.Nodes;
using static GameServer.ServerState;

namespace GameServer;

public static class Surveys
{
    public const string FeedbackSlug = "player-feedback";

    public sealed record Question(int Id, string Type, string Prompt, bool Required, int ScaleMin = 0, int ScaleMax = 0,
        string? MinLabel = null, string? MaxLabel = null, int MaxLength = 0, string? Placeholder = null);

    public sealed record Survey(string Slug, string Title, Question[] Questions);

    public static readonly Survey[] All =
    {
        new(FeedbackSlug, "How is your stay?", new Question[]
        {
            new(1, "rating", "How much are you enjoying Paradise City?", true, 1, 5, "Not at all", "Loving it"),
            new(2, "text", "What should we add next?", false, MaxLength: 300, Placeholder: "Tell us…"),
        }),
    };

    /// <summary>Why these answers do not fit the survey, or null when they do.</summary>
    public static string? Refusal(Survey s, JsonArray? answers)
    {
        if (answers == null) return "answers are required";
        var given = new Dictionary<int, JsonObject>();
        foreach (var node in answers)
        {
            if (node is not JsonObject o || o["question_id"] is not JsonValue v || !v.TryGetValue<int>(out var qid)) return "Each answer needs a question_id";
            var q = s.Questions.FirstOrDefault(x => x.Id == qid);
            if (q == null) return $"Question {qid} is not in this survey";
            if (!given.TryAdd(qid, o)) return $"Question {qid} is answered twice";
            if (q.Type == "rating")
            {
                if (o["answer_int"] is not JsonValue r || !r.TryGetValue<int>(out var n) || n < q.ScaleMin || n > q.ScaleMax)
                    return $"The answer to question {qid} must be between {q.ScaleMin} and {q.ScaleMax}";
            }
            else
            {
                var text = Str(o, "answer_text");
                if (string.IsNullOrWhiteSpace(text)) return $"The answer to question {qid} is empty";
                if (text.Length > (q.MaxLength > 0 ? q.MaxLength : 500)) return $"The answer to question {qid} is too long";
            }
        }
        var missing = s.Questions.FirstOrDefault(q => q.Required && !given.ContainsKey(q.Id));
        return missing == null ? null : $"Question {missing.Id} needs an answer";
    }

    public static void MapSurveys(WebApplication app, ServerState state)
    {
        var responses = new Dictionary<(string Slug, int UserId), JsonArray>();
        lock (state.Sync) state.AccountDeleted += id => { foreach (var k in responses.Keys.Where(k => k.UserId == id).ToList()) responses.Remove(k); };

        app.MapGet("/surveys/{slug}", (HttpContext ctx, string slug) =>
        {
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                var s = All.FirstOrDefault(x => x.Slug == slug);
                if (s == null) return Error(404, "Survey not found");
                if (responses.ContainsKey((slug, a.Id))) return Error(409, "You have already answered this survey");
                return Ok(new
                {
                    slug = s.Slug,
                    title = s.Title,
                    questions = s.Questions.Select(q => new
                    {
                        id = q.Id, type = q.Type, prompt = q.Prompt, required = q.Required, scale_min = q.ScaleMin, scale_max = q.ScaleMax,
                        scale_min_label = q.MinLabel, scale_max_label = q.MaxLabel, max_length = q.MaxLength, placeholder = q.Placeholder,
                    }),
                });
            }
        });

        app.MapPost("/surveys/{slug}/responses", async (HttpContext ctx, string slug) =>
        {
            var b = await ReadBody(ctx);
            lock (state.Sync)
            {
                var a = state.UserFrom(ctx);
                if (a == null) return Unauthorized();
                var s = All.FirstOrDefault(x => x.Slug == slug);
                if (s == null) return Error(404, "Survey not found");
                if (responses.ContainsKey((slug, a.Id))) return Error(409, "You have already answered this survey");
                var answers = b?["answers"] as JsonArray;
                var refusal = Refusal(s, answers);
                if (refusal != null) return Error(400, refusal);
                responses[(slug, a.Id)] = (JsonArray)answers!.DeepClone();
                return Ok(new { success = true, message = "Thank you for your feedback!" }, 201);
            }
        });
    }
}
