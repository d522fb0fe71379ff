/*
 * Edits host routes and their path rules as a master-detail pair. The master grid shows the
 * config's route list, selecting a route points the detail grid at that route's Paths, and the
 * path buttons act on the route remembered in _current. Edits change the config lists in place,
 * and Save calls AppState.Save.
 */
using System.Windows;
using System.Windows.Controls;
using rpGUARD.Dialogs;
using rpGUARD.Localization;
using rpGUARD.Models;

namespace rpGUARD.Views;

/// <summary>Per-host routing table plus path rules.</summary>
public partial class RoutesView : UserControl
{
    private readonly AppState _state = AppState.Instance;
    /// <summary>
    /// Route selected in the master grid, or null when none is selected; the path add and remove
    /// handlers act on it.
    /// </summary>
    private Route? _current;

    public RoutesView()
    {
        InitializeComponent();
        DataContext = Loc.Current;
        Master.ItemsSource = _state.Config.Routes;

        Master.Columns[0].Header = Loc.T("Route_Host");
        Detail.Columns[0].Header = Loc.T("Route_Path");
        Detail.Columns[1].Header = Loc.T("Route_Upstream");
        Detail.Columns[2].Header = Loc.T("Route_Rate");
    }

    private void OnSelect(object sender, SelectionChangedEventArgs e)
    {
        _current = Master.SelectedItem as Route;
        var has = _current is not null;

        Detail.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        DetailButtons.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        Hint.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        // With no selection, ItemsSource becomes null, which empties the now hidden detail grid.
        Detail.ItemsSource = _current?.Paths;
    }

    private void OnAddRoute(object sender, RoutedEventArgs e) =>
        _state.Config.Routes.Add(new Route { Host = "localhost" });

    private void OnRemoveRoute(object sender, RoutedEventArgs e)
    {
        if (Master.SelectedItem is Route route)
            _state.Config.Routes.Remove(route);
    }

    /// <summary>
    /// Does nothing when no route is selected; a new rule starts with path "/" and an empty
    /// upstream.
    /// </summary>
    private void OnAddPath(object sender, RoutedEventArgs e) =>
        _current?.Paths.Add(new PathRoute { Path = "/", Upstream = "" });

    private void OnRemovePath(object sender, RoutedEventArgs e)
    {
        if (_current is not null && Detail.SelectedItem is PathRoute path)
            _current.Paths.Remove(path);
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        _state.Save();
        GuardDialog.Info(Loc.T("Saved"));
    }
}
