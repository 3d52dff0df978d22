/*
 * Runs server replies through CodeMsgModel, QualityLstModel and ParseHLSFromList and checks what
 * ends up in list or hlsGroupedFiles. Grouped HLS replies give one group per original, with its
 * video variants and audio renditions. Plain replies flatten each original and its qualities into
 * list.
 */
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Xunit;

namespace DalroTia.Tests;

public class QualityLstModelTests
{
    private const string GroupedReply = """
        {"code":1,"msg":"","data":{"list":[
          {"org_file":{"fid":7,"filename":"Film.2024.mkv","dateline":1700000000,"path":"https://cdn.test/film.mkv",
                       "file_size":0,"bitstream":5000},
           "hls_quality_list":[
             {"quality":"1080p","m3u8_url":"https://cdn.test/1080/index.m3u8","is_h265":"1","format":"mp4"},
             {"quality":"720p","download_url":"https://cdn.test/720/index.m3u8","file_size":-4},
             {"type":"audio","lang":"fr","format":"aac","m3u8_url":"https://cdn.test/fr/index.m3u8"}]},
          {"org_file":{"fid":8,"path":"https://cdn.test/other.mkv"},
           "hls_quality_list":[{"type":"audio","lang":"en","m3u8_url":"https://cdn.test/en/index.m3u8"}]}]}}
        """;

    private static QualityLstModel Analyze(string reply)
    {
        // As IFHandle.Analyze maps data, then as every caller does next.
        var codeMsg = JsonOperation.DeserializeObject<CodeMsgModel>(reply)!;
        // data is turned back into text through string interpolation before the second parse.
        // ParseHLSFromList then gets the whole reply, not just data.
        var model = JsonOperation.DeserializeObject<QualityLstModel>($"{codeMsg.data}")!;
        QualityLstModel.ParseHLSFromList(model, reply);
        return model;
    }

    // The play reply's HLS groups give the variants the player picks from by stored quality
    // (PlayerViewModel: hasValidURL, then LastOrDefault(fileQuality == stored)).
    [Fact]
    public void PlayReplyGroupsHlsVariantsForThePlayersQualityPick()
    {
        var model = Analyze(GroupedReply);

        Assert.True(model.hasHLS);
        // With HLS groups, list stays empty. The second entry has only an English audio rendition
        // and no video variant, so it gives no group.
        Assert.Empty(model.list);
        var group = Assert.Single(model.hlsGroupedFiles);
        var pick = group.qualityList.Where(x => x.hasValidURL).LastOrDefault(x => x.fileQuality == VideoQualityEnum.SevenP);
        // The 720p variant has no m3u8_url in the reply; its download_url fills it.
        Assert.Equal("https://cdn.test/720/index.m3u8", pick!.m3u8_url);
        Assert.Equal("fr", Assert.Single(group.audioList).lang);
    }

    [Fact]
    public void GroupOriginalFileIsMarkedOriginalWithItsSizeAndRateNormalised()
    {
        var org = Analyze(GroupedReply).hlsGroupedFiles[0].orgFile;

        Assert.Equal(1, org.original);
        Assert.Equal("org", org.quality);
        Assert.Equal("https://cdn.test/film.mkv", org.path);
        // file_size 0 gives a null size_bytes. The bitstream 5000 becomes 5000 / 1024 ≈ 4.88,
        // shown as 4.9MB/s.
        Assert.Null(org.size_bytes);
        Assert.Equal("4.9MB/s", org.bitstream);
    }

    [Fact]
    public void VariantsTakeCodecFromTheH265FlagAndInheritTheOriginalsIds()
    {
        var group = Analyze(GroupedReply).hlsGroupedFiles[0];
        var (v1080, v720, audio) = (group.qualityList[0], group.qualityList[1], group.audioList[0]);

        // is_h265 arrives as the text "1" and overrides the reply's format "mp4".
        Assert.Equal(("h265", 1), (v1080.format, v1080.is_h265));
        Assert.Equal("h264", v720.format);
        Assert.Equal("aac", audio.format);
        // The negative file_size -4 becomes 0.
        Assert.Equal(0, v720.file_size);
        Assert.All(new[] { v1080, v720, audio }, x =>
        {
            Assert.Equal(7, x.fid);
            Assert.Equal("Film.2024.mkv", x.fileName);
            Assert.Equal(1700000000, x.dateline);
        });
    }

    [Fact]
    public void PlainReplyListsEachOriginalBeforeItsQualities()
    {
        var model = Analyze("""
            {"code":1,"data":{"list":[
              {"org_file":{"fid":1,"quality":"org","bitstream":900},"quality_list":[{"fid":1,"quality":"720p"},{"fid":1,"quality":"480p"}]},
              {"org_file":{"fid":2,"quality":"org"},"quality_list":[{"fid":2,"quality":"1080p"}]}]}}
            """);

        Assert.False(model.hasHLS);
        Assert.Equal(new[] { "1:org", "1:720p", "1:480p", "2:org", "2:1080p" }, model.list.Select(x => $"{x.fid}:{x.quality}"));
        // A bitstream of 900 is shown in KB/s with one decimal place.
        Assert.Equal("900.0KB/s", model.list[0].bitstream);
    }

    [Fact]
    public void ModelIsLeftAsItWasForABrokenReplyOrOneAlreadyParsed()
    {
        var model = new QualityLstModel { list = new List<QualityItemModel> { new() { fid = 3 } } };
        // The reply is cut off, so the existing list holding fid 3 is left as it was.
        QualityLstModel.ParseHLSFromList(model, "{\"data\":{\"list\":[{\"quality_list\":");
        Assert.Equal(3, Assert.Single(model.list).fid);

        var parsed = Analyze(GroupedReply);
        var groups = parsed.hlsGroupedFiles;
        // A model that already has groups keeps the same group list instance, even when given a
        // different reply.
        QualityLstModel.ParseHLSFromList(parsed, GroupedReply.Replace("1080p", "480p"));
        Assert.Same(groups, parsed.hlsGroupedFiles);
    }
}
