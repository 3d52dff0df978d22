/*
 * Checks how SubtitleLstModel and SubtitleItemModel read a subtitle list reply. delay accepts text
 * or a number and otherwise falls back to 0. file_name comes from the end of file_path unless it
 * is given. IsFromTranslation needs a source subtitle with a sid or a file path.
 */
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Xunit;

namespace DalroTia.Tests;

public class SubtitleItemModelTests
{
    // The subtitle list reply gives each language's subtitles with the delay the player
    // applies, whether the server sends it as text or as a number.
    [Fact]
    public void SubtitleListReplyGivesLanguagesWithTheirSubtitlesAndDelays()
    {
        const string reply = """
            {"code":1,"data":{"select":{"sid":5,"file_path":"https://cdn.test/srt/5/Film.en.srt"},
             "list":[{"language":"English","subtitles":[
               {"sid":5,"file_path":"https://cdn.test/srt/5/Film.en.srt","delay":"1.5"},
               {"sid":6,"file_path":"https://cdn.test/srt/6/Film.sdh.srt","delay":-2}]}]}}
            """;
        var codeMsg = JsonOperation.DeserializeObject<CodeMsgModel>(reply)!;
        var lst = JsonOperation.DeserializeObject<SubtitleLstModel>($"{codeMsg.data}")!;

        var english = Assert.Single(lst.list);
        Assert.Equal("English", english.language);
        Assert.Equal(new[] { 1.5, -2 }, english.subtitles.Select(x => x.delay));
        // select carries no file_name, so it is taken from the last part of file_path.
        Assert.Equal("Film.en.srt", lst.select.file_name);
    }

    [Fact]
    public void UnreadableDelayCountsAsNoneWithoutLosingTheSubtitle()
    {
        // "1,5" is not read as 1.5. It, null and true all give a delay of 0, and each subtitle is
        // still returned.
        var items = JsonOperation.DeserializeObject<List<SubtitleItemModel>>("""
            [{"sid":1,"delay":"1,5"},{"sid":2,"delay":null},{"sid":3,"delay":true,"file_name":"own.srt","file_path":"a/b.srt"}]
            """)!;

        Assert.Equal(new[] { 1, 2, 3 }, items.Select(x => x.sid));
        Assert.All(items, x => Assert.Equal(0d, x.delay));
        // An explicit file_name is kept instead of the b.srt in file_path.
        Assert.Equal("own.srt", items[2].file_name);
    }

    [Fact]
    public void OnlyASubtitleWithAKnownSourceCountsAsTranslated()
    {
        Assert.True(new SubtitleItemModel { org_subtitle = new SubtitleItemModel { sid = 4 } }.IsFromTranslation);
        Assert.True(new SubtitleItemModel { org_subtitle = new SubtitleItemModel { file_path = "https://cdn.test/4.srt" } }.IsFromTranslation);
        Assert.False(new SubtitleItemModel { org_subtitle = new SubtitleItemModel() }.IsFromTranslation);
    }
}
