/*
 * Builds a centered error window entirely in code, with no XAML. It shows a fixed heading, the
 * given message wrapped beneath it, and a right-aligned button that closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace BririRo.App.Views;

public sealed class StartupErrorWindow : Window
{
    public StartupErrorWindow(string message)
    {
        Title = "BririRo · 无法启动";
        Width = 520;
        Height = 260;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock { Text = "启动器暂时无法启动", FontSize = 21, Margin = new Thickness(0, 0, 0, 16) });
        // MaxHeight 110 clips a long message instead of letting it push the close button out of
        // the fixed 260-high window.
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxHeight = 110 });
        var close = new Button { Content = "关闭", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        Content = panel;
    }
}
