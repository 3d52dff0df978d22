/*
 * Covers the pieces of an in-place quality switch. QualityHotSwapHelper picks the URL to play,
 * decides whether the engine may swap in place and formats the notes shown while switching.
 * HotSwapPlaybackReadiness says when the pending player has played steadily long enough.
 */
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using Xunit;

namespace DalroTia.Tests;

public class QualityHotSwapHelperTests
{
    // A quality picked during playback is swapped in place to the HLS stream, the pending
    // player is committed after a steady second (window poll every 250 ms), and the note names it.
    [Fact]
    public void QualitySwitchGoesInPlaceToTheNewStreamAndNamesTheQuality()
    {
        var target = new QualityItemModel { quality = " 720p ", m3u8_url = "https://cdn.test/720/index.m3u8", path = "https://cdn.test/720.mp4" };

        var url = QualityHotSwapHelper.ResolvePlaybackUrl(target);
        Assert.True(QualityHotSwapHelper.CanHotSwapPlayback(engineSupportsHotSwap: true, isEnd: false, isError: false,
            isStart: true, mediaSeconds: 42, url: url));
        // The label " 720p " is trimmed and upper-cased in the note.
        Assert.Equal("Switching to 720P...", QualityHotSwapHelper.FormatSwitchingNote(target));

        var readiness = new HotSwapPlaybackReadiness();
        var t0 = DateTime.UtcNow;
        // Five ticks 250 ms apart, with the position moving 0.25 s each, span one second; only the
        // last one returns true.
        var ticks = Enumerable.Range(0, 5).Select(i => readiness.Observe(t0.AddMilliseconds(250 * i), 43 + 0.25 * i, true, 1)).ToList();
        Assert.Equal(new[] { false, false, false, false, true }, ticks);

        Assert.Equal("https://cdn.test/720/index.m3u8", url);
        Assert.Equal("Switched to 720P", QualityHotSwapHelper.FormatSwitchedNote(QualityHotSwapHelper.FormatQualityLabel(target)));
    }

    [Fact]
    public void PlaybackUrlIsTheHlsAddressForHlsItemsAndThePathOtherwise()
    {
        // "grouped_hls" is not an address, so the plain path is used. A blank m3u8_url also falls
        // back to the path, and a local file path is accepted.
        Assert.Equal("https://cdn.test/a.mp4", QualityHotSwapHelper.ResolvePlaybackUrl(new QualityItemModel { m3u8_url = "grouped_hls", path = "https://cdn.test/a.mp4" }));
        Assert.Equal(@"D:\Movies\a.mp4", QualityHotSwapHelper.ResolvePlaybackUrl(new QualityItemModel { m3u8_url = " ", path = @"D:\Movies\a.mp4" }));
        Assert.Null(QualityHotSwapHelper.ResolvePlaybackUrl(new QualityItemModel { path = " " }));
        Assert.Null(QualityHotSwapHelper.ResolvePlaybackUrl(null));
    }

    [Fact]
    public void NoInPlaceSwapWithoutEngineSupportAtTheEndOnErrorBeforeStartOrWithoutUrl()
    {
        const string url = "https://cdn.test/a.m3u8";

        Assert.False(QualityHotSwapHelper.CanHotSwapPlayback(false, false, false, true, 42, url));
        Assert.False(QualityHotSwapHelper.CanHotSwapPlayback(true, true, false, true, 42, url));
        Assert.False(QualityHotSwapHelper.CanHotSwapPlayback(true, false, true, true, 42, url));
        // Not having started at position 0 blocks the swap, but a position of 3 seconds allows it
        // even though isStart is false.
        Assert.False(QualityHotSwapHelper.CanHotSwapPlayback(true, false, false, false, 0, url));
        Assert.False(QualityHotSwapHelper.CanHotSwapPlayback(true, false, false, true, 42, " "));
        Assert.True(QualityHotSwapHelper.CanHotSwapPlayback(true, false, false, false, 3, url));
    }

    [Fact]
    public void LabelIsOrgForOriginalOrUnlabelledItemsAndAutoForUnknownOnes()
    {
        // The original flag wins over the label 1080p, and an item without a label counts as
        // original. The unrecognised label 1440p shows as AUTO.
        Assert.Equal("ORG", QualityHotSwapHelper.FormatQualityLabel(new QualityItemModel { quality = "1080p", original = 1 }));
        Assert.Equal("ORG", QualityHotSwapHelper.FormatQualityLabel(new QualityItemModel()));
        Assert.Equal("AUTO", QualityHotSwapHelper.FormatQualityLabel(new QualityItemModel { quality = "1440p" }));
        Assert.Equal(string.Empty, QualityHotSwapHelper.FormatQualityLabel(null));
    }

    [Fact]
    public void FailureNoteCarriesTheTrimmedReasonIfAny()
    {
        // The reason is trimmed; a blank reason leaves just "Switch failed" with no colon.
        Assert.Equal("Switch failed: timeout", QualityHotSwapHelper.FormatFailedNote("  timeout "));
        Assert.Equal("Switch failed", QualityHotSwapHelper.FormatFailedNote(" "));
    }
}
