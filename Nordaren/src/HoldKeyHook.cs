using System.ComponentModel;
using System.Runtime.InteropServices;
using Nordaren.Core;

namespace Nordaren;

/// <summary>
/// The reading key, held: the key below Esc, F6, or a key of the user's choosing.
/// </summary>
/// <remarks>
/// Esc is read in the hook itself while reading, and always passed on.
/// </remarks>
sealed class HoldKeyHook : IDisposable
{
    public volatile HoldKeyChoice Choice;
    public volatile uint CustomVk;
    public volatile int Mods;
    const int TypingCheckTimeoutMs = 120;
    public const uint KeyBelowEscScanCode = 0x29;
    public const uint VK_F6 = 0x75;
    public volatile bool Enabled = true;
    /// Set while reading: Esc then stops it, and a press of the key with the
    /// right modifiers is taken without asking whether the user is typing.
    public volatile bool ReadingActive;
    /// Injected input is passed by unless this is set.
    internal bool AcceptInjected;

    /// <summary>
    /// Keyboard type 7 selects F6 as the default; any other type uses the key below Esc.
    /// </summary>
    public static HoldKeyChoice DefaultChoice =>
        Native.GetKeyboardType(0) == 7 ? HoldKeyChoice.F6 : HoldKeyChoice.BelowEsc;

    public static string Label(HoldKeyChoice choice, int? customVk = null)
    {
        if (choice == HoldKeyChoice.F6) return "F6";
        if (choice == HoldKeyChoice.Custom && customVk is { } vk)
            return ReadingKeys.Name(vk) ?? Native.KeyName((uint)Native.ScanCodeOf(vk), $"key {vk:X2}");
        var named = Native.KeyName(KeyBelowEscScanCode, "`");
        // A key name longer than two characters is not used as a label; the backtick is shown
        // instead.
        return named.Length is > 0 and <= 2 ? named : "`";
    }

    /// <summary>
    /// True on press and each held repeat, false on release, with the event time in seconds.
    /// </summary>
    public event Action<bool, double /* event time, s */>? Key;
    public event Action? Escape;

    /// <summary>
    /// True while a press was taken as the reading key and not yet released.
    /// </summary>
    public bool IsDown => _claimed;
    readonly UiaWorker _focus;
    readonly Native.LowLevelKeyboardProc _proc;
    Thread? _thread;
    uint _threadId;
    nint _hook;
    volatile bool _claimed;
    bool _passing;
    uint _lastDownTick;

    public HoldKeyHook(UiaWorker focusWorker)
    {
        _focus = focusWorker;
        // The delegate is kept in a field so it is not collected while Windows still holds the
        // hook.
        _proc = HookProc;
    }

