/*
 * Lets the user edit the listener list held in the shared AppState config. The grid is bound
 * directly to that list, so adds, removes and in-grid edits change the config in memory, and only
 * the Save button calls AppState.Save.
 */
using System.Windows;
using System.Windows.Controls;
using rpGUARD.Dialogs;
using rpGUARD.Localization;
using rpGUARD.Models;

namespace rpGUARD.Views;

/// <summary>Listeners: the ports rpGUARD listens on (plain HTTP and TLS).</summary>
public partial class ListenersView : UserControl
{
    private readonly AppState _state = AppState.Instance;

    public ListenersView()
    {
        InitializeComponent();
        DataContext = Loc.Current;
        Grid.ItemsSource = _state.Config.Listen;

        // Column headers are set by index, so they depend on the column order declared in the
        // XAML.
        Grid.Columns[0].Header = Loc.T("Listen_Port");
        Grid.Columns[1].Header = Loc.T("Listen_Tls");
        Grid.Columns[2].Header = Loc.T("Listen_Cert");
        Grid.Columns[3].Header = Loc.T("Listen_Key");
        Grid.Columns[4].Header = Loc.T("Listen_Redirect");
    }

    private void OnAdd(object sender, RoutedEventArgs e) =>
        _state.Config.Listen.Add(new ListenConfig { Port = 8081 });

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is ListenConfig selected)
            _state.Config.Listen.Remove(selected);
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        _state.Save();
        GuardDialog.Info(Loc.T("Saved"));
    }
}
