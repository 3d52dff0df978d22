// Stand-in for FlyleafLib's engine and configuration (package not served): holds the settings
// src makes; there is no FFmpeg behind them.
namespace FlyleafLib
{
    public enum LogLevel
    {
        Quiet
    }

    public class EngineConfig
    {
        public string FFmpegPath { get; set; } = string.Empty;

        public LogLevel LogLevel { get; set; }

        public bool UIRefresh { get; set; }

        public int UIRefreshInterval { get; set; }
    }

    /// <summary>
    /// Starting the stand-in engine loads nothing; the players decode nothing and say so when asked
    /// to open media.
    /// </summary>
    public static class Engine
    {
        public static bool IsLoaded { get; private set; }

        public static void Start(EngineConfig config)
        {
            IsLoaded = true;
        }
    }

    public class Config
    {
        public PlayerConfig Player { get; } = new();

        public DemuxerConfig Demuxer { get; } = new();

        public DecoderConfig Decoder { get; } = new();

        public VideoConfig Video { get; } = new();

        public AudioConfig Audio { get; } = new();

        public class PlayerConfig
        {
            /// <summary>Step of SeekForward/SeekBackward, in ticks.</summary>
            public long SeekOffset { get; set; } = TimeSpan.TicksPerSecond * 10;

            public MediaPlayer.KeysConfig KeyBindings { get; set; } = new();

            public bool Stats { get; set; }
        }

        public class DemuxerConfig
        {
            public bool FormatOptToUnderlying { get; set; }

            public bool DefaultHTTPQueryToUnderlying { get; set; }

            public long BufferDuration { get; set; }

            public long ReadTimeout { get; set; }

            public long OpenTimeout { get; set; }

            public Dictionary<string, string> FormatOpt { get; } = new();
        }

        public class DecoderConfig
        {
            public bool AllowProfileMismatch { get; set; }
        }

        public class VideoConfig
        {
            public bool VideoAcceleration { get; set; }

            public AspectRatio AspectRatio { get; set; }
        }

        public class AudioConfig
        {
            public bool Enabled { get; set; } = true;

            /// <summary>In ticks.</summary>
            public long Delay { get; set; }
        }
    }

    /// <summary>
    /// An aspect ratio as text ("16:9"), or <see cref="Custom"/>.
    /// </summary>
    public readonly struct AspectRatio
    {
        private readonly string? _text;

        private AspectRatio(string text)
        {
            _text = text;
        }

        public static AspectRatio Custom { get; } = new("Custom");

        public static explicit operator AspectRatio(string text) => new(text);

        public override string ToString() => _text ?? string.Empty;
    }

    public class Language
    {
        public string IdSubLanguage { get; set; } = string.Empty;
    }
}
