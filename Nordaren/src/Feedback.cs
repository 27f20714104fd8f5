/*
 * Builds feedback and review payloads from what the user entered, posts them as JSON to the
 * service, and exchanges pronunciation fixes with it. ReportBody and ReviewBody trim and cap each
 * text field, then SendAsync or SendReviewAsync posts the result and returns null on a success
 * status or a message for the user, so the caller only decides what to show. Suggest posts one
 * accepted rule in the background and ignores network failures, while SharedAsync downloads and
 * parses the shared list. Every request goes through the client and base address held by Net.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Nordaren.Core;

namespace Nordaren;

/// <summary>What‑did‑you‑say, and the shared dictionary of replacements readers have accepted.</summary>
internal static class Feedback
{
    static string Service => Net.Service;

    /// <summary>
    /// The declaration order is the order the feedback window lists the choices, because it walks
    /// Enum.GetValues.
    /// </summary>
    public enum Problem { NothingRead, ReadInterface, SkippedText, WrongStart, ReadPastHighlight,
                          Mispronounced, Voice, TooSlow, Idea, Other }

    /// <summary>
    /// The discard arm covers Other and any value cast from an undefined number, so every input
    /// gets a code.
    /// </summary>
    public static string Code(Problem p) => p switch
    {
        Problem.NothingRead => "nothing-read",
        Problem.ReadInterface => "read-interface",
        Problem.SkippedText => "skipped-text",
        Problem.WrongStart => "wrong-start",
        Problem.ReadPastHighlight => "read-past-highlight",
        Problem.Mispronounced => "mispronounced",
        Problem.Voice => "voice",
        Problem.TooSlow => "too-slow",
        Problem.Idea => "idea",
        _ => "other"
    };

    /// <summary>
    /// Same fallback as Code: anything unmatched is labelled as something else.
    /// </summary>
    public static string Label(Problem p) => p switch
    {
        Problem.NothingRead => "It didn’t read anything",
        Problem.ReadInterface => "It read menus, buttons or ads",
        Problem.SkippedText => "It skipped some of the text",
        Problem.WrongStart => "It started in the wrong place",
        Problem.ReadPastHighlight => "It read more than my highlight",
        Problem.Mispronounced => "It said a word wrong",
        Problem.Voice => "Something about the voice",
        Problem.TooSlow => "It took too long to start",
        Problem.Idea => "An idea, or something I wish it did",
        _ => "Something else"
    };

    /// <summary>These are about something read, so they need the last reading and offer to include it.</summary>
    public static bool NeedsReading(Problem p) => p is not (Problem.Voice or Problem.Idea or Problem.Other);

    static HttpClient Http => Net.Http;

    /// <summary>What would be sent with a report.</summary>
    public static Dictionary<string, string?> ReportBody(string install, LastReading? reading, Problem problem, string note, bool includeSentence, string email)
    {
        // Without a reading, app and mode fall back to "Nordaren" and "feedback" and origin to an
        // empty string, so every key is always present.
        var body = new Dictionary<string, string?>
        {
            ["install"] = install,
            ["source"] = "windows",
            ["app"] = reading?.AppName ?? "Nordaren",
            ["problem"] = Code(problem),
            ["mode"] = reading?.Mode ?? "feedback",
            ["origin"] = reading?.Origin ?? "",
            ["version"] = DashboardWindow.Version
        };
        // A blank or whitespace-only note leaves out the "note" key, and a longer one is cut to
        // its first 1000 characters, so a 1500-character note sends 1000.
        var text = note.Trim();
        if (text.Length > 0) body["note"] = text.Length > 1000 ? text[..1000] : text;
        // The sentence goes only when the caller asks for it and the reading has one, capped at
        // 400 characters.
        if (includeSentence && reading?.FirstSentence is { } s) body["sentence"] = s.Length > 400 ? s[..400] : s;
        var address = email.Trim();
        // Any trimmed text containing '@' counts as an address, so "a@" is sent too, capped at 254
        // characters; without '@' the key is absent.
        if (address.Contains('@')) body["email"] = address.Length > 254 ? address[..254] : address;
        return body;
    }

    /// <summary>Returns an error to show, or null once the report has been accepted.</summary>
    public static async Task<string?> SendAsync(Dictionary<string, string?> body)
    {
        // Only network failures and timeouts or cancellations become a message; any other
        // exception reaches the caller.
        try
        {
            using var response = await Http.PostAsJsonAsync(Service + "/api/report", body);
            Log.Info($"feedback: report sent (HTTP {(int)response.StatusCode})");
            // A 429 status gets its own message, and every other non-success status gets the
            // generic one.
            return response.IsSuccessStatusCode ? null
                : response.StatusCode == System.Net.HttpStatusCode.TooManyRequests ? "That's a lot of reports today. Try again tomorrow."
                : "The report wasn't accepted.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { return "Couldn't reach the server. Try again later."; }
    }

    public static Dictionary<string, object?> ReviewBody(string install, int stars, string text, string name, bool show)
    {
        // Unlike ReportBody, empty text and name are still sent, as empty strings.
        var t = text.Trim();
        var n = name.Trim();
        return new Dictionary<string, object?>
        {
            ["install"] = install,
            ["source"] = "windows",
            ["stars"] = Math.Clamp(stars, 1, 5),
            ["version"] = DashboardWindow.Version,
            ["show"] = show,
            ["text"] = t.Length > 600 ? t[..600] : t,
            ["name"] = n.Length > 30 ? n[..30] : n
        };
    }

    /// <summary>
    /// Follows the same pattern as SendAsync, with review wording in the messages.
    /// </summary>
    public static async Task<string?> SendReviewAsync(Dictionary<string, object?> body)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(Service + "/api/reviews", body);
            Log.Info($"feedback: review sent (HTTP {(int)response.StatusCode})");
            return response.IsSuccessStatusCode ? null
                : response.StatusCode == System.Net.HttpStatusCode.TooManyRequests ? "That's a lot for one day. Try again tomorrow."
                : "The review wasn't accepted.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { return "Couldn't reach the server. Try again later."; }
    }

    /// <summary>Sending a fix someone accepted. Best effort; nothing waits on it.</summary>
    public static void Suggest(string install, PronunciationRule rule) => _ = Task.Run(async () =>
    {
        // The task is discarded, so callers return at once; the response status is not examined,
        // and the log line follows any completed request.
        try
        {
            using var response = await Http.PostAsJsonAsync(Service + "/api/pronunciations", new
            {
                install,
                word = rule.Word,
                sayAs = rule.SayAs
            });
            Log.Info("feedback: shared a pronunciation fix");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    });

    /// <summary>The dictionary readers have accepted, or null if the server cannot be reached.</summary>
    public static async Task<List<PronunciationRule>?> SharedAsync()
    {
        try
        {
            // A missing "rules", "word" or "sayAs" property throws KeyNotFoundException, and a
            // wrong JSON kind throws InvalidOperationException; both are caught below and yield
            // null.
            using var document = JsonDocument.Parse(await Http.GetStringAsync(Service + "/api/pronunciations"));
            // A JSON null becomes an empty string and is then dropped, and the 5000 cap counts
            // only rules that survived the filter.
            var rules = document.RootElement.GetProperty("rules").EnumerateArray()
                .Select(r => new PronunciationRule(r.GetProperty("word").GetString() ?? "", r.GetProperty("sayAs").GetString() ?? ""))
                .Where(r => r.Word.Length > 0 && r.SayAs.Length > 0)
                .Take(5000)
                .ToList();
            Log.Info($"feedback: {rules.Count} shared pronunciation fixes");
            return rules;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
        { return null; }
    }
}
