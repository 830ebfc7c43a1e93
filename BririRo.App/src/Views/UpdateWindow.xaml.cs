/*
 * Closing this window shuts the whole application down whenever its main window is visible.
 */
using BririRo.App.ViewModels;
using System.Windows;

namespace BririRo.App.Views;

public partial class UpdateWindow : Window
{
    public UpdateWindow()
    {
        InitializeComponent();
        Closed += (_, _) =>
        {
            if (Application.Current is App app && app.MainWindow?.IsVisible is true)
            {
                // BeginInvoke queues the shutdown so it runs after this Closed handler returns.
                app.Dispatcher.BeginInvoke(() => app.Shutdown());
            }
        };
    }
}
