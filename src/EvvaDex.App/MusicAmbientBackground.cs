using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace EvvaDex.App;

/// <summary>
/// The backdrop behind the media player while music plays: the album art, blurred and darkened,
/// fading in when shown and dimming while playback is paused.
/// </summary>
public sealed class MusicAmbientBackground : Grid
{
    /// <summary>
    /// All fades take the same 600 ms, whether showing, dimming while paused or hiding.
    /// </summary>
    private static readonly Duration FadeDuration = new(TimeSpan.FromMilliseconds(600));

    private readonly Image _art = new()
    {
        Stretch = Stretch.UniformToFill,
        Effect = new BlurEffect { Radius = 80, RenderingBias = RenderingBias.Performance }
    };

    private double _targetOpacity;

    public MusicAmbientBackground()
    {
        // The backdrop never takes mouse input, so clicks reach the player controls above it.
        IsHitTestVisible = false;
        ClipToBounds = true;
        Opacity = 0;
        Visibility = Visibility.Collapsed;
        Children.Add(_art);
        Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(0xA0, 0, 0, 0)) });
    }

    public void Update(ImageSource? art, bool visible, bool playing)
    {
        var shown = visible && art is not null;
        if (shown)
            _art.Source = art;
        var target = shown ? (playing ? 1d : 0.5d) : 0d;
        // Repeating the same state keeps the running fade. The start target is 0, so a hidden
        // update before any show does nothing.
        if (target == _targetOpacity)
            return;

        _targetOpacity = target;
        if (shown)
            Visibility = Visibility.Visible;
        var fade = new DoubleAnimation(target, FadeDuration);
        fade.Completed += (_, _) =>
        {
            // This checks the latest target, not this fade's, so a hide overtaken by a later show
            // leaves the backdrop visible with its art.
            if (_targetOpacity == 0)
            {
                Visibility = Visibility.Collapsed;
                _art.Source = null;
            }
        };
        BeginAnimation(OpacityProperty, fade);
    }
}
