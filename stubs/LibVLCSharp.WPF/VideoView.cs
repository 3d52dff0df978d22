// Stand-in for LibVLCSharp.WPF's VideoView (package not served): holds the media player and shows
// its content, with no native video rendering.
using System.Windows;
using System.Windows.Controls;

namespace LibVLCSharp.WPF
{
    public class VideoView : ContentControl
    {
        public static readonly DependencyProperty MediaPlayerProperty = DependencyProperty.Register(
            nameof(MediaPlayer), typeof(LibVLCSharp.Shared.MediaPlayer), typeof(VideoView), new PropertyMetadata(null));

        public LibVLCSharp.Shared.MediaPlayer? MediaPlayer
        {
            get => (LibVLCSharp.Shared.MediaPlayer?)GetValue(MediaPlayerProperty);
            set => SetValue(MediaPlayerProperty, value);
        }
    }
}
