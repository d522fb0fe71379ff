using System.Windows;
using System.Windows.Controls;
using rpGUARD.Localization;
using rpGUARD.Views;

namespace rpGUARD;

/// <summary>Navigation between the views, and the buttons that drive the engine.</summary>
public partial class MainWindow : Window
{
    private readonly AppState _state = AppState.Instance;
    private string _view = "Nav_Dashboard";

    public MainWindow()
    {
        InitializeComponent();
        DataContext = Loc.Current;
        VersionValue.Text = typeof(MainWindow).Assembly.GetName().Version?.ToString();
        // The web host holds the process open until it is stopped.
        Closed += (_, _) => _state.Engine.Stop();
        ShowView(_view);
    }

    private void OnNav(object sender, RoutedEventArgs e) => ShowView((string)((Button)sender).Tag);

    /// <summary>Views read the configuration when built, so each visit builds a new one.</summary>
    private void ShowView(string view)
    {
        _view = view;
        AboutPanel.Visibility = view == "Nav_About" ? Visibility.Visible : Visibility.Collapsed;
        ViewHost.Content = view switch
        {
            "Nav_Dashboard" => new DashboardView(),
            "Nav_Listeners" => new ListenersView(),
            "Nav_Upstreams" => new UpstreamsView(),
            "Nav_Routes" => new RoutesView(),
            "Nav_Security" => new SecurityView(),
            "Nav_Ml" => new MlView(),
            "Nav_Logs" => new LogsView(),
            _ => null,
        };
    }

    private void OnStart(object sender, RoutedEventArgs e) => _state.Engine.Start(_state.Config);

    private void OnStop(object sender, RoutedEventArgs e) => _state.Engine.Stop();

    private void OnReload(object sender, RoutedEventArgs e)
    {
        _state.Reload();
        ShowView(_view);
    }

    private void OnLanguage(object sender, RoutedEventArgs e) => Loc.Current.Toggle();
}
