/*
 * Models the data behind playlist detail and ranking screens and the per-episode quality choices
 * used for playback, and turns a raw quality-list API response into either HLS groups or a flat
 * list. Most classes are plain JSON-bound holders, and those deriving from BindableBase raise
 * change notifications only for the properties routed through SetProperty. ParseHLSFromList reads
 * data.list from the response and picks a format from its first element. It then either fills
 * QualityLstModel.hlsGroupedFiles with HLSGroupedFile groups, each an original QualityItemModel
 * plus M3U8Item video and audio lists, or replaces QualityLstModel.list with flattened
 * QualityItemModel rows. QualityItemModel then derives sorting and display values such as qly,
 * PlaybackQualityTier and mfid from the raw fields.
 */
using Newtonsoft.Json;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace DalroTia.Resources.Models;
/// <summary>
/// Plain data holder for the bbs_bind object nested in PlaylistDetailModel, and it raises no change
/// notifications.
/// </summary>
public class Bbs_bind
{
    public int id { get; set; }

    public int uid { get; set; }

    public int bbs_uid { get; set; }

    public string auth { get; set; }

    public string authkey { get; set; }

    public string formhash { get; set; }

    public int add_time { get; set; }
}

/// <summary>片单详情。</summary>
public class PlaylistDetailModel : BindableBase
{
    /// <summary>片单 ID。</summary>
    public int lid { get; set; }

    /// <summary>是否为当前用户的片单。</summary>
    public int ismine { get; set; }

    /// <summary>
    /// Backing field for is_collect. Going through SetProperty lets a bound view refresh when the
    /// collection state is toggled, unlike the neighbouring auto-properties, which raise nothing
    /// when set.
    /// </summary>
    private int _is_collect;
    /// <summary>是否被当前用户收藏。</summary>
    public int is_collect { get => _is_collect; set => SetProperty(ref _is_collect, value); }

    /// <summary>片单名称。</summary>
    public string name { get; set; }

    /// <summary>创建者用户 ID。</summary>
    public int uid { get; set; }

    /// <summary>创建者头像地址。</summary>
    public string avatar { get; set; }

    /// <summary>
    /// Backing field for count, which notifies so a displayed total can follow additions and
    /// removals without rebinding the whole model.
    /// </summary>
    private int _count;
    /// <summary>片单内影视总数。</summary>
    public int count { get => _count; set => SetProperty(ref _count, value); }

    /// <summary>发布状态。</summary>
    public int status { get; set; }

    /// <summary>描述信息。</summary>
    public string desc { get; set; }

    /// <summary>
    /// Backing field for collect_num, which notifies alongside is_collect so a collect or uncollect
    /// action can update both the flag and the counter in place.
    /// </summary>
    private int _collect_num;
    /// <summary>被收藏次数。</summary>
    public int collect_num { get => _collect_num; set => SetProperty(ref _collect_num, value); }

    /// <summary>
    /// Nullable, so a null comment count stays distinct from a real count of 0, and both raise
    /// change notifications when assigned.
    /// </summary>
    private int? _comment_count;
    /// <summary>评论总数。</summary>
    public int? comment_count { get => _comment_count; set => SetProperty(ref _comment_count, value); }

    /// <summary>创建时间的时间戳（秒）。</summary>
    public int dateline { get; set; }

    /// <summary>创建者昵称。</summary>
    public string username { get; set; }

    /// <summary>创建者用户组。</summary>
    public string rank { get; set; }

    /// <summary>BBS 绑定信息。</summary>
    public Bbs_bind bbs_bind { get; set; }

    /// <summary>创建者邮箱。</summary>
    public string email { get; set; }

    /// <summary>图片列表。</summary>
    public ObservableCollection<string> imgArr { get; set; }

    /// <summary>缩略图列表。</summary>
    public List<string> imgArr_min { get; set; }

    /// <summary>原图列表。</summary>
    public List<string> imgArr_org { get; set; }

    /// <summary>影视列表。</summary>
    public List<string> movieArr { get; set; }

    /// <summary>来源标识。</summary>
    public string mark { get; set; }

