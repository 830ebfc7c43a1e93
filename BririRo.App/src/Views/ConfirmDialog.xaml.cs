/*
 * Modal confirmation dialog that shows the given title, message and accept label, owned by the
 * main window. Setting DialogResult closes it, making ShowDialog return true on accept and false
 * on cancel.
 */
using System.Windows;

namespace BririRo.App.Views;

public partial class ConfirmDialog
{
    public ConfirmDialog(string title, string message, string acceptLabel)
    {
        InitializeComponent();
        Title = title; DialogTitle.Text = title; DialogMessage.Text = message; AcceptButton.Content = acceptLabel;
        Owner = Application.Current.MainWindow;
    }
    private void CancelClick(object sender, RoutedEventArgs e) { DialogResult = false; }
    private void AcceptClick(object sender, RoutedEventArgs e) { DialogResult = true; }
}
