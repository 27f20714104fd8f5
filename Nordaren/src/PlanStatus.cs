namespace Nordaren;

/// <summary>
/// The premium plan: none, a subscription that is paid, or one that has lapsed.
/// </summary>
internal enum PlanStatus
{
    Free,
    Subscribed,
    Lapsed,
}
