/*
 * Declares the dashboard's pages, from Home to Settings, and a private nested generic record in
 * the partial window class.
 */
using System.Windows;
using System.Windows.Controls;
using Nordaren.Core;
using IOPath = System.IO.Path;
using MessageBox = System.Windows.MessageBox;

namespace Nordaren;

public partial class DashboardWindow : Window
{
    private sealed partial record Choice<T>;

    public enum Page { Home, Queue, Voices, Pronunciation, Settings }
}
