using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using rpGUARD.Dialogs;
using rpGUARD.Localization;

namespace rpGUARD.Views;

/// <summary>
/// Behavioural-ML section. An empty mode falls back to <c>log</c>.
/// </summary>
public partial class MlView : UserControl
{
    private readonly AppState _state = AppState.Instance;

    public MlView()
    {
        InitializeComponent();
        DataContext = Loc.Current;

        // Ensures the Ml section exists before it is dereferenced below.
        _state.EnsureSections();
        var ml = _state.Config.Ml;
        MlEnabled.IsChecked = ml.Enabled;
        MlMode.Text = ml.Mode;
        MlThreshold.Text = ml.Threshold.ToString(CultureInfo.InvariantCulture);
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var ml = _state.Config.Ml;
        ml.Enabled = MlEnabled.IsChecked == true;
        // Blank or whitespace mode falls back to "log"; any other text is stored trimmed without
        // validation.
        ml.Mode = string.IsNullOrWhiteSpace(MlMode.Text) ? "log" : MlMode.Text.Trim();
        // Invariant culture matches how the constructor formats the value, so "0.75" round-trips in
        // every locale; unparsable text keeps the previous threshold.
        if (double.TryParse(MlThreshold.Text.Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var t))
            ml.Threshold = t;

        _state.Save();
        GuardDialog.Info(Loc.T("Saved"));
    }
}
