using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BririRo.App.Services;

namespace BririRo.App.Controls;

/// <summary>Fades and slides each new content in while motion is allowed.</summary>
public class AnimatedContentControl : ContentControl
{
    private readonly TranslateTransform _shift = new();

    public AnimatedContentControl() { RenderTransform = _shift; }

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        if (!MotionSettings.CanAnimate) return;
        var duration = TimeSpan.FromMilliseconds(220);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
        _shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(12, 0, duration) { EasingFunction = ease });
    }

    /// <summary>Drops the running animations, leaving the content fully shown in place.</summary>
    public void StopMotion()
    {
        BeginAnimation(OpacityProperty, null);
        _shift.BeginAnimation(TranslateTransform.YProperty, null);
    }
}
