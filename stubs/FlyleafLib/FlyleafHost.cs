// Stand-in for FlyleafLib's WPF FlyleafHost (package not served): a content control that holds
// the player and the full-screen flag. It creates no native surface or overlay window.
using System.Windows;
using System.Windows.Controls;
using FlyleafLib.MediaPlayer;

namespace FlyleafLib.Controls.WPF
{
    public enum AvailableWindows
    {
        None
    }

    public enum AttachedDragMoveOptions
    {
        None
    }

    public class FlyleafHost : ContentControl, IDisposable
    {
        public static readonly DependencyProperty PlayerProperty = DependencyProperty.Register(
            nameof(Player), typeof(Player), typeof(FlyleafHost), new PropertyMetadata(null));

        public static readonly DependencyProperty IsFullScreenProperty = DependencyProperty.Register(
            nameof(IsFullScreen), typeof(bool), typeof(FlyleafHost), new PropertyMetadata(false));

        public AttachedDragMoveOptions AttachedDragMove { get; set; }

        public AvailableWindows KeyBindings { get; set; }

        public AvailableWindows MouseBindings { get; set; }

        public Player? Player
        {
            get => (Player?)GetValue(PlayerProperty);
            set => SetValue(PlayerProperty, value);
        }

        public bool IsFullScreen
        {
            get => (bool)GetValue(IsFullScreenProperty);
            set => SetValue(IsFullScreenProperty, value);
        }

        /// <summary>No rendering surface window exists in this stand-in.</summary>
        public Window? Surface => null;

        /// <summary>No overlay window exists in this stand-in.</summary>
        public Window? Overlay => null;

        /// <summary>
        /// Detaches the player, which its owner disposes.
        /// </summary>
        public void Player_Disposed()
        {
            Player = null;
        }

        public void Dispose()
        {
            Player = null;
        }
    }
}
