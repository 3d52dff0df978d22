// Stand-in for FlyleafLib's player (package not served): keeps state, decodes nothing. Opening
// media fails with an error saying so; Play, Pause, Stop and the seeks only change the state.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using FlyleafLib.MediaFramework.MediaStream;

namespace FlyleafLib.MediaPlayer
{
    public enum Status
    {
        Stopped,
        Playing,
        Paused,
        Ended,
        Failed
    }

    public enum KeyBindingAction
    {
        TogglePlayPause,
        VolumeUp,
        VolumeDown,
        SeekForward,
        SeekBackward,
        FullScreen,
        NormalScreen
    }

    public class KeyBinding
    {
        public KeyBindingAction Action { get; set; }

        public bool Alt { get; set; }

        public bool Shift { get; set; }

        public bool Ctrl { get; set; }

        public Key Key { get; set; }
    }

    public class KeysConfig
    {
        public List<KeyBinding> Keys { get; set; } = new();
    }

    public class OpenCompletedArgs : EventArgs
    {
        public OpenCompletedArgs(bool success, string? error)
        {
            Success = success;
            Error = error;
        }

        public bool Success { get; }

        // A field, as FlyleafHlsDiagnostics reads it by reflection.
        public string? Error;
    }

    public class PlaybackStoppedArgs : EventArgs
    {
    }

    public class Activity
    {
    }

    public class Audio : INotifyPropertyChanged
    {
        private bool _mute;
        private int _volume = 100;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool Mute
        {
            get => _mute;
            set { _mute = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Mute))); }
        }

        public int Volume
        {
            get => _volume;
            set { _volume = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Volume))); }
        }

        /// <summary>No audio is ever opened.</summary>
        public bool IsOpened => false;

        public ObservableCollection<AudioStream> Streams { get; } = new();
    }

    /// <summary>No video is ever decoded, so every value stays 0.</summary>
    public class Video
    {
        public long FramesDisplayed { get; }

        public int Width { get; }

        public int Height { get; }
    }

    public class Player : INotifyPropertyChanged, IDisposable
    {
        private const string NoEngineError = "No media decoder is present in this build (FlyleafLib stand-in).";

        private Status _status = Status.Stopped;
        private long _curTime;
        private double _speed = 1;

        public Player(Config config)
        {
            Config = config;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public event EventHandler<OpenCompletedArgs>? OpenCompleted;

        // Playback never runs here, so it never stops by itself.
#pragma warning disable CS0067
        public event EventHandler<PlaybackStoppedArgs>? PlaybackStopped;
#pragma warning restore CS0067

        public Config Config { get; }

        public Audio Audio { get; } = new();

        public Video Video { get; } = new();

        public Activity Activity { get; } = new();

        public Status Status
        {
            get => _status;
            private set
            {
                if (_status == value)
                {
                    return;
                }
                var wasPlaying = IsPlaying;
                _status = value;
                OnPropertyChanged();
                if (wasPlaying != IsPlaying)
                {
                    OnPropertyChanged(nameof(IsPlaying));
                }
            }
        }

        public bool IsPlaying => _status == Status.Playing;

        /// <summary>In ticks.</summary>
        public long CurTime
        {
            get => _curTime;
            private set
            {
                if (_curTime != value)
                {
                    _curTime = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>In ticks; no media is ever opened, so it stays 0.</summary>
        public long Duration { get; }

        /// <summary>In ticks; nothing is buffered, so it stays 0.</summary>
        public long BufferedDuration { get; }

        public double Speed
        {
            get => _speed;
            set
            {
                if (_speed != value)
                {
                    _speed = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>Read by FlyleafHlsDiagnostics through reflection.</summary>
        public string? LastError { get; private set; }

        /// <summary>
        /// Fails: nothing can decode the stream.
        /// </summary>
        public OpenCompletedArgs Open(StreamBase stream, bool resync, bool defaultPlaylistItem)
        {
            LastError = NoEngineError;
            return new OpenCompletedArgs(false, NoEngineError);
        }

        /// <summary>
        /// Fails on a later turn of the caller's synchronization context (or on the thread pool
        /// when there is none): Status becomes Failed and OpenCompleted reports the error.
        /// </summary>
        public void OpenAsync(string url, bool defaultPlaylistItem, bool defaultVideo, bool defaultAudio, bool defaultSubtitles)
        {
            void Complete()
            {
                LastError = NoEngineError;
                Status = Status.Failed;
                OpenCompleted?.Invoke(this, new OpenCompletedArgs(false, NoEngineError));
            }

            var context = SynchronizationContext.Current;
            if (context != null)
            {
                context.Post(_ => Complete(), null);
            }
            else
            {
                _ = Task.Run(Complete);
            }
        }

        public void Play()
        {
            Status = Status.Playing;
        }

        public void Pause()
        {
            Status = Status.Paused;
        }

        public void Stop()
        {
            Status = Status.Stopped;
            CurTime = 0;
        }

        public void TogglePlayPause()
        {
            if (IsPlaying)
            {
                Pause();
            }
            else
            {
                Play();
            }
        }

        public void Seek(int ms, bool forward)
        {
            SeekTo(ms * TimeSpan.TicksPerMillisecond);
        }

        public void SeekAccurate(int ms)
        {
            SeekTo(ms * TimeSpan.TicksPerMillisecond);
        }

        public void SeekForward()
        {
            SeekTo(CurTime + Config.Player.SeekOffset);
        }

        public void SeekBackward()
        {
            SeekTo(CurTime - Config.Player.SeekOffset);
        }

        /// <summary>
        /// Nothing native is held; disposing only stops the player without notifying.
        /// </summary>
        public void Dispose()
        {
            _status = Status.Stopped;
            _curTime = 0;
        }

        /// <summary>
        /// The position stays within the media's duration (0 while nothing is open).
        /// </summary>
        private void SeekTo(long ticks)
        {
            CurTime = Math.Clamp(ticks, 0, Duration);
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
