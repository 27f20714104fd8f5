namespace Nordaren.Core;

/// <summary>
/// The subscription check's answer. Unknown is first, so that nothing read means no answer.
/// </summary>
public enum SubscriptionReply
{
    Unknown,
    Active,
    Inactive,
}