    /// <summary>
    /// _list is itself a public auto-property, so it is visible to serializers and bindings as well
    /// as list, which reads and writes through it.
    /// </summary>
    public ObservableCollection<MTDetailModel> _list { get; set; }

    /// <summary>片单内包含的影视列表。</summary>
    public ObservableCollection<MTDetailModel> list
    {
        // Creates an empty collection on first read, so list never returns null. After list is
        // assigned null, the next read stores and returns a fresh empty collection.
        get => _list ??= [];
        set => _list = value;
    }

    /// <summary>Skeleton placeholder row before the full model is loaded.</summary>
    public bool IsSkeletonScreen { get; set; } = false;
}

/// <summary>片单排行分页。</summary>
public class PlaylistRankModel : BindableBase
{
    /// <summary>当前页码。</summary>
    public int Page { get; set; }

    /// <summary>是否最后一页。</summary>
    public bool LastPage { get; set; }

    /// <summary>
    /// Backing field for IsLoadingMore, which notifies so a loading indicator can follow paging.
    /// Page and LastPage are plain properties and raise nothing when changed.
    /// </summary>
    private bool _isLoadingMore;
    /// <summary>正在加载更多。</summary>
    public bool IsLoadingMore { get => _isLoadingMore; set => SetProperty(ref _isLoadingMore, value); }

    /// <summary>
    /// Backing field for List. Only replacing the whole collection goes through SetProperty, and
    /// additions to the existing ObservableCollection are reported by the collection itself.
    /// </summary>
    private ObservableCollection<PlaylistDetailModel> _list;
    /// <summary>片单列表。</summary>
    public ObservableCollection<PlaylistDetailModel> List { get => _list; set => SetProperty(ref _list, value); }
}

/// <summary>分类下的片单。</summary>
public class MovielistItem : PlaylistDetailModel
{
    /// <summary>ID。</summary>
    public int id { get; set; }

    /// <summary>影视总数。</summary>
    public new int total { get; set; }

    /// <summary>封面。</summary>
    public string cover { get; set; }

    /// <summary>更新时间（时间戳）。</summary>
    public int update_time { get; set; }

    /// <summary>显示排序。</summary>
    public int displayorder { get; set; }

    /// <summary>Skeleton placeholder row before a category row is loaded.</summary>
    public bool IsSkeletonScreen { get; set; } = false;
}

/// <summary>片单分类模型。</summary>
public class MovielistClassifyItem
{
    /// <summary>分类代码。</summary>
    public int code { get; set; }

    /// <summary>分类标识。</summary>
    public string type { get; set; }

    /// <summary>分类名称。</summary>
    public string name { get; set; }

    /// <summary>是否还有更多片单。</summary>
    public int ismore { get; set; }

    /// <summary>片单列表。</summary>
    public List<MovielistItem> list { get; set; }
}

/// <summary>
/// One file at a given quality for a Season and Episode. Only IsSelected and IsDownloaded raise
/// notifications, and every other field is filled from JSON or by ParseHLSFromList.
/// </summary>
public class QualityItemModel : BindableBase
{
    private bool _isSelected;
    private bool _isDownloaded;

    public int Season { get; set; }

    public int Episode { get; set; }

    public string path { get; set; }

    /// <summary>播放清晰度(360p、480p、720p、720p+、1080p、1080p+、2K、4K、org)。</summary>
    public string quality { get; set; }

    public string m3u8_url { get; set; }

