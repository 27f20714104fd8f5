using System.Text.Json;

namespace Nordaren.Core;

/// <summary>
/// Reading the subscription check's answer, and when to ask again.
/// </summary>
public static class SubscriptionReplies
{
    /// <summary>
    /// How long an answer stands before the subscription is checked again.
    /// </summary>
    public static readonly TimeSpan RecheckAfter = TimeSpan.FromHours(3);

    /// <summary>Reading "<c>active</c>", or Unknown when what came back is not an answer.</summary>
    public static SubscriptionReply Classify(int? statusCode, string? body)
    {
        // Any status other than 200, or a missing body, counts as Unknown and never as Inactive.
        if (statusCode != 200 || body is null) return SubscriptionReply.Unknown;
        try
        {
            using var json = JsonDocument.Parse(body);
            // Only a literal JSON true or false decides the result. A string such as "true", a
            // number or null gives Unknown.
            if (json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("active", out var active))
                return active.ValueKind switch
                {
                    JsonValueKind.True => SubscriptionReply.Active,
                    JsonValueKind.False => SubscriptionReply.Inactive,
                    _ => SubscriptionReply.Unknown,
                };
        }
        catch (JsonException) { }
        return SubscriptionReply.Unknown;
    }

    /// <summary>
    /// How long to wait before asking again after <paramref name="failures"/> failures
    /// in a row: two minutes, doubling each time, up to half an hour.
    /// </summary>
    public static TimeSpan RetryDelay(int failures)
    {
        // Zero or negative failures are treated as one. For example, 1 failure gives 120 s, 4
        // gives 960 s, and 5 or more reach the 1800 s cap.
        var steps = Math.Max(1, failures);
        return TimeSpan.FromSeconds(Math.Min(1800, 120 * Math.Pow(2, steps - 1)));
    }

    /// <summary>Whether a check should be skipped: it is not forced, it was already answered this
    /// launch, and the last check is less than <see cref="RecheckAfter"/> old.</summary>
    public static bool SkipCheck(bool force, bool answeredThisLaunch, DateTime? lastChecked, DateTime now)
        => !force && answeredThisLaunch && lastChecked is { } at && now - at < RecheckAfter;
}
