using System;
using System.Collections.Generic;

namespace Nordaren.Core;

/// <summary>
/// Decides when the pointer box should be hidden and when it may show again.
/// The caller gives it its clock.
/// </summary>
public sealed class MarkTracker
{
    private IReadOnlyList<ScreenRect?>? _baseline;
    private IReadOnlyList<ScreenRect?>? _pending;
    private int _same;
    private readonly int _quietChecks;
    private readonly TimeSpan _afterInput;
    private readonly Func<DateTime> _now;

    public MarkTracker(int quietChecks = 2, TimeSpan afterInput = default, Func<DateTime>? now = null)
    {
        // Fewer than two quiet checks is raised to two, so a reappearing mark has been seen
        // unchanged at least once after the frame that started the quiet run.
        _quietChecks = Math.Max(2, quietChecks);
        _afterInput = afterInput;
        _now = now ?? (() => DateTime.UtcNow);
    }

    public bool Hidden { get; private set; }
    private DateTime _disturbedAt = DateTime.MinValue;

    /// <summary>A fresh start: this signature is the baseline.</summary>
    public void Begin(IReadOnlyList<ScreenRect?> signature)
    {
        _baseline = signature;
        if (Hidden)
        {
            // A session began while we were waiting to show: it restarts, it doesn't inherit.
            _pending = signature;
            _same = 1;
        }
        // Not hidden: a same-writing frame finds itself Same and costs nothing.
    }

    /// <summary>Input reached the writing: hide. The next checks look for quiet, not leaves.</summary>
    public Step Disturbed()
    {
        Hidden = true;
        // Clearing the pending frame makes the next check start a new run at one, so frames before
        // the input never count toward quiet.
        _pending = null;                 // quiet is measured again, wherever it has got to
        _same = 0;
        _disturbedAt = _now();
        return Step.Hide;
    }

    /// <summary>Compares the signature with the last one and says whether to keep, hide or refresh the mark.</summary>
    public Step Check(IReadOnlyList<ScreenRect?> signature)
    {
        if (!Hidden)
        {
            if (Same(signature, _baseline)) return Step.Keep;
            Hidden = true;
            // The changed frame counts as the first of the quiet run, so with two checks one more
            // equal frame can bring the mark back.
            _pending = signature;
            _same = 1;
            return Step.Hide;
        }

        if (Same(signature, _pending))
        {
            _same++;
            // Enough quiet AND enough quiet since the input — whichever is later.
            if (_same >= _quietChecks && _now() - _disturbedAt >= _afterInput)
            {
                Hidden = false;
                // The shown frame becomes the baseline, so later checks compare against what is on
                // screen now.
                _baseline = signature;
                _pending = null;
                _same = 0;
                return Step.Refresh;
            }
        }
        else
        {
            _pending = signature;
            _same = 1;
        }
        return Step.Hide;
    }

    public static bool Same(
        IReadOnlyList<ScreenRect?> a,
        IReadOnlyList<ScreenRect?>? b)
    {
        // A missing list or a different block count is never the same; null entries are compared
        // by the geometry check with a 0.75 tolerance.
        if (b is null || a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
        {
            if (!MarkGeometry.Same(a[i], b[i], 0.75)) return false;
        }
        return true;
    }

    public enum Step
    {
        /// <summary>Let the mark be as it is.</summary>
        Keep,
        /// <summary>Take the mark away for now.</summary>
        Hide,
        /// <summary>Take fresh rectangles and show them.</summary>
        Refresh,
    }
}
