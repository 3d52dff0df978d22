/*
 * Checks that JsonOperation.DeserializeObject keeps a reply whose fields have the wrong type. fid
 * "n/a" reads as 0, an object for size_bytes reads as null and the text code "ok" reads as null,
 * while the other fields are kept. Null or empty text returns null.
 */
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Xunit;

namespace DalroTia.Tests;

public class JsonOperationTests
{
    [Fact]
    public void FieldOfTheWrongTypeIsSkippedAndTheRestOfTheReplyKept()
    {
        var item = JsonOperation.DeserializeObject<QualityItemModel>("""{"fid":"n/a","quality":"720p","path":"https://cdn.test/a.mp4","size_bytes":{}}""");
        var reply = JsonOperation.DeserializeObject<CodeMsgModel>("""{"code":"ok","msg":"maintenance","data":null}""");

        Assert.Equal((0, "720p", "https://cdn.test/a.mp4", (long?)null), (item!.fid, item.quality, item.path, item.size_bytes));
        Assert.Equal((null, "maintenance"), (reply!.code, reply.msg));
    }

    [Fact]
    public void NoTextGivesNoObject()
    {
        Assert.Null(JsonOperation.DeserializeObject<CodeMsgModel>(null!));
        Assert.Null(JsonOperation.DeserializeObject<CodeMsgModel>(""));
    }
}
