/*
 * Loads a media item on the stage window, then matches the stage's playback rate, subtitle delay,
 * position and play, pause or stop state to the main player. The stage, the player and the
 * playback generation are captured before the awaited load. The results are applied only if the
 * same stage is still open and that operation is still current, so a slow load cannot override a
 * newer request. Errors on a current operation stop the stage, turn off its visual playback and
 * show the message in the status text.
 */
using System;
using System.Threading.Tasks;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;
using Clipboard = System.Windows.Clipboard;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using JpegBitmapEncoder = System.Windows.Media.Imaging.JpegBitmapEncoder;
using LinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using ProgressBar = System.Windows.Controls.ProgressBar;
using RenderTargetBitmap = System.Windows.Media.Imaging.RenderTargetBitmap;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Slider = System.Windows.Controls.Slider;
using Color = System.Windows.Media.Color;
using GradientStop = System.Windows.Media.GradientStop;
using IDataObject = System.Windows.IDataObject;
using EvvaDex.Core;
using EvvaDex.Core.Media;
using EvvaDex.Core.Queue;
using EvvaDex.Infrastructure.Storage;
using LibVLCSharp.Shared;
using Microsoft.Win32;

namespace EvvaDex.App;

public partial class MainWindow
{
    private async Task SetStagePlaybackAndSynchronizeAsync(MediaItem item, long position)
    {
        var stage = _stageWindow;
        var expected = _mediaPlayer;
        var generation = _playbackGeneration;
        if (stage is null || expected is null)
        {
            return;
        }

        try
        {
            // Rate and delay are set before loading and again after the await, and only the second
            // result is checked.
            stage.SetPlaybackRate(CurrentPlaybackRate);
            stage.SetSubtitleDelay(CurrentSubtitleDelay);
            var loaded = await stage.SetPlaybackAsync(item, position);

            if (!IsCurrentPlaybackOperation(expected, item, generation) ||
                !ReferenceEquals(stage, _stageWindow))
            {
                return;
            }

            var rateSet = stage.SetPlaybackRate(CurrentPlaybackRate);
            stage.SetSubtitleDelay(CurrentSubtitleDelay);
            // Seeks to the main player's current time rather than the requested position, since
            // that time may have moved during the await.
            stage.Seek(expected.Time);
            if (_playbackIsActive)
            {
                // Play runs first so it still happens when setting the rate failed, and both must
                // succeed for rateSet to stay true.
                rateSet = stage.Play() && rateSet;
            }
            else if (_playbackIsPaused)
            {
                stage.Pause();
            }
            else
            {
                stage.StopPlayback();
            }

            // Only karaoke items show the tempo warning, and a null item skips it.
            if ((!loaded || !rateSet) &&
                item?.Kind == MediaKind.Karaoke)
            {
                StatusText.Text = "The stage screen could not confirm the selected tempo. Try closing and reopening the stage screen.";
            }
        }
        catch (ObjectDisposedException)
        {
            // The stage is being closed or playback moved to a newly requested item.
        }
        catch (Exception ex)
        {
            // An error from a stale operation is dropped, so it cannot stop or relabel a stage
            // that now shows something else.
            if (!ReferenceEquals(stage, _stageWindow) ||
                !IsCurrentPlaybackOperation(expected, item, generation))
            {
                return;
            }

            try
            {
                stage.StopPlayback();
            }
            catch
            {
                // Preserve the original playback error, not a secondary cleanup error.
            }

            stage.SetVisualPlayback(false);
            StatusText.Text = "The stage screen could not start this item: " + ex.Message;
        }
    }
}
