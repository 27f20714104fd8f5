/*
 * Picks the chat message to start reading from, using the item under the pointer or the first
 * realized frame reaching down to it, then moving forward to the next message or back to the
 * nearest earlier one.
 */
namespace Nordaren.Core;

public static class ChatTranscript
{
    /// <summary>Index of the message to start from, given per-item frames (null = not realized).</summary>
    public static int? StartItem(IReadOnlyList<bool> isMessage, IReadOnlyList<ScreenRect?> frames,
                                 int? pointedItem, ScreenPoint pointer, double reach = 30)
    {
        int n = isMessage.Count;
        if (n == 0 || frames.Count != n) return null;
        int hit;
        if (pointedItem is int p)
        {
            if (p < 0 || p >= n) return null;
            if (isMessage[p]) return p;
            hit = p;
        }
        else
        {
            int itemAtOrBelow = -1;
            for (int i = 0; i < n; i++)
                if (frames[i] is ScreenRect f && f.MaxY >= pointer.Y) { itemAtOrBelow = i; break; }
            // Gives up when no realized frame reaches the pointer's height, or that frame starts
            // more than reach below it.
            if (itemAtOrBelow < 0 || frames[itemAtOrBelow] is not ScreenRect hitFrame ||
                hitFrame.MinY - pointer.Y > reach) return null;
            if (isMessage[itemAtOrBelow]) return itemAtOrBelow;
            hit = itemAtOrBelow;
        }
        for (int i = hit + 1; i < n; i++) if (isMessage[i]) return i;
        // Only the nearest earlier message is tried, and it needs a realized frame ending at most
        // reach above the pointer.
        for (int i = hit - 1; i >= 0; i--)
            if (isMessage[i])
                return frames[i] is ScreenRect f && pointer.Y - f.MaxY <= reach ? i : null;
        return null;
    }
}
