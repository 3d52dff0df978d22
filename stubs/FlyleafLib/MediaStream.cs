// Stand-in for FlyleafLib's media stream types (package not served): the stream descriptions src
// reads and passes to Player.Open.
namespace FlyleafLib.MediaFramework.MediaStream
{
    public abstract class StreamBase
    {
    }

    public class AudioStream : StreamBase
    {
        public int StreamIndex { get; set; }

        public string Codec { get; set; } = string.Empty;

        public int Channels { get; set; }

        public string ChannelLayoutStr { get; set; } = string.Empty;

        public int SampleRate { get; set; }

        public long BitRate { get; set; }

        public Dictionary<string, string> Metadata { get; set; } = new();

        public Language Language { get; set; } = new();
    }

    public class ExternalAudioStream : StreamBase
    {
        public string Url { get; set; } = string.Empty;

        public bool Enabled { get; set; }
    }
}
