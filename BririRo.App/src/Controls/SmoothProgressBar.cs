using System.Windows.Controls;
using System.Windows.Media.Animation;
using BririRo.App.Services;

namespace BririRo.App.Controls;

/// <summary>Glides from the shown value to each new Value while motion is allowed.</summary>
public class SmoothProgressBar : ProgressBar
{
    private DoubleAnimation? _glide;

    protected override void OnValueChanged(double oldValue, double newValue)
    {
        base.OnValueChanged(oldValue, newValue);
        // Steps of a running glide pass through; only a new value outside one starts a glide.
        if (_glide is not null || !MotionSettings.CanAnimate || IsIndeterminate) return;
        var glide = _glide = new DoubleAnimation(oldValue, newValue, TimeSpan.FromMilliseconds(300)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        // The glide holds its end until removed; removal shows the bound value, which glides on
        // from there if it moved meanwhile.
        glide.Completed += (_, _) => { if (_glide == glide) StopMotion(); };
        BeginAnimation(ValueProperty, glide);
    }

    /// <summary>Drops the running glide so the bar shows its value at once.</summary>
    public void StopMotion() { _glide = null; BeginAnimation(ValueProperty, null); }
}
