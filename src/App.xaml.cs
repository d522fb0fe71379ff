using System.Windows;

namespace rpGUARD;

/// <summary>Opens the main window and holds the brushes that the views look up by key.</summary>
public partial class App : Application
{
}
