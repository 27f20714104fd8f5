using System.Collections.Generic;
using System.Linq;

namespace Nordaren.Core;

/// <summary>Pair a previous picture's lines with a new one's by text, under the offset most of
/// the unambiguous pairs agree on.</summary>
public static class PictureMatch
{
    /// <summary>One line: its text and rect.</summary>
    public sealed record Line(string Text, ScreenRect Rect);

    /// <summary>The text of a line with its whitespace runs (spaces, tabs, non-breaking spaces)
    /// collapsed to single spaces and trimmed.</summary>
    public static string Key(string s) => string.Join(" ", s.Split([' ', '\t', '\u00A0'], StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Pair every old line with its counterpart on the new picture (null where there is
    /// none) and return the offset between them. The offset is voted on by lines whose
    /// <see cref="Key"/> is at least 8 characters long and occurs exactly once on each side; the
    /// largest cluster within <paramref name="slack"/> must hold at least 70% of the votes, or
    /// there is no result.</summary>
    public static (int?[] Pairs, double OffsetX, double OffsetY)? Place(IReadOnlyList<Line> old, IReadOnlyList<Line> now, double slack = 10)
    {
        if (old.Count == 0 || now.Count == 0) return null;
        var newBy = new Dictionary<string, List<int>>();
        for (int i = 0; i < now.Count; i++)
        {
            string key = Key(now[i].Text);
            // This maps each new key to all of its indices in order, so duplicate lines can still
            // be paired, first come first served.
            if (!newBy.TryGetValue(key, out var list)) newBy[key] = list = [];
            list.Add(i);
        }
        var oldCounts = new Dictionary<string, int>();
        foreach (var l in old) oldCounts[Key(l.Text)] = oldCounts.GetValueOrDefault(Key(l.Text)) + 1;

        // Vote on the offset over the unambiguous pairs only: a line that still has a
        // twin on the other side pairs once elected, but it cannot elect.
        var votes = new List<(double x, double y)>();
        foreach (var l in old)
        {
            string k = Key(l.Text);
            // A vote comes only from a key of at least 8 characters that appears exactly once on
            // each side. Short or repeated lines would add votes for the wrong offset.
            if (k.Length >= 8 && oldCounts[k] == 1 && newBy.TryGetValue(k, out var cands) && cands.Count == 1)
                votes.Add((now[cands[0]].Rect.MinX - l.Rect.MinX, now[cands[0]].Rect.MinY - l.Rect.MinY));
        }
        if (votes.Count == 0) return null;
        var best = (Off: (X: 0d, Y: 0d), Count: 0);
        foreach (var v in votes)
        {
            // Each vote is tried as a cluster centre. Ties keep the earliest cluster, because the
            // comparison uses a strict greater-than.
            var peers = votes.Where(o => Math.Abs(o.x - v.x) <= slack && Math.Abs(o.y - v.y) <= slack).ToList();
            if (peers.Count > best.Count)
            {
                var xs = peers.Select(o => o.x).Order().ToList();
                var ys = peers.Select(o => o.y).Order().ToList();
                // The offset is the upper median of each axis within the cluster, taken separately
                // for x and y.
                best = ((xs[xs.Count / 2], ys[ys.Count / 2]), peers.Count);
            }
        }
        // Only accept an offset that at least 70% of the votes agree on.
        if (best.Count * 10 < votes.Count * 7) return null;
        var pairs = new int?[old.Count];
        var taken = new HashSet<int>();
        for (int oi = 0; oi < old.Count; oi++)
        {
            var o = old[oi];
            // The tolerance is at least 2 * slack, and grows for tall lines. A 60-point line with
            // the default slack gets max(20, 30) = 30.
            double tol = Math.Max(2 * slack, 0.5 * o.Rect.Height);
            if (!newBy.TryGetValue(Key(o.Text), out var cands)) continue;
            foreach (var c in cands)
            {
                // Each new line can pair with at most one old line. Old lines claim matches in
                // their own order.
                if (taken.Contains(c)) continue;
                if (Math.Abs(now[c].Rect.MinX - o.Rect.MinX - best.Off.X) > tol
                    || Math.Abs(now[c].Rect.MinY - o.Rect.MinY - best.Off.Y) > tol) continue;
                pairs[oi] = c; taken.Add(c);
                break;
            }
        }
        return (pairs, best.Off.X, best.Off.Y);
    }
}
