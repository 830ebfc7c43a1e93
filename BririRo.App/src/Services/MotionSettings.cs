/*
 * Holds a global reduce-motion switch: assigning UserEnabled raises Changed, and turning it off
 * walks the main window's visual tree to stop motion in the custom animated controls.
 */
using System.Windows;
using BririRo.App.Controls;
using BririRo.App.Helpers;

namespace BririRo.App.Services;

/// <summary>
/// One switch reduces motion for both the user's preference and Windows'
/// Show/Hide Animations setting.
/// </summary>
public static class MotionSettings
{
    private static bool _userEnabled = true;
    public static event EventHandler? Changed;
    /// <summary>
    /// Changed fires on every assignment, even an unchanged value; the tree walk runs only when
    /// switching off while a main window has content.
    /// </summary>
    public static bool UserEnabled { get => _userEnabled; set { _userEnabled = value; Changed?.Invoke(null, EventArgs.Empty); if (!value && Application.Current?.MainWindow?.Content is DependencyObject root) StopVisualMotion(root); } }
    public static bool CanAnimate => UserEnabled && SystemParameters.ClientAreaAnimation;
    private static void StopVisualMotion(DependencyObject root)
    {
        if (root is AnimatedContentControl animated) animated.StopMotion();
        if (root is SmoothProgressBar progress) progress.StopMotion();
        if (root is AnimatedStatusTextBlock status) status.StopMotion();
        // Only the root clears its opacity animation, then sets Opacity to 1 so it isn't left
        // partly faded.
        if (root is UIElement element && root == Application.Current.MainWindow?.Content) { element.BeginAnimation(UIElement.OpacityProperty, null); element.Opacity = 1; }
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++) StopVisualMotion(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
    }
}
