/*
 * Starts a community refresh each time the view loads, when its data context is a
 * CommunityViewModel.
 */
using System.Windows;
using BririRo.App.ViewModels;

namespace BririRo.App.Views;

public partial class CommunityView
{
    public CommunityView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again on re-entry; IsRunning prevents overlapping refreshes.
        if (DataContext is CommunityViewModel viewModel && !viewModel.RefreshCommand.IsRunning)
            viewModel.RefreshCommand.Execute(null);
    }
}
