/*
 * Keeps a running count of WPF validation errors and lets saving happen only while that count is
 * zero.
 */
using System.Windows;
using System.Windows.Controls;

namespace BririRo.App.Views;

public partial class SettingsView : UserControl
{
    private int _validationErrors;
    public SettingsView()
    {
        InitializeComponent();
    }

    private void OnValidationError(object sender, ValidationErrorEventArgs e)
    {
        // Added adds one and Removed subtracts one, clamped at zero, so a stray Removed at 0 stays
        // 0.
        _validationErrors = Math.Max(0, _validationErrors + (e.Action == ValidationErrorEventAction.Added ? 1 : -1));
        SaveSettingsButton.IsEnabled = _validationErrors == 0;
        ValidationHint.Visibility = _validationErrors == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}
