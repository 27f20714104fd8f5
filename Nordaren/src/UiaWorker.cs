using System.Collections.Concurrent;
using Interop.UIAutomationClient;

namespace Nordaren;

/// <summary>
/// A thread of its own with one UI Automation object, running the work handed to it one piece at a time.
/// UI Automation calls wait on the app they ask, so they never run on the UI thread, and an app that stops
/// answering holds up only its own worker.
/// </summary>
internal sealed class UiaWorker : IDisposable
{
    readonly BlockingCollection<Action<IUIAutomation>> _work = new();
    int _pending;

    public UiaWorker(string name) => new Thread(Loop) { Name = name, IsBackground = true }.Start();

    /// <summary>Work is waiting or running.</summary>
    public bool Busy => Volatile.Read(ref _pending) > 0;

    void Loop()
    {
        // Made on this thread, so every call to it comes from the thread that owns it.
        IUIAutomation automation = new CUIAutomation8();
        foreach (var work in _work.GetConsumingEnumerable()) work(automation);
    }

    /// <summary>Runs the work after whatever is already waiting. Its answer or its exception comes back
    /// in the task, which continues off this thread so a caller's continuation never holds it.</summary>
    public Task<T> Run<T>(Func<IUIAutomation, T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Interlocked.Increment(ref _pending);
        _work.Add(automation =>
        {
            try { done.SetResult(work(automation)); }
            catch (Exception e) { done.SetException(e); }
            finally { Interlocked.Decrement(ref _pending); }
        });
        return done.Task;
    }

    /// <summary>The thread ends once the work already handed to it is done.</summary>
    public void Dispose() => _work.CompleteAdding();
}
