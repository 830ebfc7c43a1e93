using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using BririRo.App.Services;

namespace BririRo.App.Controls;

/// <summary>Fades each new status text in while motion is allowed.</summary>
public class AnimatedStatusTextBlock : TextBlock
{
    // The callback joins TextBlock's own; OnPropertyChanged is sealed in TextBlock.
    static AnimatedStatusTextBlock() => TextProperty.OverrideMetadata(typeof(AnimatedStatusTextBlock),
        new FrameworkPropertyMetadata((d, _) => ((AnimatedStatusTextBlock)d).Fade()));

    private void Fade()
    {
        if (IsLoaded && MotionSettings.CanAnimate) BeginAnimation(OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(200)));
    }

    /// <summary>Drops the running fade so the text shows at full opacity.</summary>
    public void StopMotion() => BeginAnimation(OpacityProperty, null);
}
