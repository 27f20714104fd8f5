// Stand-in for the Nordaren web service's plan, trial, voice, billing and usage paths (those LicenseManager
// and UsageReporter call). Every token is unpaid until a test's own in-process call to Grant says otherwise;
// key activation, the free minutes and key recovery are always refused.
using System.Text.Json.Nodes;

namespace Nordaren.Stubs;

public static partial class NordarenService
{
    /// <summary>A premium voice as the voice list gives it.</summary>
    public sealed record Voice(string Id, string Name, string Detail = "", string? PreviewUrl = null);

    // What a test granted a token: a plan's name, premium characters and the voices it may use.
    sealed record Entitlement(string? Plan, int Limit, int Used, Voice[] Voices);

    static readonly Dictionary<string, Entitlement> Granted = new();

    // At 15 units a second, as Speak speaks, a minute holds 900 characters.
    const int PerMinute = UnitsPerSecond * 60;

    /// <summary>Gives <paramref name="token"/> a plan (e.g. "Plus"), <paramref name="minutes"/> of premium
    /// time and a voice list, in place of what it had. Only tests call this: no path of the service can.</summary>
    public static void Grant(string token, string? plan = null, int minutes = 0, params Voice[] voices)
    {
        lock (Gate) Granted[token] = new(plan, minutes * PerMinute, 0, voices);
    }

    static string? PlanOf(string token)
    {
        lock (Gate) return Granted.GetValueOrDefault(token)?.Plan;
    }

    /// <summary>The bearer and the codes riding along in X-Also, those with a grant; each draws on its own.</summary>
    static List<string> Holders(HttpRequest request) =>
        new[] { Token(request) }.Concat(request.Headers["X-Also"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .OfType<string>().Distinct().Where(Granted.ContainsKey).ToList();

    /// <summary>Charges <paramref name="chars"/> to the first holder with time left; false when none has
    /// any. <paramref name="left"/> is what all of them hold after it.</summary>
    static bool Spend(HttpRequest request, int chars, out int left)
    {
        lock (Gate)
        {
            var holders = Holders(request);
            left = 0;
            if (holders.FirstOrDefault(t => Granted[t].Used < Granted[t].Limit) is not { } payer) return false;
            Granted[payer] = Granted[payer] with { Used = Math.Min(Granted[payer].Limit, Granted[payer].Used + chars) };
            left = holders.Sum(t => Granted[t].Limit - Granted[t].Used);
            return true;
        }
    }

    static void MapLicence(WebApplication app)
    {
        // The key's plan, and the premium time of the key and its codes together; without a "limit" the
        // app holds no time at all.
        app.MapGet("/api/plan", (HttpRequest request) =>
        {
            lock (Gate)
            {
                var holders = Holders(request).Select(t => Granted[t]).ToList();
                var plan = Token(request) is { } bearer ? PlanOf(bearer) : null;
                var answer = new JsonObject { ["active"] = plan is not null, ["plan"] = plan };
                if (holders.Sum(e => e.Limit) is > 0 and var limit)
                {
                    int used = holders.Sum(e => e.Used);
                    answer["limit"] = limit;
                    answer["used"] = used;
                    answer["perMinute"] = PerMinute;
                    answer["usedUp"] = used >= limit;
                }
                return Results.Json(answer);
            }
        });

        app.MapGet("/api/voices", (HttpRequest request) =>
        {
            lock (Gate) return Results.Json(new { voices = Holders(request).SelectMany(t => Granted[t].Voices).Distinct().ToList() });
        });

        // The billing page is the subscription's, so only a key with a plan has one.
        app.MapPost("/api/billing", (HttpRequest request) =>
            Token(request) is { } key && PlanOf(key) is not null
                ? Results.Json(new { url = $"{request.Scheme}://{request.Host}/billing" })
                : Results.Json(Error("There is no subscription to manage."), statusCode: 404));

        app.MapPost("/api/activate", () => Results.Json(Error("This key isn't one the service sold."), statusCode: 403));
        app.MapPost("/api/trial", () => Results.Json(Error("There are no free minutes for this PC."), statusCode: 403));
        app.MapPost("/api/recover", () => Results.Json(Error("No key or code was sold to that email."), statusCode: 403));

        app.MapPost("/api/usage", (JsonObject body) => Keep(Usage, body, Strings(body, "install", "plan") && body["steps"] is JsonArray));
    }
}