    public void Start()
    {
        using var ready = new ManualResetEventSlim();
        Exception? failure = null;
        _thread = new Thread(() =>
        {
            _threadId = Native.GetCurrentThreadId();
            // The hook must be installed on the thread that runs the message loop, because its
            // callbacks arrive through that loop.
            _hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, _proc, Native.GetModuleHandle(null), 0);
            if (_hook == 0) failure = new Win32Exception(Marshal.GetLastWin32Error());
            ready.Set();
            if (_hook == 0) return;
            while (Native.GetMessage(out var msg, 0, 0, 0) > 0)
            {
                Native.TranslateMessage(in msg);
                Native.DispatchMessage(in msg);
            }
            Native.UnhookWindowsHookEx(_hook);
            _hook = 0;
        }) { IsBackground = true, Name = "Nordaren key", Priority = ThreadPriority.Highest };
        _thread.Start();
        // Waits until installing has either worked or failed, so a failure surfaces to the caller
        // of Start.
        ready.Wait();
        if (failure is not null) throw failure;
        Log.Info("hold key hook installed");
    }

    /// <summary>
    /// Reinstall the hook. Windows removes a low-level keyboard hook without a
    /// word when its callback answers too slowly. The thread has to be replaced,
    /// not restarted: its message loop only ends by being asked to.
    /// </summary>
    public void Rearm()
    {
        Stop();
        _claimed = false;
        _passing = false;
        Start();
    }

    public void Stop()
    {
        if (_thread is null) return;
        Native.PostThreadMessage(_threadId, Native.WM_QUIT, 0, 0);
        // Waits up to one second; after that the thread is dropped and its background flag lets
        // the process end.
        _thread.Join(1000);
        _thread = null;
    }

    nint HookProc(int nCode, nint wParam, nint lParam)
    {
        // Negative codes must be passed on untouched.
        if (nCode < 0) return Native.CallNextHookEx(0, nCode, wParam, lParam);
        try
        {
            var kb = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
            var message = (uint)wParam;
            var down = message is Native.WM_KEYDOWN or Native.WM_SYSKEYDOWN;
            var up = message is Native.WM_KEYUP or Native.WM_SYSKEYUP;
            // Injected input is passed on unless this hook asked for it.
            var injected = (kb.flags & Native.LLKHF_INJECTED) != 0;
            if (injected && !AcceptInjected)
                return Native.CallNextHookEx(0, nCode, wParam, lParam);
            // Esc is reported but never swallowed, so the application still receives it.
            if (kb.vkCode == Native.VK_ESCAPE && down && ReadingActive)
                Escape?.Invoke();
            var choice = Choice;
            // Any key other than the one below Esc is treated like F6: it can be taken without
            // asking whether the user is typing.
            var f6 = choice != HoldKeyChoice.BelowEsc;
            var match = choice switch
            {
                HoldKeyChoice.F6 => kb.vkCode == VK_F6,
                HoldKeyChoice.Custom => CustomVk != 0 && kb.vkCode == CustomVk,
                _ => kb.scanCode == KeyBelowEscScanCode
                     && (kb.flags & Native.LLKHF_EXTENDED) == 0,
            };
            if (!match) return Native.CallNextHookEx(0, nCode, wParam, lParam);

            if (down)
            {
                // Auto-repeat while the key is ours: reported as still held, and
                // kept from the app.
                if (_claimed)
                {
                    // A repeat gap over 2500 ms means the key-up was lost, and the press is judged
                    // afresh.
                    if (kb.time - _lastDownTick < 2500)
                    {
                        _lastDownTick = kb.time;
                        Key?.Invoke(true, Native.EventSeconds(kb.time));
                        // Returning 1 keeps the key from the application.
                        return 1;
                    }
                    // No repeat for this long: the key-up was missed.
                    _claimed = false;
                }
                // Auto-repeat of a press that was passed on stays passed on.
                if (_passing && kb.time - _lastDownTick < 2500)
                {
                    _lastDownTick = kb.time;
                    return Native.CallNextHookEx(0, nCode, wParam, lParam);
                }
                _lastDownTick = kb.time;
                var mods = (KeyMods)Mods;
                if (Enabled && IsOurs(f6, mods, (int)kb.vkCode))
                {
                    _claimed = true;
                    _passing = false;
                    Key?.Invoke(true, Native.EventSeconds(kb.time));
                    return 1;
                }
                // Repeats of a key that was let through keep being let through until it is
                // released.
                _passing = true;
                return Native.CallNextHookEx(0, nCode, wParam, lParam);
            }
            else if (up)
            {
                if (_claimed)
                {
                    _claimed = false;
                    Key?.Invoke(false, Native.EventSeconds(kb.time));
                    return 1;
                }
                _passing = false;
            }
        }
        catch (Exception exception)
        {
            Log.Error("key hook", exception);
        }
        return Native.CallNextHookEx(0, nCode, wParam, lParam);
    }

    /// <summary>
    /// Is this press the reading key, or is the user typing with it.
    /// </summary>
    bool IsOurs(bool f6, KeyMods wanted, int vk)
    {
        // The modifiers held must match the chosen ones exactly.
        if (Native.HeldMods() != wanted) return false;
        if (ReadingActive) return true;
        if (f6 || wanted != KeyMods.None)
        {
            // F6–F10 may belong to Japanese input.
            if (!ReadingKeys.LeftToATextBox(vk, wanted, vk >= VK_F6 && vk <= 0x79 && Native.JapaneseInputOn()))
                return true;
        }
        // While the worker is busy with other work, the key types rather than waiting.
        if (_focus.Busy) return false;
        var fg = Native.ForegroundPid();
        var check = _focus.Run(a => Uia.ShouldType(a, fg));
        try
        {
            // An answer that comes late is not waited for: the key types.
            if (!check.Wait(TypingCheckTimeoutMs))
            {
                Log.Info("typing check late: key types");
                return false;
            }
            // A failed check claims the key.
            return !check.Result;
        }
        catch (AggregateException) { return true; }
    }

    public void Dispose() => Stop();
}
