using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Nordaren;

/// <summary>
/// Repaints the list without pulling it out from under the speaker.
///
/// Every request for a repaint made before the last one has run is gathered into a single
/// build at background priority, and while speech is starting the build waits until it is
/// under way.
/// </summary>
internal sealed class QuietRefresh
{
    readonly ReadingSession _session;
    readonly Action _refresh;
    readonly DispatcherTimer _later;   // asking again while speech is starting
    readonly Dispatcher _ui;
    /// <summary>
    /// True while a repaint is asked for but not yet run; further asks are merged into it.
    /// </summary>
    bool _owed;
    bool _stopped;   // the window has closed

    public QuietRefresh(Dispatcher ui, ReadingSession session, Action refresh)
    {
        _ui = ui;
        _session = session;
        _refresh = refresh;
        _later = new DispatcherTimer(DispatcherPriority.Background, ui) { Interval = TimeSpan.FromMilliseconds(100) };
        // Stopped before Run so the timer fires once per wait; Run restarts it if speech is still
        // starting.
        _later.Tick += (_, _) => { _later.Stop(); Run(); };
    }

    /// <summary>Many questioners may ask at once. One build serves them all.</summary>
    public void Ask()
    {
        if (_owed) return;
        _owed = true;
        // Background priority lets speech and input work run first.
        _ui.BeginInvoke(new Action(Run), DispatcherPriority.Background);
    }

    void Run()
    {
        // Guards against a queued call arriving after the timer already served the request, or
        // after the window closed.
        if (!_owed || _stopped) return;
        // Polls every 100 ms until the session stops starting; the request stays owed meanwhile.
        if (_session.Starting) { _later.Start(); return; }   // speech is on its way: repaint once it is under way
        _owed = false;
        _refresh();
    }

    /// <summary>The window has closed, so a repaint waiting on the timer is not wanted any more.</summary>
    public void Stop()
    {
        // Left owed, so later Ask calls are ignored after this.
        _owed = true;
        _stopped = true;
        _later.Stop();
    }
}