    /// <summary>判断是否是HLS自适应流。</summary>
    public bool isHLS
    {
        get
        {
            if (string.IsNullOrWhiteSpace(m3u8_url))
                return false;

            // grouped_hls是特殊标识，不是URL
            if (m3u8_url.Equals("grouped_hls", StringComparison.OrdinalIgnoreCase))
                return false;

            // 检查是否是.m3u8文件或HLS URL
            return m3u8_url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase) ||
                   m3u8_url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   m3u8_url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }
    }

    public VideoQualityEnum qly
    {
        get
        {
            // A missing or whitespace-only quality is treated as the original tier rather than as
            // Auto.
            if (string.IsNullOrWhiteSpace(quality))
                return VideoQualityEnum.ORG;

            // Matches the lower-cased, trimmed text. For example, "1080P+ " becomes "1080p+" and
            // maps to OneK, while an unlisted value such as "1440p" falls through to Auto.
            return quality.ToLower().Trim() switch
            {
                "org" => VideoQualityEnum.ORG,
                "4k" => VideoQualityEnum.FourK,
                "8k" => VideoQualityEnum.EightK,
                "2k" => VideoQualityEnum.TwoK,
                "1080p" or "1080p+" => VideoQualityEnum.OneK,
                "720p+" or "720p" => VideoQualityEnum.SevenP,
                "480p" => VideoQualityEnum.FourP,
                "360p" => VideoQualityEnum.ThreeP,
                "auto" => VideoQualityEnum.Auto, // 兼容旧数据或自适应线路
                _ => VideoQualityEnum.Auto // 未知值也走自适应线路
            };
        }
    }

    /// <summary>用于播放排序：original=1 视为原画。</summary>
    public VideoQualityEnum PlaybackQualityTier
    {
        get
        {
            // The original flag overrides the quality text. A row with quality "720p" and original
            // 1 sorts as ORG, and every other row keeps its qly value.
            if (original == 1)
            {
                return VideoQualityEnum.ORG;
            }

            return qly;
        }
    }

    /// <summary>清晰度为 ORG 但不是原画文件时显示次要角标。</summary>
    public bool ShowSecondaryOrgBadge => qly == VideoQualityEnum.ORG && original != 1;

    /// <summary>视频格式(mkv/mp4/webm)。</summary>
    public string format { get; set; }

    /// <summary>
    /// size is display text, while size_bytes is numeric. ParseHLSFromList sets size_bytes for an
    /// original file from an integer file_size and stores null when that value is 0 or negative.
    /// </summary>
    public string size { get; set; }

    /// <summary>字节数。</summary>
    public long? size_bytes { get; set; }
    /// <summary>
    /// vip_only, count, dateline and fid are copied from JSON as-is. fid and dateline are also the
    /// values that HLS rows inherit from their group's original file.
    /// </summary>
    public int vip_only { get; set; }

    public int count { get; set; }

    public long dateline { get; set; }

    public int fid { get; set; }

    /// <summary>文件ID。</summary>
    public int mmfid { get; set; }

    /// <summary>
    /// Fallback identifier read by mfid whenever mmfid is 0.
    /// </summary>
    public int tmfid { get; set; }

    /// <summary>文件ID。</summary>
    public int mfid
    {
        get
        {
            // Zero counts as missing. For example, mmfid 0 with tmfid 57 yields 57, while mmfid 12
            // yields 12 whatever tmfid holds.
            if (mmfid == 0)
            {
                return tmfid;
            }
            return mmfid;
        }
    }

    /// <summary>是否是h265格式,是為1。</summary>
    public int h265 { get; set; }

    /// <summary>是否是hdr格式,是为1。</summary>
    public int hdr { get; set; }

    /// <summary>是否是原画格式,是为1。</summary>
    public int original { get; set; }

    /// <remarks>格式：影片名称.S01E02.清晰度.webrip.mp4</remarks>
    public string filename { get; set; }

    /// <summary>用来判断是否vip连接,大于0为vip链接。</summary>
    public int vip_link { get; set; }

    /// <summary>视频帧率。</summary>
    public int fps { get; set; }

    /// <summary>视频的码率</summary>
    public string bitstream { get; set; }

    /// <summary>
    /// Pixel dimensions as received, with no derived values computed from them here.
    /// </summary>
    public int width { get; set; }
    public int height { get; set; }

    /// <summary>是否选中</summary>
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    /// <summary>是否已下载完成</summary>
    public bool IsDownloaded { get => _isDownloaded; set => SetProperty(ref _isDownloaded, value); }
}

