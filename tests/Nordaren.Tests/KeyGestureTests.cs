using Nordaren.Core;

namespace Nordaren.Tests;

public class KeyGestureTests
{
    // Begin gated is G, ungated B; any other action is its initial: OpenGate, Stop, HoldForSecondTap, ContinueLatched.
    private static string Says(GestureAction[] actions) => string.Concat(actions.Select(a =>
        a.Kind == GestureActionKind.Begin ? (a.Gated ? "G" : "B") : a.Kind.ToString()[..1]));

    // Each step is "down|up|timer|expire|ended@time [reading]=actions".
    [Theory]
    // A key repeat is ignored; a down 2.5 s after the last event is a fresh press after a lost key-up.
    [InlineData(false, "down@0=G;down@0.03=;down@2=;down@4.6=G")]
    [InlineData(false, "down@0=G;timer@0.2=;timer@0.246=O;down@3 reading=S;up@3.1=;timer@3.4=")]
    // A double tap latches; the next press stops and its key-up is swallowed.
    [InlineData(false, "down@0=G;up@0.1=S;down@0.3=B;timer@0.6=;up@0.7=;down@2 reading=S;up@2.1=")]
    // A second press after the window, or after a long hold, is a plain press.
    [InlineData(false, "down@0=G;up@0.1=S;down@0.5=G")]
    [InlineData(false, "down@0=G;up@0.4=S;down@0.5=G")]
    // Instant start: a tap waits for a second tap, which latches; else the window stops reading.
    [InlineData(true, "down@0=B;up@0.1=H;down@0.3 reading=C;up@0.4=;expire@1=;down@2 reading=S")]
    [InlineData(true, "down@0=B;up@0.1=H;expire@0.3=;expire@0.45=S")]
    [InlineData(true, "down@0=B;up@0.1=H;ended@0.2=;down@0.3=B")]
    [InlineData(true, "down@0=B;up@1=S;expire@2=")]
    public void GestureSteps(bool instant, string script)
    {
        var g = new HoldTapGesture(instantStart: instant);
        foreach (var step in script.Split(';'))
        {
            var (call, want) = (step.Split('=')[0].Split(' '), step.Split('=')[1]);
            var (verb, at) = (call[0].Split('@')[0], double.Parse(call[0].Split('@')[1], System.Globalization.CultureInfo.InvariantCulture));
            var got = verb switch
            {
                "down" => g.KeyDown(at, call.Length > 1),
                "up" => g.KeyUp(at),
                "timer" => g.HoldTimerFired(at),
                "expire" => g.SecondTapWindowExpired(at),
                _ => Ended(g),
            };
            Assert.True(want == Says(got), $"{step} gave {Says(got)}");
        }
    }

    private static GestureAction[] Ended(HoldTapGesture g) { g.ReadingEnded(); return []; }

    // Each refusal by its first words.
    [Theory]
    [InlineData(0x77, KeyMods.None, false, null)]                // F8
    [InlineData(0xC0, KeyMods.None, true, null)]                 // the key below Esc, by scan code
    [InlineData('R', KeyMods.Ctrl | KeyMods.Alt, false, null)]
    [InlineData(0x1B, KeyMods.Ctrl, false, "Esc stops")]
    [InlineData(0xA2, KeyMods.None, false, "Shift, Ctrl")]
    [InlineData(9, KeyMods.Alt, false, "Windows uses")]
    [InlineData(46, KeyMods.Ctrl | KeyMods.Alt, false, "Windows uses")]
    [InlineData('E', KeyMods.Win, false, "Windows uses")]
    [InlineData('A', KeyMods.Shift, false, "With only Shift")]
    [InlineData(8, KeyMods.None, false, "On its own")]
    [InlineData(0x0C, KeyMods.None, false, "That key can’t")]
    public void ReadingKeyRefusals(int vk, KeyMods mods, bool belowEsc, string? refusal)
        => Assert.Equal(refusal, ReadingKeys.Refusal(vk, mods, belowEsc)?[..(refusal?.Length ?? 0)]);

    [Theory]
    [InlineData(KeyMods.Ctrl | KeyMods.Win, "Letting go of the Windows key")]
    [InlineData(KeyMods.Alt | KeyMods.Shift, "Letting go of Alt")]
    [InlineData(KeyMods.Ctrl | KeyMods.Alt, null)]
    public void WindowsActsOnRelease(KeyMods mods, string? refusal)
        => Assert.Equal(refusal, ReadingKeys.WindowsRefusal(mods)?[..(refusal?.Length ?? 0)]);

