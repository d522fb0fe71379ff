/*
 * Shows log events as a capped list of coloured text lines. While the view is loaded it subscribes
 * to the shared log's Logged event, hands each event to the UI thread, appends a line, and trims
 * the oldest lines beyond MaxRows.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using rpGUARD.Localization;
using rpGUARD.Telemetry;

namespace rpGUARD.Views;

/// <summary>Live event log.</summary>
public partial class LogsView : UserControl
{
    private const int MaxRows = 500;
    private readonly AppState _state = AppState.Instance;

    public LogsView()
    {
        InitializeComponent();
        DataContext = Loc.Current;

        // Subscribing on Loaded and unsubscribing on Unloaded keeps the shared log from holding
        // this view's handler after it leaves the visual tree.
        Loaded += (_, _) => _state.Log.Logged += OnLogged;
        Unloaded += (_, _) => _state.Log.Logged -= OnLogged;
    }

    private void OnLogged(ProxyEvent ev)
    {
        // Marshal to the UI thread
        Dispatcher.BeginInvoke(new Action(() => Append(ev)));
    }

    private void Append(ProxyEvent ev)
    {
        EmptyHint.Visibility = Visibility.Collapsed;

        var line = new TextBlock
        {
            Text = ev.ToString(),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Margin = new Thickness(0, 1, 0, 1),
            TextWrapping = TextWrapping.Wrap,
            Foreground = ev.Level switch
            {
                LogLevel.Block => (Brush)FindResource("Accent"),
                LogLevel.Warn => (Brush)FindResource("Warn"),
                LogLevel.Error => (Brush)FindResource("Bad"),
                _ => (Brush)FindResource("TextDim")
            }
        };

        LogPanel.Children.Add(line);
        // Removing at index 1 drops the oldest line: after the 501st line there are 502 children,
        // and one removal brings the count back to 501.
        while (LogPanel.Children.Count > MaxRows + 1) // +1 for the empty hint at index 0
            LogPanel.Children.RemoveAt(1);

        Scroll.ScrollToEnd();
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        // Clear also removes the hint, so it is added back to restore the index-0 layout that
        // Append's trimming relies on.
        LogPanel.Children.Clear();
        LogPanel.Children.Add(EmptyHint);
        EmptyHint.Visibility = Visibility.Visible;
    }
}
