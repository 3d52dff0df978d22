/*
 * Checks that FindMasterAudioUri picks the rendition whose full URI equals the preferred URL, even
 * though an earlier English rendition has the same file name, index.m3u8.
 */
using DalroTia.Resources.Helper;
using Xunit;

namespace DalroTia.Tests;

public class HlsPlaybackUrlResolverTests
{
    [Fact]
    public void PreferredAudioUrlWinsOverAnEarlierRenditionWithTheSameFileName()
    {
        var audios = new[]
        {
            new HlsPlaybackUrlResolver.MasterAudioTrack { Uri = "https://cdn.test/eng/index.m3u8", Name = "English" },
            new HlsPlaybackUrlResolver.MasterAudioTrack { Uri = "https://cdn.test/spa/index.m3u8", Name = "Spanish" },
        };
        var preferred = new HlsPlaybackUrlResolver.PreferredAudioSpec { Url = "https://cdn.test/spa/index.m3u8" };

        Assert.Equal("https://cdn.test/spa/index.m3u8", HlsPlaybackUrlResolver.FindMasterAudioUri(audios, preferred));
    }
}