    [Theory]
    [InlineData(0x25, KeyMods.Ctrl, false, true)]   // Ctrl + Left moves by word
    [InlineData(0x25, KeyMods.None, false, false)]
    [InlineData(0x76, KeyMods.None, true, true)]    // F7 converts in Japanese input
    [InlineData(0x76, KeyMods.Shift, true, false)]
    [InlineData(0x7A, KeyMods.None, true, false)]   // F11 is not among F6 to F10
    public void LeftToTextBox(int vk, KeyMods mods, bool japanese, bool left)
        => Assert.Equal(left, ReadingKeys.LeftToATextBox(vk, mods, japanese));

    [Fact]
    public void KeyLabels()
    {
        Assert.Equal("Windows + Ctrl + Alt + Shift + F24", ReadingKeys.Label(KeyMods.Shift | KeyMods.Alt | KeyMods.Ctrl | KeyMods.Win, ReadingKeys.Name(0x87)!));
        Assert.Equal(new[] { "Num 5", "Menu key", null }, new[] { 101, 0x5D, 0x0C }.Select(ReadingKeys.Name));
    }

    [Theory]
    [InlineData(1, false, "picked", true, false, null, false, SelectionOutcome.UseCursor)]      // another process
    [InlineData(7, true, null, true, false, null, false, SelectionOutcome.RefusePassword)]
    [InlineData(7, true, null, false, false, null, false, SelectionOutcome.UseCursor)]
    [InlineData(7, false, "whole box", true, true, 9, false, SelectionOutcome.UseCursor)]      // focus selected it
    [InlineData(7, false, "whole box", true, true, 9, true, SelectionOutcome.ReadSelection)]  // pointer on it
    [InlineData(7, false, "part", true, true, 9, false, SelectionOutcome.ReadSelection)]
    [InlineData(7, false, null, true, false, null, false, SelectionOutcome.RefuseUnreadable)]
    [InlineData(7, false, "  ", true, false, null, false, SelectionOutcome.UseCursor)]
    public void SelectionOrPointer(int? focusedPid, bool password, string? text, bool hasSelection,
        bool singleLine, int? fieldLength, bool pointerOver, SelectionOutcome outcome)
    {
        var decision = SelectionPolicy.Decide(new SelectionObservation
        {
            ForegroundPid = 7, FocusedPid = focusedPid, IsPassword = password, SelectedText = text,
            HasSelection = hasSelection, IsSingleLineField = singleLine, FieldValueLength = fieldLength,
            PointerOverFocused = pointerOver,
        });
        Assert.Equal(outcome, decision.Outcome);
        Assert.Equal(outcome == SelectionOutcome.ReadSelection ? text : null, decision.Text);
    }

    [Theory]
    [InlineData("KeePassXC", null, true)]
    [InlineData("notepad", "Notepad", true)]
    [InlineData("notepad", "word", false)]
    [InlineData(null, "", false)]
    public void NeverReadList(string? process, string? mine, bool excluded)
        => Assert.Equal(excluded, ExclusionPolicy.IsExcluded(process, mine is null ? null : [mine]));

    // Five items 40 high from y 0; items 1 and 3 are messages.
    [Theory]
    [InlineData(3, 0, 3)]          // a pointed message
    [InlineData(2, 0, 3)]          // a pointed non-message: the next message
    [InlineData(4, 180, 3)]        // nothing after: message 3, which ends 20 above
    [InlineData(4, 195, null)]     // ends 35 above: out of reach
    [InlineData(null, 50, 1)]      // no pointed item: the item under the pointer
    [InlineData(null, 95, 3)]
    [InlineData(null, 500, null)]  // below every item
    [InlineData(null, -50, null)]  // 50 above the first item
    public void ChatStart(int? pointed, double y, int? start)
    {
        bool[] isMessage = [false, true, false, true, false];
        ScreenRect?[] frames = [.. Enumerable.Range(0, 5).Select(i => (ScreenRect?)new ScreenRect(0, 40 * i, 300, 40))];
        Assert.Equal(start, ChatTranscript.StartItem(isMessage, frames, pointed, new ScreenPoint(10, y)));
    }
}
