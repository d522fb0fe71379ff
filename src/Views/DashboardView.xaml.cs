/*
 * Shows a live snapshot of the shared engine, refreshed once per second. A dispatcher timer starts
 * when the control loads and stops when it unloads, and on each tick Refresh copies the engine
 * state and metrics into the status and counter fields. It then rebuilds the backend and
 * block-reason lists from scratch. The data context is the current localization object, while the
 * status strings come from Loc.T lookups.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using rpGUARD.Localization;
namespace rpGUARD.Views;
public partial class DashboardView : UserControl
{
    private readonly AppState _state = AppState.Instance;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    public DashboardView()
    {
        InitializeComponent();
        DataContext = Loc.Current;
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
        _timer.Tick += (_, _) => Refresh();
        // Refresh runs once right away on load so values appear without waiting a full second;
        // stopping on Unloaded halts updates while the view is off-screen.
        Loaded += (_, _) => { Refresh(); _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();
    }
    private void Refresh()
    {
        var engine = _state.Engine;
        var m = engine.Metrics;
        StatusValue.Text = engine.State switch
        {
            Engine.EngineState.Running => Loc.T("State_Running"),
            Engine.EngineState.Faulted => Loc.T("State_Faulted"),
            _ => Loc.T("State_Stopped"),
        };
        StatusValue.Foreground = engine.State switch
        {
            Engine.EngineState.Running => (Brush)FindResource("Good"),
            Engine.EngineState.Faulted => (Brush)FindResource("Bad"),
            _ => (Brush)FindResource("TextDim"),
        };
        // Uptime appears only when a start time exists and the engine is Running; a faulted or
        // stopped engine shows a dash.
        UptimeValue.Text = m.StartedAtUtc is { } start && engine.State == Engine.EngineState.Running
            ? FormatSpan(DateTime.UtcNow - start) : "-";
        RpsValue.Text = m.RequestsPerSecond.ToString("0.0");
        TotalValue.Text = m.TotalRequests.ToString("N0");
        ForwardedValue.Text = m.Forwarded.ToString("N0");
        BlockedValue.Text = m.Blocked.ToString("N0");

        BuildBackends();
        BuildBlocks();
    }

    private void BuildBackends()
    {
        // The list is cleared and rebuilt on every tick, so rows carry no state between refreshes.
        BackendList.Items.Clear();
        int count = 0;
        foreach (var pool in _state.Engine.Upstreams)
        {
            foreach (var b in pool.Value.Backends)
            {
                // count totals the backends across every pool; when it stays zero, the NoBackends
                // placeholder is shown instead.
                count++;
                // Each row is a three-column grid: a fixed 14-unit column for the health dot, the
                // name stretched, and the stats sized to fit.
                var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = 9, Height = 9, VerticalAlignment = VerticalAlignment.Center,
                    Fill = b.Healthy ? (Brush)FindResource("Good") : (Brush)FindResource("Bad")
                };
                Grid.SetColumn(dot, 0);
                var name = new TextBlock { Text = $"{b.Host}  ({pool.Key}, w={b.Weight})", VerticalAlignment = VerticalAlignment.Center, FontSize = 13 };
                Grid.SetColumn(name, 1);
                var stats = new TextBlock
                {
                    Text = $"active {b.ActiveConnections} · served {b.TotalServed} · fail {b.Failures}",
                    Foreground = (Brush)FindResource("TextDim"), FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(stats, 2);
                grid.Children.Add(dot); grid.Children.Add(name); grid.Children.Add(stats);
                BackendList.Items.Add(grid);
            }
        }
        NoBackends.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    private void BuildBlocks()
    {
        BlocksList.Items.Clear();
        // The array order sets the display order, and reasons not listed here are never shown.
        string[] reasons = { "ddos-jail", "conn-limit", "memory-shed", "geo", "rate-limit", "rate-limit-path", "waf", "ml", "honeypot" };
        var m = _state.Engine.Metrics;
        foreach (var r in reasons)
        {
            long count = m.BlocksFor(r);
            if (count == 0) continue;       // hide reasons not in use
            BlocksList.Items.Add(new TextBlock { Text = $"{r}: {count:N0}", FontSize = 13, Margin = new Thickness(0, 2, 0, 2) });
        }
    }

    private static string FormatSpan(TimeSpan t)
    {
        // Hours come from TotalHours, so longer spans keep counting hours, e.g. 1 day 2h 5m 3s
        // gives "26h 5m 3s"; 90 seconds gives "1m 30s".
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes}m {t.Seconds}s";
        if (t.TotalMinutes >= 1) return $"{t.Minutes}m {t.Seconds}s";
        return $"{t.Seconds}s";
    }
}
