using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;
using Nordaren.Core;
using Key = System.Windows.Input.Key;
using WpfClipboard = System.Windows.Clipboard;

namespace Nordaren;

public partial class DashboardWindow : Window
{
    private static Choice<string>[] ShortcutChoices(HotkeyCombo[] presets)
    {
        // The null-valued "None" entry always sits at index 0, which is the entry SelectChoice
        // falls back to when no value matches.
        return new List<Choice<string>> { new Choice<string>(null, "None") }.Concat(System.Linq.Enumerable.Select(presets, (HotkeyCombo p) => new Choice<string>(p.Label, p.Label))).ToArray();
    }

    /// <summary>
    /// CTRL with a number key opens the matching sidebar page, CTRL+1 through CTRL+5.
    /// </summary>
    private void PageShortcut_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Exact comparison, so Ctrl+Shift or Ctrl+Alt with a digit is ignored and passes through.
        if (System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Control)
        {
            return;
        }
        System.Nullable<Page> target;
        // Only the main-row digit keys are mapped; numpad digits fall to the default branch and
        // are not handled.
        switch (e.Key)
        {
            case Key.D1:
                target = new System.Nullable<Page>(Page.Home);
                break;
            case Key.D2:
                target = new System.Nullable<Page>(Page.Queue);
                break;
            case Key.D3:
                target = new System.Nullable<Page>(Page.Voices);
                break;
            case Key.D4:
                target = new System.Nullable<Page>(Page.Pronunciation);
                break;
            case Key.D5:
                target = new System.Nullable<Page>(Page.Settings);
                break;
            default:
                target = null;
                break;
        }
        // Handled is set only when a page was chosen, so other Ctrl combinations still reach other
        // handlers.
        if (target.HasValue)
        {
            ShowPage(target.GetValueOrDefault());
            e.Handled = true;
        }
    }

    /// <summary>Visible while the radio button is checked, collapsed otherwise.</summary>
    internal static Visibility VisibleWhenChecked(RadioButton radio)
    {
        // An indeterminate (null) check state counts as unchecked and collapses.
        return !radio.IsChecked.GetValueOrDefault() ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Selects the choice whose value matches <paramref name="label"/>, or the first choice when none does.</summary>
    internal static void SelectChoice(ComboBox box, string label)
    {
        box.SelectedItem = System.Linq.Enumerable.FirstOrDefault(box.Items.Cast<Choice<string>>(), (Choice<string> c) => c.Value == label) ?? box.Items[0];
    }

    /// <summary>The selected choice's value, or null when nothing is selected.</summary>
    internal static string SelectedChoice(ComboBox box)
    {
        // Returns null both when nothing is selected and when "None" is selected, since its value
        // is null.
        return (box.SelectedItem as Choice<string>)?.Value;
    }

    /// <summary>
    /// One entry in the voice lists; ToString() is what the menu shows. Premium voices are
    /// marked as such, others show their detail line when they have one.
    /// </summary>
    private sealed record VoiceItem(string Id, string Name, string Detail, bool Premium = false)
    {
        public override string ToString()
        {
            // Premium takes precedence, so a premium voice never shows its detail line.
            if (Premium)
            {
                return Name + " (Premium)";
            }
            // Detail must not be null here; an empty string just shows the plain name.
            if (Detail.Length > 0)
            {
                return Name + " · " + Detail;
            }
            return Name;
        }

        /// <summary>Whether the detail names this language, as "English (United States)".</summary>
        public bool HasLanguage(string language) => Detail == language;
    }

    // One record is one option in a ComboBox; ToString() gives the box the text to show.
    private sealed partial record Choice<T>(T Value, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }
}
