// Stand-in for the Nordaren web service (nordaren.example), which can't be had here. It keeps what it is
// sent in memory and computes every answer from it; the plan, trial, voice and billing paths answer unpaid
// unless a test's own in-process call grants a token something.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Nordaren.Stubs;

/// <summary>The service's paths, over stores that last as long as the process.</summary>
public static partial class NordarenService
{
    /// <summary>What /api/report, /api/reviews and the usage path were sent, oldest first.</summary>
    public static readonly List<JsonObject> Reports = new(), Reviews = new(), Usage = new();

    // Suggested fixes by word; words match ignoring case, as the app applies them, and the latest wins.
    static readonly Dictionary<string, string> Fixes = new(StringComparer.OrdinalIgnoreCase);
    // Each seat's totals, under the key it shares with: the seats of one key are one person's computers.
    static readonly Dictionary<(string Key, string Seat), JsonObject> Seats = new();
    static readonly object Gate = new();

    /// <summary><c>dotnet run --project stubs/NordarenService -- --urls http://127.0.0.1:5080</c></summary>
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Starts the service in this process, emptied, on <paramref name="url"/>; with port 0 the
    /// address it got is in <c>Urls</c>.</summary>
    public static WebApplication Start(string url)
    {
        lock (Gate)
        {
            Reports.Clear(); Reviews.Clear(); Usage.Clear(); Fixes.Clear(); Seats.Clear(); Granted.Clear();
        }
        var app = Build(["--urls", url]);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();

        app.MapPost("/api/report", (JsonObject body) =>
            Keep(Reports, body, Strings(body, "install", "source", "app", "problem", "mode", "origin", "version")));
        app.MapPost("/api/reviews", (JsonObject body) =>
            Keep(Reviews, body, Strings(body, "install", "source", "version", "text", "name")
                && body["stars"] is JsonValue stars && stars.TryGetValue(out int n) && n is >= 1 and <= 5
                && body["show"]?.GetValueKind() is JsonValueKind.True or JsonValueKind.False));

        app.MapPost("/api/pronunciations", (JsonObject body) =>
        {
            if (!Strings(body, "word", "sayAs") || Text(body, "word").Trim() == "" || Text(body, "sayAs").Trim() == "")
                return Results.BadRequest(Error("A fix needs a word and what to say."));
            lock (Gate) Fixes[Text(body, "word").Trim()] = Text(body, "sayAs").Trim();
            return Results.NoContent();
        });
        app.MapGet("/api/pronunciations", () =>
        {
            lock (Gate) return Results.Json(new { rules = Fixes.Select(f => new { word = f.Key, sayAs = f.Value }).ToList() });
        });

        app.MapPost("/api/listening", (HttpRequest request, JsonObject body) =>
        {
            if (Token(request) is not { } key) return Results.Unauthorized();
            if (!Strings(body, "seat")) return Results.BadRequest(Error("No seat."));
            var here = (key, Text(body, "seat"));
            lock (Gate)
            {
                if (body["withdraw"]?.GetValueKind() == JsonValueKind.True) Seats.Remove(here);
                // Sharing is for subscribers; withdrawing is taken from any key.
                else if (PlanOf(key) is null) return Results.Json(Error("Sharing is part of a plan."), statusCode: 403);
                else if (body["words"] is JsonValue w && w.TryGetValue(out int _) && body["seconds"] is JsonValue s
                         && s.TryGetValue(out double _) && body["days"] is JsonObject) Seats[here] = body;
                else return Results.BadRequest(Error("Words, seconds and days are needed."));

                var others = Seats.Where(p => p.Key.Key == key && p.Key.Seat != here.Item2).Select(p => p.Value).ToList();
                var days = new Dictionary<string, int>();
                foreach (var seat in others)
                    foreach (var (day, words) in seat["days"]!.AsObject())
                        days[day] = days.GetValueOrDefault(day) + (words is JsonValue v && v.TryGetValue(out int d) ? d : 0);
                return Results.Json(new { others = new
                {
                    words = others.Sum(o => (int)o["words"]!),
                    seconds = others.Sum(o => (double)o["seconds"]!),
                    days,
                    computers = others.Count,
                } });
            }
        });

        // The app's warm-up only opens the connection.
        app.MapGet("/api/tts", () => Results.NoContent());
        app.MapPost("/api/tts", (Func<HttpContext, JsonObject, Task>)Speak);

        MapLicence(app);
        return app;
    }

