/*
 * Checks how M3U8Item reads its quality label and URL. The label is trimmed, compared without case
 * and may carry a trailing plus. org = 1 gives ORG whatever the label says, and an empty or
 * unknown label gives Auto.
 */
using DalroTia.Resources.Models;
using Xunit;

namespace DalroTia.Tests;

public class M3U8ItemTests
{
    [Fact]
    public void FileQualityReadsTheLabelLooselyAndTheOriginalFlagFirst()
    {
        Assert.Equal(VideoQualityEnum.OneK, new M3U8Item { quality = " 1080P+ " }.fileQuality);
        Assert.Equal(VideoQualityEnum.SevenP, new M3U8Item { quality = "720p+" }.fileQuality);
        Assert.Equal(VideoQualityEnum.ORG, new M3U8Item { quality = "4k", org = 1 }.fileQuality);
        Assert.Equal(VideoQualityEnum.Auto, new M3U8Item { quality = "" }.fileQuality);
        Assert.Equal(VideoQualityEnum.Auto, new M3U8Item { quality = "1440p" }.fileQuality);
    }

    [Fact]
    public void OnlyAUrlLongerThanTenCharactersIsValid()
    {
        Assert.False(new M3U8Item { m3u8_url = "http://a/b" }.hasValidURL);
        Assert.False(new M3U8Item { m3u8_url = "   " }.hasValidURL);
        Assert.True(new M3U8Item { m3u8_url = "http://a/bc" }.hasValidURL);
    }
}
