/*
 * Turns each JSON line from a subtitle translation backend into a typed event: metadata, a batch
 * of translated cues, completion, or failure. Every line is parsed and its nested "data" object is
 * lifted onto the top level. ParseLine then drops padding lines, turns any code other than 1 into
 * a failure, and dispatches on the "event" or "type" name. Unrecognised names go to the envelope
 * parser, which yields cues or completion. Lines that carry nothing usable return null, so the
 * caller can skip them. The read helpers accept numbers sent as strings and strings sent as
 * numbers.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace DalroTia.Resources.Helper;

/// <summary>
/// None is the default value an event carries when Kind is not set.
/// </summary>
internal enum SrtTranslateEventKind
{
    None,
    Meta,
    Cues,
    Done,
    Failed
}

/// <summary>
/// ReadCues only builds a cue when both Num and Content are present, so only Time can fall back to
/// its empty default.
/// </summary>
internal sealed class SrtTranslateCue
{
    public int Num { get; init; }
    public string Time { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
}

/// <summary>
/// Each Kind fills only some fields. Meta sets Total, From and To. Cues sets Offset, DoneCount and
/// Cues. Done sets Total, DoneCount, SrtId and SrtUrl. Failed sets Message.
/// </summary>
internal sealed class SrtTranslateEvent
{
    public SrtTranslateEventKind Kind { get; init; }
    public int Total { get; init; }
    public int DoneCount { get; init; }
    public int Offset { get; init; }
    public string? From { get; init; }
    public string? To { get; init; }
    public string? Message { get; init; }
    public int SrtId { get; init; }
    public string? SrtUrl { get; init; }
    /// <summary>
    /// This has no initializer, so it stays null on every event except the Cues kind.
    /// </summary>
    public IReadOnlyList<SrtTranslateCue> Cues { get; init; }

    /// <summary>
    /// A null, empty or whitespace-only message falls back to the generic text, so Message is never
    /// blank on a failure.
    /// </summary>
    public static SrtTranslateEvent Failed(string? message)
    {
        return new SrtTranslateEvent
        {
            Kind = SrtTranslateEventKind.Failed,
            Message = string.IsNullOrWhiteSpace(message) ? "Translate failed" : message
        };
    }
}

internal static class SrtTranslateStreamParser
{
    /// <summary>Incremental backend lines: meta, cues, done, error.</summary>
    public static SrtTranslateEvent? ParseLine(string line)
    {
        // Blank lines and lines that do not parse as a JSON object yield null rather than a
        // failure.
        if (!TryReadJson(line, out JObject? json))
        {
            return null;
        }

        var evt = ReadString(json!["event"]) ?? ReadString(json["type"]);
        // The padding comparison ignores case, but the switch below is case-sensitive, so "Meta"
        // falls through to the envelope path.
        if (string.Equals(evt, "_pad", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // This check runs before dispatch, so a line with code 0 fails whatever its event name. A
        // missing code is allowed here.
        int? code = ReadInt(json["code"]);
        if (code is not null && code != 1)
        {
            return SrtTranslateEvent.Failed(ReadErrorMessage(json));
        }

        switch (evt)
        {
            case "meta":
            {
                return new SrtTranslateEvent
                {
                    Kind = SrtTranslateEventKind.Meta,
                    Total = ReadInt(json["total"]) ?? 0,
                    From = ReadString(json["from"]),
                    To = ReadString(json["to"])
                };
            }

            case "cues":
            {
                var cues = ReadCues(json["cues"]);
                return new SrtTranslateEvent
                {
                    Kind = SrtTranslateEventKind.Cues,
                    Offset = ReadInt(json["offset"]) ?? 0,
                    DoneCount = ReadInt(json["done_count"]) ?? cues.Count,
                    Cues = cues
                };
            }

            case "done":
            {
                // A done event without any usable URL is reported as a failure, with the line's
                // message if it has one.
                var url = ReadDoneUrl(json);
                return string.IsNullOrWhiteSpace(url)
                    ? SrtTranslateEvent.Failed(ReadErrorMessage(json))
                    : CreateDoneEvent(json, url);
            }

            case "error":
                return SrtTranslateEvent.Failed(ReadErrorMessage(json));

            default:
                // Unknown or missing event names are tolerated without a code, unlike the public
                // envelope overload.
                return ParseEnvelope(json!, treatMissingCodeAsOk: true);
        }
    }

    /// <summary>Legacy nested envelope ({ code, data, cues, url } / srt_info).</summary>
    public static SrtTranslateEvent? ParseEnvelope(string line)
    {
        // This strict variant treats a missing code as a failure, so a legacy envelope must carry
        // code 1.
        return TryReadJson(line, out JObject? json)
            ? ParseEnvelope(json!, treatMissingCodeAsOk: false)
            : null;
    }

    private static bool TryReadJson(string line, out JObject? json)
    {
        json = null;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        try
        {
            // JObject.Parse throws for arrays, scalars and malformed text. The catch turns every
            // one of these into a false return.
            json = JObject.Parse(line.Trim());
        }
        catch
        {
            return false;
        }

        // Merge nested {"event": ..., "data": {...}} into the top-level shape.
        if (json["data"] is JObject data)
        {
            foreach (var property in data.Properties())
            {
                if (json[property.Name] is null)
                {
                    json[property.Name] = property.Value;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// The order matters. The code check comes first, then cues, then the URL, so a line with both
    /// cues and a URL yields only a Cues event. With neither, it returns null.
    /// </summary>
    private static SrtTranslateEvent? ParseEnvelope(JObject json, bool treatMissingCodeAsOk)
    {
        int? code = ReadInt(json["code"]);
        if (code.HasValue && code.Value != 1)
        {
            return SrtTranslateEvent.Failed(ReadErrorMessage(json));
        }

        if (!code.HasValue && !treatMissingCodeAsOk)
        {
            return SrtTranslateEvent.Failed(ReadErrorMessage(json));
        }

        var cues = ReadCues(json["cues"]);
        if (cues.Count > 0)
        {
            return new SrtTranslateEvent
            {
                Kind = SrtTranslateEventKind.Cues,
                Offset = ReadInt(json["offset"]) ?? 0,
                DoneCount = ReadInt(json["done_count"]) ?? cues.Count,
                Cues = cues
            };
        }

        var srtUrl = ReadDoneUrl(json);
        if (!string.IsNullOrWhiteSpace(srtUrl))
        {
            return CreateDoneEvent(json, srtUrl);
        }

        return null;
    }

    private static SrtTranslateEvent CreateDoneEvent(JObject json, string srtUrl)
    {
        return new SrtTranslateEvent
        {
            Kind = SrtTranslateEventKind.Done,
            Total = ReadInt(json["total"]) ?? 0,
            DoneCount = ReadInt(json["done_count"]) ?? 0,
            SrtId = ReadInt(json["srt_id"]) ?? ReadInt(json["sid"]) ?? ReadNestedInt(json["srt_info"], "sid") ?? 0,
            SrtUrl = srtUrl
        };
    }

    private static IReadOnlyList<SrtTranslateCue> ReadCues(JToken? token)
    {
        // Anything other than a non-empty array yields the shared empty array, never null.
        if (token is not JArray array || array.Count == 0)
        {
            return Array.Empty<SrtTranslateCue>();
        }

        var cues = new List<SrtTranslateCue>(array.Count);
        foreach (var item in array)
        {
            if (item is not JObject obj)
            {
                continue;
            }

            int? num = ReadInt(obj["num"]);
            string? content = ReadString(obj["content"]);
            // Items without a numeric num or any content are skipped silently. An empty-string
            // content still counts as present.
            if (!num.HasValue || content is null)
            {
                continue;
            }

            cues.Add(new SrtTranslateCue
            {
                Num = num.Value,
                Time = ReadString(obj["time"]) ?? string.Empty,
                Content = content
            });
        }

        return cues;
    }

    private static string? ReadDoneUrl(JObject json)
    {
        // The URL is looked up in this order: srt_url, url, srt_info.file_path, then srt_info.url.
        // The first non-null value wins, even if it is blank.
        return ReadString(json["srt_url"])
            ?? ReadString(json["url"])
            ?? ReadNestedString(json["srt_info"], "file_path")
            ?? ReadNestedString(json["srt_info"], "url");
    }

    private static string ReadErrorMessage(JObject json)
    {
        return ReadString(json["message"]) ?? ReadString(json["msg"]) ?? "Translate failed";
    }

    private static string? ReadNestedString(JToken? token, string name)
    {
        return token is JObject obj ? ReadString(obj[name]) : null;
    }

    private static int? ReadNestedInt(JToken? token, string name)
    {
        return token is JObject obj ? ReadInt(obj[name]) : null;
    }

    /// <summary>
    /// Float tokens are truncated toward zero, so 2.9 gives 2. Numeric strings are parsed with the
    /// invariant culture, and booleans, objects and unparseable strings give null.
    /// </summary>
    private static int? ReadInt(JToken? token)
    {
        if (token is null || token.Type == JTokenType.Null)
        {
            return null;
        }

        switch (token.Type)
        {
            case JTokenType.Integer:
                return token.Value<int>();
            case JTokenType.Float:
                return (int)token.Value<double>();
            case JTokenType.String:
            {
                string text = token.Value<string>() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(text))
                {
                    return null;
                }

                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                {
                    return value;
                }

                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long longValue) &&
                    longValue is >= int.MinValue and <= int.MaxValue)
                {
                    return (int)longValue;
                }

                return null;
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// Numbers and booleans come back as their text, for example 12 gives "12". Objects and arrays
    /// give null, and other scalar types fall back to ToString.
    /// </summary>
    private static string? ReadString(JToken? token)
    {
        if (token is null || token.Type == JTokenType.Null)
        {
            return null;
        }

        switch (token.Type)
        {
            case JTokenType.String:
                return token.Value<string>();
            case JTokenType.Integer:
            case JTokenType.Float:
            case JTokenType.Boolean:
                return token.ToString();
            default:
                return token.Type == JTokenType.Object || token.Type == JTokenType.Array
                    ? null
                    : token.ToString();
        }
    }
}
