/*
 * Code-behind for the main window's own caption buttons, which send minimize, maximize or restore,
 * and close through SystemCommands.
 */
using System.Windows;

namespace BririRo.App;

public partial class MainWindow : Window
{
    public MainWindow() { InitializeComponent(); }
    private void MinimizeClick(object sender, RoutedEventArgs e) { SystemCommands.MinimizeWindow(this); }
    /// <summary>
    /// One button toggles: it restores when maximized, otherwise it maximizes.
    /// </summary>
    private void MaximizeClick(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
        else SystemCommands.MaximizeWindow(this);
    }
    private void CloseClick(object sender, RoutedEventArgs e) { SystemCommands.CloseWindow(this); }
}