/// <summary>
/// Carries either the flat list of quality rows or, for grouped responses, hlsGroupedFiles. hasHLS
/// is how callers tell the two shapes apart.
/// </summary>
public class QualityLstModel : BindableBase
{
    /// <summary>
    /// Flat quality rows. ParseHLSFromList replaces this with an empty list when it builds HLS
    /// groups, and with its own rows for the plain format.
    /// </summary>
    public List<QualityItemModel> list { get; set; }

    /// <summary>HLS分组文件列表（如果使用新格式）。</summary>
    [JsonProperty("hls_grouped_files")]
    public List<HLSGroupedFile> hlsGroupedFiles { get; set; }

    /// <summary>原始JSON列表。</summary>
    [JsonIgnore]
    private List<object> _rawList { get; set; }

    /// <summary>判断是否使用HLS分组格式。</summary>
    public bool hasHLS => hlsGroupedFiles != null && hlsGroupedFiles.Count > 0;

    /// <summary>从API响应中解析HLS分组数据（如果存在）。</summary>
    public static void ParseHLSFromList(QualityLstModel model, string jsonResponse)
    {
        // Nothing is done for a null model or a blank response. A model that already has groups is
        // left alone, so calling this twice does not rebuild or duplicate them.
        if (model == null || string.IsNullOrWhiteSpace(jsonResponse))
            return;

        // 如果已经解析过HLS数据，不再重复解析
        if (model.hlsGroupedFiles != null && model.hlsGroupedFiles.Count > 0)
            return;

        // Every exception is swallowed. Because the model is only assigned after the loops finish,
        // a failure part-way leaves both hlsGroupedFiles and list exactly as they were.
        try
        {
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(jsonResponse);
            // Expects an object with data.list as an array. Any other shape gives a null here and
            // leaves the model unchanged.
            var dataArray = json?["data"]?["list"] as Newtonsoft.Json.Linq.JArray;

            if (dataArray != null && dataArray.Count > 0)
            {
                // The format is decided from the first element only. If it has hls_quality_list,
                // every element is parsed as an HLS group, otherwise quality_list on the first
                // element selects the flat format.
                var firstData = dataArray[0] as Newtonsoft.Json.Linq.JObject;

                // 检查是否有 hls_quality_list（新格式）
                if (firstData?["hls_quality_list"] != null)
                {
                    var groupedFiles = new List<HLSGroupedFile>();

                    // 解析每个分组
                    foreach (var itemToken in dataArray)
                    {
                        // Elements that are not JSON objects are skipped in both branches.
                        if (itemToken is not Newtonsoft.Json.Linq.JObject item)
                            continue;

                        var groupedFile = new HLSGroupedFile();

                        // 解析 org_file
                        if (item["org_file"] is Newtonsoft.Json.Linq.JObject orgFile)
                        {
                            // 先克隆JObject并移除bitstream字段，避免反序列化bitstream类型转换问题
                            var orgJson = orgFile.DeepClone() as Newtonsoft.Json.Linq.JObject;
                            // The bitstream field is removed from a clone before deserializing.
                            // The untouched orgFile token is still read afterwards for path,
                            // quality, file_size and the bitstream value itself.
                            if (orgJson?["bitstream"] != null)
                            {
                                orgJson.Remove("bitstream");
                            }
                            
                            groupedFile.orgFile =
                                Newtonsoft.Json.JsonConvert.DeserializeObject<QualityItemModel>(orgJson?.ToString() ?? orgFile.ToString());
                            
                            if (groupedFile.orgFile != null)
                            {
                                // path is taken from the raw token, or "" when absent. original is
                                // forced to 1, so PlaybackQualityTier reports ORG for this file.
                                groupedFile.orgFile.path = orgFile["path"]?.ToString() ?? "";
                                groupedFile.orgFile.original = 1; // 原画标识
                                
                                // real_quality 缺失时使用 quality 字段
                                if (orgFile["real_quality"] == null || orgFile["real_quality"]!.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                                {
                                    // When real_quality is missing or JSON null, the raw quality
                                    // text is copied over the deserialized value.
                                    var qualityField = orgFile["quality"]?.ToString();
                                    if (!string.IsNullOrWhiteSpace(qualityField))
                                    {
                                        groupedFile.orgFile.quality = qualityField; // "org"
                                    }
                                }
                                
                                // A quality that is still blank after that step becomes "org", so
                                // qly resolves to ORG rather than the default.
                                if (string.IsNullOrWhiteSpace(groupedFile.orgFile.quality))
                                {
                                    groupedFile.orgFile.quality = "org"; // 最终兜底
                                }

                                // Only an integer file_size is used. A value of 0 or less stores
                                // null, and other token types leave size_bytes as deserialized.
                                if (orgFile["file_size"] != null && orgFile["file_size"]!.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                                {
                                    var org_fs = orgFile["file_size"]!.ToObject<long>();
                                    groupedFile.orgFile.size_bytes = org_fs > 0 ? org_fs : null;
                                }
                                
                                // 单独解析bitstream（处理int类型）
                                if (orgFile["bitstream"] != null)
                                {
                                    // An integer bitstream is taken as KiB per second and turned
                                    // into text with binary units. For example, 2048 gives
                                    // 2,097,152 bytes per second, which is at least 1 MiB, so the
                                    // text is "2.0MB/s", and 512 gives "512.0KB/s". A value of 0
                                    // or less yields "".
                                    if (orgFile["bitstream"]!.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                                    {
                                        var bitstreamInt = orgFile["bitstream"]!.ToObject<int>();
                                        if (bitstreamInt > 0)
                                        {
                                            var bytesPerSecond = bitstreamInt * 1024L;
                                            double size;
                                            string unit;
                                            if (bytesPerSecond >= 1024 * 1024 * 1024)
                                            {
                                                size = bytesPerSecond / (1024.0 * 1024 * 1024);
                                                unit = "GB";
                                            }
                                            else if (bytesPerSecond >= 1024 * 1024)
                                            {
                                                size = bytesPerSecond / (1024.0 * 1024);
                                                unit = "MB";
                                            }
                                            else if (bytesPerSecond >= 1024)
                                            {
                                                size = bytesPerSecond / 1024.0;
                                                unit = "KB";
                                            }
                                            else
                                            {
                                                size = bytesPerSecond;
                                                unit = "Bytes";
                                            }
                                            groupedFile.orgFile.bitstream = string.Format(CultureInfo.InvariantCulture, "{0:F1}{1}/s", size, unit);
                                        }
                                        else
                                        {
                                            groupedFile.orgFile.bitstream = "";
                                        }
                                    }
                                    else if (orgFile["bitstream"]!.Type == Newtonsoft.Json.Linq.JTokenType.String)
                                    {
                                        // A string bitstream is copied verbatim without unit
                                        // conversion.
                                        var bitstreamStr = orgFile["bitstream"]!.ToString();
                                        groupedFile.orgFile.bitstream = bitstreamStr;
                                    }
                                }
                            }
                        }

                        // 解析 hls_quality_list
                        if (item["hls_quality_list"] is Newtonsoft.Json.Linq.JArray hlsList)
                        {
                            // Both lists are created whenever hls_quality_list is an array, even
                            // if no usable rows follow.
                            groupedFile.qualityList = new List<M3U8Item>();
                            groupedFile.audioList = new List<M3U8Item>();

                            foreach (var hlsItemToken in hlsList)
                            {
                                if (hlsItemToken is not Newtonsoft.Json.Linq.JObject hlsItem)
                                    continue;

                                // 先读取 is_h265 字段（在反序列化之前）
                                int isH265Value = 0;
                                // The first key present among is_h265, isH265 and h265 is used. It
                                // is read from the raw item because the value is needed before
                                // format is stripped.
                                var isH265Token = hlsItem["is_h265"] ?? hlsItem["isH265"] ?? hlsItem["h265"];
                                if (isH265Token != null)
                                {
                                    try
                                    {
                                        // Integers, numeric strings and booleans become 0 or 1
                                        // style values. A non-numeric string, or any conversion
                                        // that throws, leaves the value at 0.
                                        if (isH265Token.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                                        {
                                            isH265Value = isH265Token.ToObject<int>();
                                        }
                                        else if (isH265Token.Type == Newtonsoft.Json.Linq.JTokenType.String)
                                        {
                                            if (int.TryParse(isH265Token.ToString(), out int parsed))
                                            {
                                                isH265Value = parsed;
                                            }
                                        }
                                        else if (isH265Token.Type == Newtonsoft.Json.Linq.JTokenType.Boolean)
                                        {
                                            isH265Value = isH265Token.ToObject<bool>() ? 1 : 0;
                                        }
                                        else
                                        {
                                            isH265Value = isH265Token.ToObject<int>();
                                        }
                                    }
                                    catch
                                    {
                                        // 转换失败，保持为0
                                    }
                                }
                                else
                                {
                                    // is_h265字段不存在时，尝试从format字段判断
                                    var formatToken = hlsItem["format"];
                                    if (formatToken != null)
                                    {
                                        // Without an h265 key, a format of "h265" or "hevc", in
                                        // any case, marks the row as H.265.
                                        var formatStr = formatToken.ToString().ToLower();
                                        if (formatStr == "h265" || formatStr == "hevc")
                                        {
                                            isH265Value = 1;
                                        }
                                    }
                                }

                                // 创建修改后的JSON副本（移除format字段，避免反序列化时类型不匹配）
                                var hlsJsonObj = hlsItem.DeepClone() as Newtonsoft.Json.Linq.JObject;
                                // format is removed from a clone before deserializing. The raw
                                // hlsItem still keeps it for the audio fallback below.
                                if (hlsJsonObj?["format"] != null)
                                {
                                    hlsJsonObj.Remove("format");
                                }

                                // 反序列化HLS项（已移除format字段，避免类型转换问题）
                                var hlsItemModel = Newtonsoft.Json.JsonConvert.DeserializeObject<M3U8Item>(
                                    hlsJsonObj?.ToString() ?? hlsItem.ToString());

                                if (hlsItemModel != null)
                                {
                                    // 获取m3u8下载地址（download_url 或 url）
                                    if (string.IsNullOrWhiteSpace(hlsItemModel.m3u8_url) && hlsItem["download_url"] != null)
                                    {
                                        hlsItemModel.m3u8_url = hlsItem["download_url"]!.ToString();
                                    }

                                    // ⭐ 设置 is_h265 字段
                                    hlsItemModel.is_h265 = isH265Value;
                                    
                                    // 非音频项根据is_h265设置format字段
                                    if (hlsItemModel.type != "audio")
                                    {
                                        // For every row whose type is not exactly "audio"
                                        // (case-sensitive), format is overwritten with h265 or
                                        // h264 from the flag, so the server's format text is not
                                        // kept for video rows.
                                        if (isH265Value == 1)
                                        {
                                            hlsItemModel.format = "h265";
                                        }
                                        else
                                        {
                                            hlsItemModel.format = "h264";
                                        }
                                    }
                                    
                                    // 对于audio类型，format为空时使用API返回的音频格式（如ac3, aac等）
                                    if (hlsItemModel.type == "audio" && string.IsNullOrWhiteSpace(hlsItemModel.format) && hlsItem["format"] != null)
                                    {
                                        // Audio rows have a blank format at this point because the
                                        // clone lacked it, so the server value such as ac3 or aac
                                        // is restored from the raw item.
                                        hlsItemModel.format = hlsItem["format"]!.ToString();
                                    }
                                    
                                    // 单独解析bitrate（处理int类型）
                                    if (hlsItem["bitrate"] != null)
                                    {
                                        // A string bitrate is kept as-is. A positive integer is
                                        // stored as its digits, an integer of 0 or less becomes
                                        // "", and any other token type keeps its raw text.
                                        var bitrateToken = hlsItem["bitrate"];
                                        if (bitrateToken!.Type == Newtonsoft.Json.Linq.JTokenType.String)
                                        {
                                            hlsItemModel.bitrate = bitrateToken.ToString();
                                        }
                                        else if (bitrateToken.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                                        {
                                            var bitrateInt = bitrateToken.ToObject<int>();
                                            hlsItemModel.bitrate = bitrateInt > 0 ? bitrateInt.ToString() : "";
                                        }
                                        else
                                        {
                                            hlsItemModel.bitrate = bitrateToken.ToString();
                                        }
                                    }

                                    // file_size（整数，0 表示无效）
                                    if (hlsItem["file_size"] != null && hlsItem["file_size"]!.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                                    {
                                        // Only integer file_size values are used, and anything not
                                        // positive is stored as 0.
                                        var rowFileSize = hlsItem["file_size"]!.ToObject<long>();
                                        hlsItemModel.file_size = rowFileSize > 0 ? rowFileSize : 0;
                                    }

                                    // 继承org_file中的文件ID和文件名（用于关联）
                                    if (hlsItemModel.fid == 0 && groupedFile.orgFile != null)
                                    {
                                        // Rows with no fid, fileName or dateline inherit them from
                                        // the group's original file. This works only because
                                        // org_file is parsed before hls_quality_list within the
                                        // same item.
                                        hlsItemModel.fid = groupedFile.orgFile.fid;
                                    }
                                    if (string.IsNullOrWhiteSpace(hlsItemModel.fileName) && groupedFile.orgFile != null)
                                    {
                                        hlsItemModel.fileName = groupedFile.orgFile.filename ?? "";
                                    }
                                    if (hlsItemModel.dateline == 0 && groupedFile.orgFile != null)
                                    {
                                        hlsItemModel.dateline = groupedFile.orgFile.dateline;
                                    }

                                    // 根据类型分别添加到对应的列表
                                    if (hlsItemModel.type == "audio")
                                    {
                                        // Rows are split by the exact type "audio". Any other
                                        // type, including a missing one, is treated as a video
                                        // quality.
                                        groupedFile.audioList.Add(hlsItemModel);
                                    }
                                    else
                                    {
                                        groupedFile.qualityList.Add(hlsItemModel);
                                    }
                                }
                            }
                        }

                        // 只有当有质量选项时才添加
                        if (groupedFile.qualityList != null && groupedFile.qualityList.Count > 0)
                        {
                            // A group is kept only if it has at least one video row, so a group
                            // carrying audio rows alone is dropped.
                            groupedFiles.Add(groupedFile);
                        }
                    }

                    if (groupedFiles.Count > 0)
                    {
                        // Groups are stored only when at least one survived. list is emptied at
                        // the same time so the flat and grouped shapes are never both populated by
                        // this method.
                        model.hlsGroupedFiles = groupedFiles;
                        // list 设为空列表，确保能正确识别为 HLS 分组格式
                        model.list = new List<QualityItemModel>();
                    }
                }
                else if (firstData?["quality_list"] != null)
                {
                    // 有quality_list，说明是普通视频格式（不是HLS分组）
                    var normalList = new List<QualityItemModel>();
                    
                    // For each element, the org_file row is appended first and then every
                    // quality_list row in order, giving one flat list across all elements.
                    foreach (var itemToken in dataArray)
                    {
                        if (itemToken is not Newtonsoft.Json.Linq.JObject item)
                            continue;
                        
                        // 解析org_file（原文件）
                        if (item["org_file"] is Newtonsoft.Json.Linq.JObject orgFile)
                        {
                            // Deserialized from the full token, so original and quality are taken
                            // as sent. An integer bitstream is afterwards replaced with the same
                            // KiB-per-second text as in the HLS branch.
                            var orgFileModel = Newtonsoft.Json.JsonConvert.DeserializeObject<QualityItemModel>(orgFile.ToString());
                            if (orgFileModel != null)
                            {
                                // 单独解析bitstream（处理int类型）
                                if (orgFile["bitstream"] != null && orgFile["bitstream"]!.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                                {
                                    var bitstreamInt = orgFile["bitstream"]!.ToObject<int>();
                                    if (bitstreamInt > 0)
                                    {
                                        var bytesPerSecond = bitstreamInt * 1024L;
                                        double size;
                                        string unit;
                                        if (bytesPerSecond >= 1024 * 1024 * 1024)
                                        {
                                            size = bytesPerSecond / (1024.0 * 1024 * 1024);
                                            unit = "GB";
                                        }
                                        else if (bytesPerSecond >= 1024 * 1024)
                                        {
                                            size = bytesPerSecond / (1024.0 * 1024);
                                            unit = "MB";
                                        }
                                        else if (bytesPerSecond >= 1024)
                                        {
                                            size = bytesPerSecond / 1024.0;
                                            unit = "KB";
                                        }
                                        else
                                        {
                                            size = bytesPerSecond;
                                            unit = "Bytes";
                                        }
                                        orgFileModel.bitstream = string.Format(CultureInfo.InvariantCulture, "{0:F1}{1}/s", size, unit);
                                    }
                                }
                                // Only a successfully deserialized original row is added.
                                normalList.Add(orgFileModel);
                            }
                        }
                        
                        // 解析quality_list（所有清晰度列表）
                        if (item["quality_list"] is Newtonsoft.Json.Linq.JArray qualityList)
                        {
                            foreach (var qualityItemToken in qualityList)
                            {
                                // qualityObj is null for a non-object entry, which skips the
                                // bitstream step for that row.
                                var qualityModel = Newtonsoft.Json.JsonConvert.DeserializeObject<QualityItemModel>(qualityItemToken.ToString());
                                if (qualityModel != null)
                                {
                                    // 单独解析bitstream（处理int类型）
                                    var qualityObj = qualityItemToken as Newtonsoft.Json.Linq.JObject;
                                    if (qualityObj?["bitstream"] != null && qualityObj["bitstream"]!.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                                    {
                                        var bitstreamInt = qualityObj["bitstream"]!.ToObject<int>();
                                        if (bitstreamInt > 0)
                                        {
                                            var bytesPerSecond = bitstreamInt * 1024L;
                                            double size;
                                            string unit;
                                            if (bytesPerSecond >= 1024 * 1024 * 1024)
                                            {
                                                size = bytesPerSecond / (1024.0 * 1024 * 1024);
                                                unit = "GB";
                                            }
                                            else if (bytesPerSecond >= 1024 * 1024)
                                            {
                                                size = bytesPerSecond / (1024.0 * 1024);
                                                unit = "MB";
                                            }
                                            else if (bytesPerSecond >= 1024)
                                            {
                                                size = bytesPerSecond / 1024.0;
                                                unit = "KB";
                                            }
                                            else
                                            {
                                                size = bytesPerSecond;
                                                unit = "Bytes";
                                            }
                                            qualityModel.bitstream = string.Format(CultureInfo.InvariantCulture, "{0:F1}{1}/s", size, unit);
                                        }
                                    }
                                    normalList.Add(qualityModel);
                                }
                            }
                        }
                    }
                    
                    // list is replaced only when rows were produced. An empty result keeps
                    // whatever list already held.
                    if (normalList.Count > 0)
                    {
                        model.list = normalList;
                    }
                }
            }
        }
        catch (Exception)
        {
            // 解析失败，保持原有逻辑
        }
    }
}

/// <summary>HLS分组文件（包含org_file和hls_quality_list）。</summary>
public class HLSGroupedFile : BindableBase
{
    /// <summary>
    /// The original file of the group, with original set to 1 by ParseHLSFromList. fid and mmfid
    /// below read from it and return 0 when it is null.
    /// </summary>
    [JsonProperty("org_file")]
    public QualityItemModel orgFile { get; set; }

    /// <summary>视频质量列表。</summary>
    [JsonProperty("hls_quality_list")]
    public List<M3U8Item> qualityList { get; set; }

    /// <summary>音频轨道列表（type为"audio"）。</summary>
    [JsonProperty("hls_audio_list")]
    public List<M3U8Item> audioList { get; set; }

    /// <summary>文件ID（org_file 的 fid）。</summary>
    public int fid => orgFile?.fid ?? 0;

    /// <summary>文件ID（org_file 的 mmfid）。</summary>
    public int mmfid => orgFile?.mmfid ?? 0;

    /// <summary>
    /// Backing field for isExpanded, the one property of the group that notifies, so a view can
    /// expand or collapse the group in place.
    /// </summary>
    private bool _isExpanded;

    public bool isExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }
}
