/*
 * Describes one media track reported by the player, with audio fields (Channels, SampleRate) and
 * video fields (Width, Height) side by side. All properties are init-only, so an instance cannot
 * change after creation.
 */
namespace DalroTia.Resources.Models;

public sealed class PlayerTrackInfo
{
    public int Id { get; init; }

    /// <summary>
    /// Kind defaults to an empty string rather than null, while Title and ChannelLayout have no
    /// default.
    /// </summary>
    public string Kind { get; init; } = "";

    public string? Codec { get; init; }

    public string? Language { get; init; }

    public string Title { get; init; }

    public int Channels { get; init; }

    public string ChannelLayout { get; init; }

    public int SampleRate { get; init; }

    /// <summary>比特率。</summary>
    public long Bitrate { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>是否为默认轨道。</summary>
    public bool IsDefault { get; init; }

    /// <summary>是否为当前选中的轨道。</summary>
    public bool IsSelected { get; init; }

    /// <summary>是否为外置轨道。</summary>
    public bool IsExternal { get; init; }

    /// <summary>外置轨道的URL。</summary>
    public string? ExternalUrl { get; init; }
}
