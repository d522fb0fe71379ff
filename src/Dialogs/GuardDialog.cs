namespace rpGUARD.Dialogs;

using System.Windows;
using rpGUARD.Localization;

/// <summary>The app's message box, titled with the product name.</summary>
public static class GuardDialog
{
    public static void Info(string message) =>
        MessageBox.Show(message, Loc.T("App_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
}
