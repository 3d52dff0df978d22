/*
 * Pins down DownloadQualityMatcher.Matches, which decides whether an item of a fresh server list
 * is the same choice as a stored one. It also covers ApplySelection, which marks that match in a
 * list. The rules are checked in order: the original flag and quality tier first, then file ids
 * with their labels, then file name or stream address when there are no ids. Last comes a
 * downloaded file on disk, which matches whatever the ids.
 */
using System.IO;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Xunit;

namespace DalroTia.Tests;

public class DownloadQualityMatcherTests
{
    // A download whose KEY2 link has run out gets the item of the fresh list that matches
    // its quality (EntityDownloadItem: Analyze -> ParseHLSFromList -> First(Matches)).
    [Fact]
    public void ExpiredDownloadLinkIsReplacedByTheMatchingItemOfTheFreshList()
    {
        var stored = new QualityItemModel { fid = 7, quality = "1080p", path = "https://cdn.test/m.1080p.mp4?KEY1=a&KEY2=100" };
        const string reply = """
            {"code":1,"msg":"","data":{"list":[{
              "org_file":{"fid":7,"quality":"org","path":"https://cdn.test/m.org.mkv?KEY2=900"},
              "quality_list":[
                {"fid":7,"quality":"720p","path":"https://cdn.test/m.720p.mp4?KEY2=900"},
                {"fid":7,"quality":"1080p","path":"https://cdn.test/m.1080p.mp4?KEY1=b&KEY2=900"}]}]}}
            """;
        // The reply is read in the usual way: data is re-parsed as QualityLstModel, then
        // ParseHLSFromList gets the whole reply. For this plain reply that gives the org file,
        // then 720p, then 1080p.
        var codeMsg = JsonOperation.DeserializeObject<CodeMsgModel>(reply)!;
        var fresh = JsonOperation.DeserializeObject<QualityLstModel>($"{codeMsg.data}")!;
        QualityLstModel.ParseHLSFromList(fresh, reply);

        // First passes over the org and 720p entries. The 1080p entry matches on fid 7 and
        // quality, even though both KEY1 and KEY2 in its query differ from the stored path.
        var replacement = fresh.list.First(x => DownloadQualityMatcher.Matches(x, stored));

        Assert.Equal("https://cdn.test/m.1080p.mp4?KEY1=b&KEY2=900", replacement.path);
    }

    [Fact]
    public void OriginalFlagAndQualityTierMustAgreeBeforeAnyIdOrUrlCounts()
    {
        const string url = "https://cdn.test/a.m3u8";

        Assert.False(DownloadQualityMatcher.Matches(new QualityItemModel { fid = 7, original = 1, quality = "org", m3u8_url = url },
            new QualityItemModel { fid = 7, original = 0, quality = "org", m3u8_url = url }));
        Assert.False(DownloadQualityMatcher.Matches(new QualityItemModel { quality = "1080p", m3u8_url = url },
            new QualityItemModel { quality = "720p", m3u8_url = url }));
        // A null stored item never matches.
        Assert.False(DownloadQualityMatcher.Matches(new QualityItemModel { fid = 7 }, null!));
    }

    [Fact]
    public void SameFileIdNeedsTheSameLabelUnlessOriginalOrUnlabelled()
    {
        var item = new QualityItemModel { mmfid = 3, quality = "1080p+", filename = "a.mkv" };

        Assert.False(DownloadQualityMatcher.Matches(item, new QualityItemModel { mmfid = 3, quality = "1080p" }));
        // mmfid 3 and tmfid 3 count as the same id and the labels agree apart from case, so the
        // different file names are ignored.
        Assert.True(DownloadQualityMatcher.Matches(item, new QualityItemModel { tmfid = 3, quality = "1080P+", filename = "b.mkv" }));
        Assert.False(DownloadQualityMatcher.Matches(new QualityItemModel { fid = 5, quality = "1080p" }, new QualityItemModel { fid = 5, quality = "1080p+" }));
        // With equal ids, "org" matches an item with no label, and two originals match even when
        // their labels differ.
        Assert.True(DownloadQualityMatcher.Matches(new QualityItemModel { mmfid = 3, quality = "org" }, new QualityItemModel { mmfid = 3 }));
        Assert.True(DownloadQualityMatcher.Matches(new QualityItemModel { mmfid = 5, original = 1, quality = "org" },
            new QualityItemModel { mmfid = 5, original = 1, quality = "ORG 4K" }));
    }

    [Fact]
    public void WithoutIdsTheSameQualityMatchesOnlyWithTheSameFileNameAndNeverForAuto()
    {
        var a = new QualityItemModel { quality = "720p", filename = "Show.S01E02.720p.mp4" };

        Assert.True(DownloadQualityMatcher.Matches(a, new QualityItemModel { quality = "720P", filename = "show.s01e02.720P.MP4" }));
        Assert.False(DownloadQualityMatcher.Matches(a, new QualityItemModel { quality = "720p", filename = "Show.S01E03.720p.mp4" }));
        // Two "auto" items with nothing else to compare never match; a shared m3u8_url is enough
        // for them.
        Assert.False(DownloadQualityMatcher.Matches(new QualityItemModel { quality = "auto" }, new QualityItemModel { quality = "auto" }));
        Assert.True(DownloadQualityMatcher.Matches(new QualityItemModel { quality = "auto", m3u8_url = "https://cdn.test/x.m3u8" },
            new QualityItemModel { quality = "auto", m3u8_url = "https://cdn.test/x.m3u8" }));
    }

    [Fact]
    public void TheSameDownloadedFileMatchesWhateverTheIds()
    {
        var file = Path.GetTempFileName();
        try
        {
            var item = new QualityItemModel { fid = 1, quality = "720p", path = file };
            var download = new QualityItemModel { fid = 2, quality = "720p+" };

            // The third argument names the file the item's path points to. While that file exists,
            // the ids 1 and 2 and the labels 720p and 720p+ do not matter. A path to a missing
            // file gives no match.
            Assert.True(DownloadQualityMatcher.Matches(item, download, file));
            Assert.False(DownloadQualityMatcher.Matches(item, download, file + ".missing"));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void ApplySelectionLeavesOnlyTheMatchSelectedAndClearsAllWhenNothingMatches()
    {
        var list = new List<QualityItemModel>
        {
            new() { fid = 1, quality = "1080p", IsSelected = true },
            new() { fid = 2, quality = "720p" },
            new() { fid = 2, quality = "720p" },
        };

        // Of the two equal 720p entries only the first is selected, and the earlier selection on
        // the 1080p entry is cleared.
        DownloadQualityMatcher.ApplySelection(list, new QualityItemModel { fid = 2, quality = "720p" });
        Assert.Equal(new[] { false, true, false }, list.Select(x => x.IsSelected));

        DownloadQualityMatcher.ApplySelection(list, new QualityItemModel { fid = 9, quality = "480p" });
        Assert.All(list, x => Assert.False(x.IsSelected));
    }
}