    static IResult Keep(List<JsonObject> store, JsonObject body, bool whole)
    {
        if (!whole) return Results.BadRequest(Error("Some fields are missing or out of range."));
        lock (Gate) store.Add(body);
        return Results.NoContent();
    }

    static bool Strings(JsonObject body, params string[] names) =>
        names.All(n => body[n]?.GetValueKind() == JsonValueKind.String);

    static string Text(JsonObject body, string name) => (string)body[name]!;

    static object Error(string message) => new { error = message };

    /// <summary>The Bearer credential the app sends its key or code in.</summary>
    static string? Token(HttpRequest request) =>
        request.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ", StringComparison.Ordinal) && h.Length > 7
            ? h[7..] : null;

    // At speed 1 a unit (a letter, space or mark) takes 1/15 s, about 180 words a minute.
    const int Rate = 24_000, UnitsPerSecond = 15;

    /// <summary>24 kHz 16-bit mono PCM, one time slot per unit of the text: a soft tone for a letter,
    /// silence for a space. Packed, the units and their starts go first, then the sound in 100 ms frames.</summary>
    static async Task Speak(HttpContext context, JsonObject body)
    {
        if (!Strings(body, "text", "voiceId") || Text(body, "text").Length is 0 or > 1200
            || body["speed"] is not JsonValue sp || !sp.TryGetValue(out double speed) || speed <= 0)
        {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsJsonAsync(Error("Text, voice and speed are needed."));
            return;
        }
        string text = Text(body, "text");
        if (!Spend(context.Request, text.Length, out int left))
        {
            context.Response.StatusCode = 402;
            await context.Response.WriteAsJsonAsync(Error("No premium time left."));
            return;
        }
        context.Response.Headers["X-Free-Chars-Left"] = left.ToString();

        var units = text.EnumerateRunes().Select(r => r.ToString()).ToList();
        double slot = 1.0 / (UnitsPerSecond * speed);
        int samples = (int)Math.Round(units.Count * slot * Rate);
        var pcm = new byte[samples * 2];
        for (int i = 0; i < samples; i++)
        {
            bool spoken = !string.IsNullOrWhiteSpace(units[Math.Min(units.Count - 1, (int)(i / (slot * Rate)))]);
            short value = spoken ? (short)(3000 * Math.Sin(2 * Math.PI * 220 * i / Rate)) : (short)0;
            pcm[2 * i] = (byte)value;
            pcm[2 * i + 1] = (byte)(value >> 8);
        }

        var output = context.Response.Body;
        if (body["packed"]?.GetValueKind() != JsonValueKind.True)
        {
            context.Response.ContentType = "application/octet-stream";
            await output.WriteAsync(pcm);
            return;
        }
        context.Response.ContentType = "application/x-nordaren-speech";
        var times = JsonSerializer.SerializeToUtf8Bytes(new
        {
            c = units,
            s = units.Select((_, k) => Math.Round(k * slot, 3)),
        });
        await Frame(output, 2, times);
        // 4800 bytes is 100 ms at 48,000 bytes a second.
        for (int at = 0; at < pcm.Length; at += 4800)
            await Frame(output, 1, pcm.AsMemory(at, Math.Min(4800, pcm.Length - at)));
    }

    /// <summary>A kind byte, a big-endian four-byte length, the body: the frame TimedSpeechReader reads.</summary>
    static async Task Frame(Stream output, byte kind, ReadOnlyMemory<byte> body)
    {
        int n = body.Length;
        await output.WriteAsync(new byte[] { kind, (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n });
        await output.WriteAsync(body);
    }
}
