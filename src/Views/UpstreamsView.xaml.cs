/*
 * Lets the user edit the upstream list in the shared configuration held by AppState. A master grid
 * is bound directly to the Upstreams collection, and a detail grid plus two health-check text
 * boxes show the selected entry. Grid edits change the config objects in place, but the
 * health-check boxes are copied back only by CommitHealth. CommitHealth runs before the selection
 * changes and before saving, so typed values reach the upstream they were typed for.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using rpGUARD.Dialogs;
using rpGUARD.Localization;
using rpGUARD.Models;

namespace rpGUARD.Views;

/// <summary>Upstreams: pools of backend servers referenced by name from routes.</summary>
public partial class UpstreamsView : UserControl
{
    private readonly AppState _state = AppState.Instance;
    private Upstream? _current;

    public UpstreamsView()
    {
        InitializeComponent();
        DataContext = Loc.Current;
        Master.ItemsSource = _state.Config.Upstreams;
        Master.Columns[0].Header = Loc.T("Up_Name");
        Detail.Columns[0].Header = Loc.T("Up_Host");
        Detail.Columns[1].Header = Loc.T("Up_Weight");
    }

    private void OnSelect(object sender, SelectionChangedEventArgs e)
    {
        // This must run before _current is replaced; otherwise text typed into the health boxes
        // would be lost or written to the newly selected upstream.
        CommitHealth();
        _current = Master.SelectedItem as Upstream;
        var has = _current is not null;
        Detail.Visibility = DetailButtons.Visibility = HealthPanel.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        Hint.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        if (_current is null) { Detail.ItemsSource = null; return; }
        Detail.ItemsSource = _current.Servers;
        // Selecting an upstream creates its health-check object, so the text boxes always have a
        // target; merely selecting edits the config.
        _current.HealthCheck ??= new HealthCheck();
        HealthPath.Text = _current.HealthCheck.Path;
        HealthInterval.Text = _current.HealthCheck.Interval;
    }

    private void CommitHealth()
    {
        if (_current?.HealthCheck is null) return;
        _current.HealthCheck.Path = HealthPath.Text;
        _current.HealthCheck.Interval = HealthInterval.Text;
    }

    /// <summary>
    /// The default name is the first free "backend-N": routes name upstreams and the engine keys
    /// them by name, so a repeat after a removal would leave one of the two pools unreachable.
    /// </summary>
    private void OnAddUpstream(object sender, RoutedEventArgs e)
    {
        // With backend-1 and backend-3 present, n stops at 2 and the new upstream is named
        // backend-2.
        var n = 1;
        while (_state.Config.Upstreams.Any(u => u.Name == "backend-" + n)) n++;
        _state.Config.Upstreams.Add(new Upstream { Name = "backend-" + n });
    }

    private void OnRemoveUpstream(object sender, RoutedEventArgs e)
    {
        if (Master.SelectedItem is Upstream u) _state.Config.Upstreams.Remove(u);
    }

    private void OnAddServer(object sender, RoutedEventArgs e) =>
        _current?.Servers.Add(new ServerEndpoint { Host = "127.0.0.1:8000", Weight = 1 });

    private void OnRemoveServer(object sender, RoutedEventArgs e)
    {
        if (_current is not null && Detail.SelectedItem is ServerEndpoint s) _current.Servers.Remove(s);
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // The health boxes are not bound, so pending text is copied into the model first or the
        // save would miss it.
        CommitHealth();
        _state.Save();
        GuardDialog.Info(Loc.T("Saved"));
    }
}
