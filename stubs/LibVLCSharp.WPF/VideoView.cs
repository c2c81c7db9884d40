// Stand-in for LibVLCSharp.WPF (its VideoView control), which is not served here. It is a plain
// content control that holds the MediaPlayer it is given; it draws no video.
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public MediaPlayer? MediaPlayer { get; set; }
}
