/*
 * Checks SrtTranslateStreamParser.ParseLine, which turns one streamed line into an
 * SrtTranslateEvent of kind Meta, Cues, Done or Failed, or into null. It takes the event name from
 * event or type and reads numbers given as text. It also reads an older code and data envelope.
 */
using DalroTia.Resources.Helper;
using Xunit;

namespace DalroTia.Tests;

public class SrtTranslateStreamParserTests
{
    // As SubtitleTranslateViewModel reads each streamed line.
    private static SrtTranslateEvent? Read(string line)
        => SrtTranslateStreamParser.ParseLine(line);

    // The translation stream gives the total, the translated cues, then the finished file.
    [Fact]
    public void TranslationStreamYieldsMetaCuesAndTheFinishedFile()
    {
        var events = new[]
        {
            """{"event":"meta","total":2,"from":"en","to":"fr"}""",
            """{"event":"cues","offset":0,"done_count":2,"cues":[{"num":1,"time":"00:00:01,000 --> 00:00:02,000","content":"Bonjour"},{"num":"2","content":"Salut"}]}""",
            """{"event":"done","data":{"total":2,"done_count":2,"srt_info":{"sid":42,"file_path":"https://cdn.test/42.srt"}}}""",
        }.Select(Read).ToList();

        Assert.Equal(new[] { SrtTranslateEventKind.Meta, SrtTranslateEventKind.Cues, SrtTranslateEventKind.Done }, events.Select(e => e!.Kind));
        Assert.Equal((2, "en", "fr"), (events[0]!.Total, events[0]!.From, events[0]!.To));
        Assert.Equal(new[] { "1:Bonjour", "2:Salut" }, events[1]!.Cues.Select(c => $"{c.Num}:{c.Content}"));
        // The done event's id and link are read from data.srt_info.
        Assert.Equal((42, "https://cdn.test/42.srt"), (events[2]!.SrtId, events[2]!.SrtUrl));
    }

    [Fact]
    public void ErrorCodesErrorEventsAndADoneWithoutLinkAreFailures()
    {
        // A negative code makes the line a failure carrying msg, even though its event says cues.
        var coded = SrtTranslateStreamParser.ParseLine("""{"event":"cues","code":-3,"msg":"quota"}""");
        var error = SrtTranslateStreamParser.ParseLine("""{"type":"error","message":"busy"}""");
        // A done event whose link is blank fails with the default message "Translate failed".
        var done = SrtTranslateStreamParser.ParseLine("""{"event":"done","srt_url":" ","total":3}""");

        Assert.Equal((SrtTranslateEventKind.Failed, "quota"), (coded!.Kind, coded.Message));
        Assert.Equal((SrtTranslateEventKind.Failed, "busy"), (error!.Kind, error.Message));
        Assert.Equal((SrtTranslateEventKind.Failed, "Translate failed"), (done!.Kind, done.Message));
    }

    [Fact]
    public void PaddingAndUnreadableLinesYieldNoEvent()
    {
        Assert.Null(Read("""{"event":"_pad","pad":"    "}"""));
        // The padding name matches without case, under type as well as under event.
        Assert.Null(Read("""{"type":"_PAD"}"""));
        Assert.Null(Read("data: {\"event\":"));
        Assert.Null(Read(" "));
    }

    [Fact]
    public void TopLevelFieldsWinOverNestedDataAndIncompleteCuesAreDropped()
    {
        // The top-level offset 5 wins over the 9 in data. Cues without content, without num, with
        // num "x" or that are not objects are dropped. DoneCount, absent from the line, equals the
        // one cue kept.
        var e = SrtTranslateStreamParser.ParseLine("""
            {"type":"cues","offset":5,"data":{"offset":9,"cues":[{"num":6,"content":"a"},{"num":7},{"content":"b"},{"num":"x","content":"c"},[]]}}
            """);

        Assert.Equal(SrtTranslateEventKind.Cues, e!.Kind);
        Assert.Equal(5, e.Offset);
        Assert.Equal(6, Assert.Single(e.Cues).Num);
        Assert.Equal(1, e.DoneCount);
    }

    [Fact]
    public void LegacyEnvelopeNeedsCodeOneAndReportsCuesBeforeTheLink()
    {
        var cues = Read("""{"code":1,"data":{"url":"https://cdn.test/1.srt","cues":[{"num":1,"content":"a"}]}}""");
        var link = Read("""{"code":"1","data":{"url":"https://cdn.test/1.srt","sid":"8"}}""");
        // Without an event name the line is read as the older envelope. Cues are reported even
        // when a url is present, and a url with sid "8" gives Done. Code 0 fails, and a line with
        // no code but a url still counts as Done.
        var refused = Read("""{"code":0,"msg":"quota"}""");

        Assert.Equal(SrtTranslateEventKind.Cues, cues!.Kind);
        Assert.Equal((SrtTranslateEventKind.Done, 8, "https://cdn.test/1.srt"), (link!.Kind, link.SrtId, link.SrtUrl));
        Assert.Equal(SrtTranslateEventKind.Failed, refused!.Kind);
        Assert.Equal(SrtTranslateEventKind.Done, Read("""{"data":{"url":"https://cdn.test/1.srt"}}""")!.Kind);
    }
}
