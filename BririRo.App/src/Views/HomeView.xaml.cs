/*
 * Refreshes the home view's community data each time the view loads, if a HomeViewModel is
 * attached.
 */
using System.Windows;
using BririRo.App.ViewModels;

namespace BririRo.App.Views;

public partial class HomeView
{
    public HomeView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire repeatedly; skipping while IsRunning avoids overlapping refreshes.
        if (DataContext is HomeViewModel viewModel && !viewModel.RefreshCommunityCommand.IsRunning)
            viewModel.RefreshCommunityCommand.Execute(null);
    }
}
