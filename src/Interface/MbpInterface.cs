using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using RestSharp;

namespace DalroTia.Resources.Interface
{
    /// <summary>
    /// 业务接口。每个方法的 module 即方法名去掉 Async；参数按服务端字段名放入字典，
    /// 交给 IFHandle 补全公共参数并发送，返回响应原文。
    /// </summary>
    public static class MbpInterface
    {
        /// <summary>
        /// 评论所属对象：影视按 box_type + mid，片单按 lid，演员按 actor_id。
        /// </summary>
        private static Dictionary<string, object> CommentTarget(string module, object detail)
        {
            // The module comes first, and the target fields follow according to the runtime type
            // of detail.
            var dic = new Dictionary<string, object> { { "module", module } };
            // A detail of any other type, or null, adds no target fields. The request then carries
            // only module and whatever the caller adds.
            switch (detail)
            {
                case MTDetailModel mtDetail:
                    // Films and shows are keyed by box_type plus the model's id, which is sent as
                    // mid.
                    dic.Add("box_type", mtDetail.box_type);
                    dic.Add("mid", mtDetail.id);
                    break;
                case PlaylistDetailModel playlist:
                    dic.Add("lid", playlist.lid);
                    break;
                case ActorModel actor:
                    dic.Add("actor_id", actor.actor_id);
                    break;
            }
            // The same dictionary is returned so callers can append their own fields before
            // sending.
            return dic;
        }

        #region 登录与设备

        /// <summary>获取验证码登录的配对码</summary>
        public static Task<string> Add_captchaAsync()
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Add_captcha" },
            });

        /// <summary>登记二维码登录（二维码内容为本机 open_udid）</summary>
        public static Task<string> Add_qrcodeAsync()
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Add_qrcode" },
            });

        /// <summary>轮询验证码登录结果</summary>
        public static Task<string> Login_captcha_v2Async(int? code)
        {
            var dic = new Dictionary<string, object> { { "module", "Login_captcha_v2" } };
            // code is left out entirely when null rather than sent as an empty value.
            if (code != null) dic.Add("code", code);
            return IFHandle.ApiCertificateGetRequestAsync(dic);
        }

        /// <summary>轮询二维码登录结果</summary>
        public static Task<string> Login_qrcode_v2Async()
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Login_qrcode_v2" },
            });

        /// <summary>Google 登录</summary>
        public static Task<string> Login_googleAsync(string id_token)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Login_google" },
                { "id_token", id_token },
            });

        /// <summary>退出登录</summary>
        public static Task<string> Login_outAsync(string open_udid)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Login_out" },
                { "open_udid", open_udid },
            });

        /// <summary>登记本机设备</summary>
        public static Task<string> DeviceAsync()
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Device" },
            });

        /// <summary>从账号中移除设备</summary>
        public static Task<string> Device_deleteAsync(string open_udid, int id)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Device_delete" },
                { "open_udid", open_udid },
                { "id", id },
            });

        /// <summary>用户信息</summary>
        public static Task<string> UserinfoAsync()
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Userinfo" },
            });

        /// <summary>刷新 session_key；由 TokenRefresher 在刷新过程中调用，故不再触发刷新</summary>
        public static Task<string> User_tokenAsync()
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "User_token" },
            }, skipTokenRefresh: true);

        /// <summary>网页登录授权 auth</summary>
        public static Task<string> Auth_tokenAsync()
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Auth_token" },
            });

        /// <summary>结束家庭成员设备的投屏</summary>
        public static Task<string> Family_playing_device_deleteAsync(int master_uid, string device_udid, string device_model, string device_name)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Family_playing_device_delete" },
                { "master_uid", master_uid },
                { "device_udid", device_udid },
                { "device_model", device_model },
                { "device_name", device_name },
            });

        /// <summary>家庭投屏检测</summary>
        public static Task<string> Family_playing_feedbackAsync(int master_uid, int box_type, int mid, int season, int episode)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Family_playing_feedback" },
                { "master_uid", master_uid },
                { "box_type", box_type },
                { "mid", mid },
                { "season", season },
                { "episode", episode },
            });

        #endregion

        #region 网络

        /// <summary>测速服务器列表</summary>
        public static Task<string> Test_network_url_v2Async()
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Test_network_url_v2" },
            });

        /// <summary>本机 IP 信息</summary>
        public static Task<string> Ip_infoAsync()
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Ip_info" },
            });

        #endregion

        #region 首页与列表

        /// <summary>首页分类列表</summary>
        public static Task<string> Home_list_type_v5Async(string type, int page, int pagelimit)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Home_list_type_v5" },
                { "type", type },
                { "page", page },
                { "pagelimit", pagelimit },
            });

        /// <summary>首页广告</summary>
        public static Task<string> Advertisement_v3Async()
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Advertisement_v3" },
            });

        /// <summary>消息中心文章列表</summary>
        public static Task<string> Article_listAsync(int page, int pagelimit)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Article_list" },
                { "page", page },
                { "pagelimit", pagelimit },
            });

        /// <summary>分类列表</summary>
        public static Task<string> Cat_listAsync()
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Cat_list" },
            });

        /// <summary>国家列表</summary>
        public static Task<string> Movie_country_listAsync(int box_type)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Movie_country_list" },
                { "box_type", box_type },
            });

        /// <summary>电影筛选列表</summary>
        public static Task<string> Movie_list_v2Async(int page, int page_size, string orderby, string movie_ratings, string quality,
            string year_range, int[] cat, string[] country, string imdb_range, string tomato_meter_range)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Movie_list_v2" },
                { "page", page },
                { "page_size", page_size },
                { "orderby", orderby },
                { "movie_ratings", movie_ratings },
                { "quality", quality },
                { "year_range", year_range },
                { "cat", cat },
                { "country", country },
                { "imdb_range", imdb_range },
                { "tomato_meter_range", tomato_meter_range },
            });

        /// <summary>电视剧筛选列表</summary>
        public static Task<string> TV_list_v2Async(int page, int page_size, string orderby, string tv_ratings, string year_range,
            int[] cat, string[] country, string imdb_range, string tomato_meter_range)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "TV_list_v2" },
                { "page", page },
                { "page_size", page_size },
                { "orderby", orderby },
                { "tv_ratings", tv_ratings },
                { "year_range", year_range },
                { "cat", cat },
                { "country", country },
                { "imdb_range", imdb_range },
                { "tomato_meter_range", tomato_meter_range },
            });

        /// <summary>榜单列表（type：1 电影，2 电视剧）</summary>
        public static Task<string> Top_listAsync(int type)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Top_list" },
                { "type", type },
            });

        /// <summary>榜单内的影视</summary>
        public static Task<string> Top_list_MovieTvAsync(int type, string top, int page, int page_size)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Top_list_MovieTv" },
                { "type", type },
                { "top", top },
                { "page", page },
                { "page_size", page_size },
            });

        #endregion

        #region 搜索

        /// <summary>搜索（type：all、movie、tv、actor、playlists）</summary>
        public static Task<string> Search5Async(this string keyword, string type, int page, int pagelimit, string orderby = "",
            string year = "", string cat_id = "", string country = "", string quality = "", string rating = "")
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Search5" },
                { "keyword", keyword },
                { "type", type },
                { "page", page },
                { "pagelimit", pagelimit },
                { "orderby", orderby },
                { "year", year },
                { "cat_id", cat_id },
                { "country", country },
                { "quality", quality },
                { "rating", rating },
            });

        /// <summary>搜索联想</summary>
        public static Task<string> Autocomplate2Async(string keyword, int page, int pagelimit, string type)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Autocomplate2" },
                { "keyword", keyword },
                { "page", page },
                { "pagelimit", pagelimit },
                { "type", type },
            });

        /// <summary>热门搜索</summary>
        public static Task<string> Search_hotAsync(string type, int page, int pagelimit)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Search_hot" },
                { "type", type },
                { "page", page },
                { "pagelimit", pagelimit },
            });

        /// <summary>搜索记录（action：get 获取，del 删除；id 为 0 时清空）</summary>
        public static Task<string> My_search_recordAsync(int page, int pagelimit, string action, int id = 0)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "My_search_record" },
                { "page", page },
                { "pagelimit", pagelimit },
                { "action", action },
                { "id", id },
            });

        #endregion

        #region 影视详情

        /// <summary>影视详情；lang 为空时使用公共参数中的语言</summary>
        public static Task<string> MovieTV_detailAsync(int box_type, int mid, string? lang = null, int? episode = null)
        {
            var dic = new Dictionary<string, object>
            {
                { "module", "MovieTV_detail" },
                { "box_type", box_type },
                { "mid", mid },
            };
            // lang and episode are added only when given, so a null never reaches the request.
            if (lang != null) dic.Add("lang", lang);
            if (episode != null) dic.Add("episode", episode);
            return IFHandle.ApiCertificateGetRequestAsync(dic);
        }

        /// <summary>演员列表</summary>
        public static Task<string> MovieTV_actorAsync(int box_type, int mid, int page = 1, int pagelimit = 20)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "MovieTV_actor" },
                { "box_type", box_type },
                { "mid", mid },
                { "page", page },
                { "pagelimit", pagelimit },
            });

        /// <summary>演员详情</summary>
        public static Task<string> ActorAsync(int actor_id)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Actor" },
                { "actor_id", actor_id },
            });

        /// <summary>剧集列表</summary>
        public static Task<string> TV_episodeAsync(int tid, int season = 0, int year = 0, int page = 1)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "TV_episode" },
                { "tid", tid },
                { "season", season },
                { "year", year },
                { "page", page },
            });

        /// <summary>电视剧所在片单</summary>
        public static Task<string> TV_detail_playlistAsync(int tid)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "TV_detail_playlist" },
                { "tid", tid },
            });

        /// <summary>反馈类型</summary>
        public static Task<string> Movie_feedback_typeAsync()
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Movie_feedback_type" },
            });

        /// <summary>影视反馈</summary>
        public static Task<string> Movie_feedbackAsync(int ftid, int box_type, int mid, string remarks, int season = 0, int episode = 0)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Movie_feedback" },
                { "ftid", ftid },
                { "box_type", box_type },
                { "mid", mid },
                { "remarks", remarks },
                { "season", season },
                { "episode", episode },
            });

        /// <summary>点赞/点踩（box_type 3 为单集）</summary>
        public static Task<string> Movie_likeAsync(int box_type, int mid, int like_status, int season = 0, int episode = 0)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Movie_like" },
                { "box_type", box_type },
                { "mid", mid },
                { "like_status", like_status },
                { "season", season },
                { "episode", episode },
            });

        /// <summary>收藏/取消收藏（action：add、del）</summary>
        public static Task<string> Movie_collectAsync(string action, List<int>? mid, List<int>? tid)
        {
            var dic = new Dictionary<string, object>
            {
                { "module", "Movie_collect" },
                { "action", action },
            };
            // mid and tid are added only when the lists are non-null. An empty list is still sent.
            if (mid != null) dic.Add("mid", mid);
            if (tid != null) dic.Add("tid", tid);
            return IFHandle.ApiCertificateGetRequestAsync(dic);
        }

        /// <summary>收藏列表</summary>
        public static Task<string> Movie_collect_listAsync(int box_type = 0, string sort = "", string year = "", string cat_id = "",
            string country = "", string filter = "", string rating = "")
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Movie_collect_list" },
                { "box_type", box_type },
                { "sort", sort },
                { "year", year },
                { "cat_id", cat_id },
                { "country", country },
                { "filter", filter },
                { "rating", rating },
            });

        /// <summary>分享链接（type：movie、tv、playlist）</summary>
        public static Task<string> Share_urlAsync(int id, string type)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Share_url" },
                { "id", id },
                { "type", type },
            });

        #endregion

        #region 播放

        /// <summary>下载地址</summary>
        public static Task<string> MovieTV_downloadurl_v2Async(int box_type, int mid, int season, int episode)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "MovieTV_downloadurl_v2" },
                { "box_type", box_type },
                { "mid", mid },
                { "season", season },
                { "episode", episode },
            });

        /// <summary>播放地址（type：play）</summary>
        public static Task<string> MovieTV_downloadurl_v4Async(int box_type, int mid, int season, int episode, string type)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "MovieTV_downloadurl_v4" },
                { "box_type", box_type },
                { "mid", mid },
                { "season", season },
                { "episode", episode },
                { "type", type },
            });

        /// <summary>音轨列表</summary>
        public static Task<string> MovieTV_audioAsync(int box_type, int mid, int fid, int season, int episode)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "MovieTV_audio" },
                { "box_type", box_type },
                { "mid", mid },
                { "fid", fid },
                { "season", season },
                { "episode", episode },
            });

        /// <summary>最近播放</summary>
        public static Task<string> MovieTV_playAsync(int box_type, int mid, int fid, int seconds, int season, int episode)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "MovieTV_play" },
                { "box_type", box_type },
                { "mid", mid },
                { "fid", fid },
                { "seconds", seconds },
                { "season", season },
                { "episode", episode },
            });

        /// <summary>文件播放进度；over 是已看完标记，对应 play_progress.over</summary>
        public static Task<string> MovieTV_play_progressAsync(int box_type, int mid, int fid, int seconds, int over, int season, int episode)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "MovieTV_play_progress" },
                { "box_type", box_type },
                { "mid", mid },
                { "fid", fid },
                { "seconds", seconds },
                { "over", over },
                { "season", season },
                { "episode", episode },
            });

        /// <summary>片头片尾时间</summary>
        public static Task<string> TV_episode_title_getAsync(int tid, int season, int episode)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "TV_episode_title_get" },
                { "tid", tid },
                { "season", season },
                { "episode", episode },
            });

        /// <summary>标记片头/片尾（episode 为 0 时应用到整季；未用的一端传 -1）</summary>
        public static Task<string> TV_episode_title_markAsync(int tid, int season, int episode, long start, long end, string action)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "TV_episode_title_mark" },
                { "tid", tid },
                { "season", season },
                { "episode", episode },
                { "start", start },
                { "end", end },
                { "action", action },
            });

        /// <summary>片头/片尾投票</summary>
        public static Task<string> TV_episode_title_voteAsync(int tid, int season, int episode, long start, long end)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "TV_episode_title_vote" },
                { "tid", tid },
                { "season", season },
                { "episode", episode },
                { "start", start },
                { "end", end },
            });

        /// <summary>视频缩略图（type：start、end）</summary>
        public static Task<string> Video_thumbs_v2Async(int fid, string type, int seconds)
            => IFHandle.ApiPlainCertificateGetAsync(new Dictionary<string, object>
            {
                { "module", "Video_thumbs_v2" },
                { "fid", fid },
                { "type", type },
                { "seconds", seconds },
            });

        /// <summary>播放记录（action：get、del、delall）</summary>
        public static Task<string> Movie_play_recordAsync(string action, int page = 0, int pagelimit = 0, int mid = 0, int box_type = 0)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Movie_play_record" },
                { "action", action },
                { "page", page },
                { "pagelimit", pagelimit },
                { "mid", mid },
                { "box_type", box_type },
            });

        #endregion

        #region 字幕

        /// <summary>字幕列表</summary>
        public static Task<string> MovieTV_srt_list_v2Async(int box_type, int mid, int fid, int season, int episode)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "MovieTV_srt_list_v2" },
                { "box_type", box_type },
                { "mid", mid },
                { "fid", fid },
                { "season", season },
                { "episode", episode },
            });

        /// <summary>我的字幕</summary>
        public static Task<string> My_srtAsync(int box_type, int mid, int season, int episode)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "My_srt" },
                { "box_type", box_type },
                { "mid", mid },
                { "season", season },
                { "episode", episode },
            });

        /// <summary>选择/取消选择字幕（action：del 取消）</summary>
        public static Task<string> MovieTV_srt_selectAsync(int box_type, int mid, int sid, int season, int episode, string action)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "MovieTV_srt_select" },
                { "box_type", box_type },
                { "mid", mid },
                { "sid", sid },
                { "season", season },
                { "episode", episode },
                { "action", action },
            });

        /// <summary>字幕赞/踩（support_status：0 取消，1 赞，2 踩）</summary>
        public static Task<string> MovieTV_srt_oppositionAsync(int box_type, int sid, int support_status)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "MovieTV_srt_opposition" },
                { "box_type", box_type },
                { "sid", sid },
                { "support_status", support_status },
            });

        /// <summary>字幕投票</summary>
        public static Task<string> MovieTV_srt_voteAsync(int box_type, int sid, int vote, int season, int episode)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "MovieTV_srt_vote" },
                { "box_type", box_type },
                { "sid", sid },
                { "vote", vote },
                { "season", season },
                { "episode", episode },
            });

        /// <summary>字幕投票统计</summary>
        public static Task<string> MovieTV_srt_vote_dataAsync(int box_type, int sid, int season, int episode)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "MovieTV_srt_vote_data" },
                { "box_type", box_type },
                { "sid", sid },
                { "season", season },
                { "episode", episode },
            });

        /// <summary>提交字幕延迟</summary>
        public static Task<string> MovieTV_srt_delayAsync(int box_type, int sid, int fid, float delay)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "MovieTV_srt_delay" },
                { "box_type", box_type },
                { "sid", sid },
                { "fid", fid },
                { "delay", delay },
            });

        /// <summary>推荐的字幕延迟</summary>
        public static Task<string> MovieTV_srt_delay_listAsync(int box_type, int sid, int fid)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "MovieTV_srt_delay_list" },
                { "box_type", box_type },
                { "sid", sid },
                { "fid", fid },
            });

        /// <summary>字幕编码列表</summary>
        public static Task<string> Encoding_listAsync()
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Encoding_list" },
            });

        /// <summary>上传本地字幕文件转码（文件以 sourceType 为表单名上传）</summary>
        public static Task<string> Srt_convert_encodingAsync(string language, string sourceType, string filePath)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Srt_convert_encoding" },
                { "language", language },
            }, path: filePath, name: sourceType);

        /// <summary>按文件 md5 检查字幕是否已存在</summary>
        public static Task<string> Srt_md5_checkAsync(string md5, int box_type)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Srt_md5_check" },
                { "md5", md5 },
                { "box_type", box_type },
            });

        /// <summary>上传 OpenSubtitles 字幕</summary>
        public static Task<string> Upload_movietv_srtAsync(int box_type, int mid, SubtitleItemModel sourceItem, int season, int episode, FileInfo file)
            => IFHandle.ApiCertificateGetRequestAsync(UploadSrtParams("Upload_movietv_srt", box_type, mid, sourceItem, season, episode),
                path: file.FullName, name: "file");

        /// <summary>上传用户本地字幕</summary>
        public static Task<string> Upload_movietv_srt_userAsync(int box_type, int mid, SubtitleItemModel sourceItem, int season, int episode, FileInfo file)
            => IFHandle.ApiCertificateGetRequestAsync(UploadSrtParams("Upload_movietv_srt_user", box_type, mid, sourceItem, season, episode),
                path: file.FullName, name: "file");

        /// <summary>
        /// Shared by both subtitle upload modules. Only the module name and the caller's file
        /// differ.
        /// </summary>
        private static Dictionary<string, object> UploadSrtParams(string module, int box_type, int mid, SubtitleItemModel sourceItem, int season, int episode)
        {
            var dic = new Dictionary<string, object>
            {
                { "module", module },
                { "box_type", box_type },
                { "mid", mid },
                { "season", season },
                { "episode", episode },
            };
            // Null fields of sourceItem are left out rather than sent empty.
            if (sourceItem.lang != null) dic.Add("lang", sourceItem.lang);
            if (sourceItem.language != null) dic.Add("language", sourceItem.language);
            if (sourceItem.srt_name != null) dic.Add("srt_name", sourceItem.srt_name);
            return dic;
        }

        /// <summary>搜索 OpenSubtitles 字幕</summary>
        public static Task<string> Opensubtitles_searchAsync(string imdb_id, string query = "", int page = 1, string languages = "", string translated_languages = "")
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Opensubtitles_search" },
                { "imdb_id", imdb_id },
                { "query", query },
                { "page", page },
                { "languages", languages },
                { "translated_languages", translated_languages },
            });

        /// <summary>OpenSubtitles 字幕下载链接</summary>
        public static Task<string> Opensubtitles_downloadAsync(int file_id)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Opensubtitles_download" },
                { "file_id", file_id },
            });

        /// <summary>
        /// 流式字幕翻译：响应按行读取，每行（一个 JSON 事件）交给 onLine；取消时停止读取。
        /// </summary>
        public static async Task StreamSubtitleTranslateAsync(int box_type, int sid, string from, string to, string language,
            Action<string> onLine, CancellationToken cancellationToken = default)
        {
            // This module bypasses ApiCertificateGetRequestAsync. It posts the wrapped form itself
            // and reads the reply as a line stream.
            var dic = new Dictionary<string, object>
            {
                { "module", "StreamSubtitleTranslate" },
                { "box_type", box_type },
                { "sid", sid },
                { "from", from },
                { "to", to },
                { "language", language },
            };
            var url = (App.GlobalVariable.ServerVariable.api_ssl3 ?? string.Empty).TrimEnd('/') + "/StreamSubtitleTranslate";
            // A null client means the client certificate could not be loaded; the caller treats a
            // stream without a Done event as a failure.
            using var client = await IFHandle.CreateCertificateHttpClientAsync(url);
            if (client is null) return;

            // 与加密业务接口相同：补全公共参数后加密
            await Task.Run(() => IFHandle.ParamConfigure(dic));
            // The assembly version and open_udid go into the wrapped body. open_udid is asserted
            // non-null, so it must already be set when translation starts.
            var body = JsonEncryptV2.Wrap(dic, $"{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}",
                App.GlobalVariable.Device.open_udid!);

            // The wrapped fields are sent as an application/x-www-form-urlencoded POST body.
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(body) };
            // TryAddWithoutValidation keeps the agent string exactly as given, because strict
            // header parsing can reject some agent formats.
            request.Headers.TryAddWithoutValidation("User-Agent", App.GlobalVariable.UserAgent);
            // ResponseHeadersRead returns once the headers arrive. Lines therefore reach onLine
            // while the server is still sending, instead of after the whole body is buffered.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A non-2xx status throws HttpRequestException before any line is read.
            response.EnsureSuccessStatusCode();

            // Disposing the reader also closes the response stream.
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken));
            string? line;
            // The loop ends normally only when the server closes the stream. Cancellation surfaces
            // as OperationCanceledException from SendAsync or ReadLineAsync. Empty lines are
            // passed on as well.
            while ((line = await reader.ReadLineAsync(cancellationToken)) != null)
            {
                // onLine runs inline in the read loop, so a slow handler delays reading the next
                // line.
                onLine(line);
            }
        }

        /// <summary>读取翻译结果文件（file_path）的文本内容；失败时返回空串</summary>
        public static async Task<string> SubtitleTranslateContentAsync(string url, CancellationToken cancellationToken = default)
        {
            using var client = IFHandle.CreatePinnedRestClient(url);
            // RestSharp's ExecuteAsync reports failures in the response instead of throwing.
            var response = await client.ExecuteAsync(new RestRequest(), cancellationToken);
            // This makes a cancelled read throw instead of falling through to an empty string.
            cancellationToken.ThrowIfCancellationRequested();
            // A non-success status, a transport error and an empty file all give an empty string.
            return response.IsSuccessful ? response.Content ?? string.Empty : string.Empty;
        }

        #endregion

        #region 评论

        /// <summary>评论数</summary>
        public static Task<string> Comment_countAsync(object detail)
            => IFHandle.ApiCertificateGetRequestAsync(CommentTarget("Comment_count", detail));

        /// <summary>评论列表（sort：dateline_asc、update_time_desc）</summary>
        public static Task<string> Comment_listAsync(object detail, string sort, int page)
        {
            // sort and page are added after the target fields from CommentTarget.
            var dic = CommentTarget("Comment_list", detail);
            dic.Add("sort", sort);
            dic.Add("page", page);
            return IFHandle.ApiCertificateGetRequestAsync(dic);
        }

        /// <summary>某条评论的上级或回复（type：0 上级，2 回复）</summary>
        public static Task<string> Comment_list_by_idAsync(object detail, int comment_id, int type, string sort, int page, int pagelimit)
        {
            var dic = CommentTarget("Comment_list_by_id", detail);
            // comment_id names the comment whose parent or replies are listed, depending on type.
            dic.Add("comment_id", comment_id);
            dic.Add("type", type);
            dic.Add("sort", sort);
            dic.Add("page", page);
            dic.Add("pagelimit", pagelimit);
            return IFHandle.ApiCertificateGetRequestAsync(dic);
        }

        /// <summary>发表评论；comment_id 为被回复的评论，0 为顶层评论</summary>
        public static Task<string> CommentAsync(object detail, string comment, int comment_id, List<string> img_ids)
        {
            var dic = CommentTarget("Comment", detail);
            dic.Add("comment", comment);
            dic.Add("comment_id", comment_id);
            // img_ids is sent even when the list is empty.
            dic.Add("img_ids", img_ids);
            return IFHandle.ApiCertificateGetRequestAsync(dic);
        }

        /// <summary>上传评论图片</summary>
        public static Task<string> Comment_uploadAsync(object detail, FileInfo img)
            => IFHandle.ApiCertificateGetRequestAsync(CommentTarget("Comment_upload", detail), path: img.FullName, name: "img");

        /// <summary>评论点赞（support_status：1 赞，0 取消）</summary>
        public static Task<string> Comment_supportAsync(object detail, int comment_id, int support_status)
        {
            var dic = CommentTarget("Comment_support", detail);
            dic.Add("comment_id", comment_id);
            dic.Add("support_status", support_status);
            return IFHandle.ApiCertificateGetRequestAsync(dic);
        }

        /// <summary>删除评论</summary>
        public static Task<string> Comment_deleteAsync(object detail, int comment_id)
        {
            var dic = CommentTarget("Comment_delete", detail);
            dic.Add("comment_id", comment_id);
            return IFHandle.ApiCertificateGetRequestAsync(dic);
        }

        /// <summary>举报原因列表</summary>
        public static Task<string> Comment_reason_listAsync()
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Comment_reason_list" },
            });

        /// <summary>举报评论（id、reason 为所选举报原因）</summary>
        public static Task<string> Comment_reportAsync(object detail, int id, string reason, int comment_id)
        {
            var dic = CommentTarget("Comment_report", detail);
            // id is the chosen report reason, separate from comment_id, which names the reported
            // comment.
            dic.Add("id", id);
            dic.Add("reason", reason);
            dic.Add("comment_id", comment_id);
            return IFHandle.ApiCertificateGetRequestAsync(dic);
        }

        /// <summary>屏蔽/取消屏蔽用户（action：add、delete）；对方 uid 另起字段，不覆盖公共参数 uid</summary>
        public static Task<string> User_comment_blockAsync(int target_uid, string action)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "User_comment_block" },
                { "target_uid", target_uid },
                { "action", action },
            });

        #endregion

        #region 片单

        /// <summary>
        /// 片单列表（type：mine、collect、all、user_playlists 或分类）；他人片单的 uid 以 target_uid
        /// 发送，不覆盖公共参数 uid。
        /// </summary>
        public static Task<string> Playlists_list_v4Async(string type, int page, int pageSize = 20, int uid = 0, string? sort = null)
        {
            // target_uid is always sent, as 0 when no uid is given. The pageSize argument goes out
            // as pagelimit.
            var dic = new Dictionary<string, object>
            {
                { "module", "Playlists_list_v4" },
                { "type", type },
                { "page", page },
                { "pagelimit", pageSize },
                { "target_uid", uid },
            };
            // sort is added only when given.
            if (sort != null) dic.Add("sort", sort);
            return IFHandle.ApiCertificateGetRequestAsync(dic);
        }

        /// <summary>片单内容；未给 pagelimit 时按服务端默认</summary>
        public static Task<string> Playlists_getAsync(int lid, int page, int? pagelimit = null)
        {
            var dic = new Dictionary<string, object>
            {
                { "module", "Playlists_get" },
                { "lid", lid },
                { "page", page },
            };
            // A null pagelimit is left out rather than sent as 0.
            if (pagelimit != null) dic.Add("pagelimit", pagelimit);
            return IFHandle.ApiCertificateGetRequestAsync(dic);
        }

        /// <summary>片单内容排序（sort：asc、desc；orderby：name、add_time、released）</summary>
        public static Task<string> Playlists_get_v3Async(int lid, string sort, string orderby, int page = 1)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Playlists_get_v3" },
                { "lid", lid },
                { "sort", sort },
                { "orderby", orderby },
                { "page", page },
            });

        /// <summary>片单排行（type：total、day、month）</summary>
        public static Task<string> Playlists_rankingAsync(string type, int page, int pagelimit)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Playlists_ranking" },
                { "type", type },
                { "page", page },
                { "pagelimit", pagelimit },
            });

        /// <summary>片单合集详情</summary>
        public static Task<string> Playlists_compilations_detailAsync(int id, int page, int pagelimit)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Playlists_compilations_detail" },
                { "id", id },
                { "page", page },
                { "pagelimit", pagelimit },
            });

        /// <summary>收藏/取消收藏片单（action：add、del）</summary>
        public static Task<string> Playlists_collectAsync(int lid, string action)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Playlists_collect" },
                { "lid", lid },
                { "action", action },
            });

        /// <summary>修改片单（action：del 删除）</summary>
        public static Task<string> Playlists_updateAsync(int lid, string action)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Playlists_update" },
                { "lid", lid },
                { "action", action },
            });

        /// <summary>我的片单排序（list：[{id, order}]）</summary>
        public static Task<string> Playlists_sort_v3Async(List<Dictionary<string, object>> list)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Playlists_sort_v3" },
                { "list", list },
            });

        /// <summary>上传片单封面</summary>
        public static Task<string> Playlists_upload_coverAsync(int lid, FileInfo cover)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Playlists_upload_cover" },
                { "lid", lid },
            }, path: cover.FullName, name: "cover");

        /// <summary>向片单添加影视</summary>
        public static Task<string> Playlists_video_addAsync(int lid, int mid, int box_type)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Playlists_video_add" },
                { "lid", lid },
                { "mid", mid },
                { "box_type", box_type },
            });

        /// <summary>保存片单编辑：信息、影视顺序与移除的影视</summary>
        public static Task<string> Playlists_video_sort_v2Async(int lid, string name, string desc, int status,
            List<MTDetailVideoModel> list, List<MTDetailVideoModel> delete_list)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Playlists_video_sort_v2" },
                { "lid", lid },
                { "name", name },
                { "desc", desc },
                { "status", status },
                { "list", list },
                { "delete_list", delete_list },
            });

        /// <summary>创建片单；未给的 desc、status 由服务端取默认，有封面时一并上传</summary>
        public static Task<string> PlaylistsAsync(string name, MTDetailVideoModel[] list, string? desc = null, int? status = null,
            int lid = 0, FileInfo? cover = null)
        {
            // lid defaults to 0 and is always sent.
            var dic = new Dictionary<string, object>
            {
                { "module", "Playlists" },
                { "name", name },
                { "list", list },
                { "lid", lid },
            };
            // Only non-null desc and status are added. An empty desc is still sent.
            if (desc != null) dic.Add("desc", desc);
            if (status != null) dic.Add("status", status);
            // Both branches send the same fields. The second only adds the cover file under the
            // form name "cover".
            return cover is null
                ? IFHandle.ApiCertificateGetRequestAsync(dic)
                : IFHandle.ApiCertificateGetRequestAsync(dic, path: cover.FullName, name: "cover");
        }

        #endregion

        #region 我的片库

        /// <summary>加入待看/已看（plan_watched 为所选状态）</summary>
        public static Task<string> User_watch_plan_addAsync(int box_type, int mid, int plan_watched)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "User_watch_plan_add" },
                { "box_type", box_type },
                { "mid", mid },
                { "plan_watched", plan_watched },
            });

        /// <summary>修改观看计划状态</summary>
        public static Task<string> User_watch_plan_markAsync(int box_type, int mid, int plan_watched)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "User_watch_plan_mark" },
                { "box_type", box_type },
                { "mid", mid },
                { "plan_watched", plan_watched },
            });

        /// <summary>移出观看计划</summary>
        public static Task<string> User_watch_plan_delAsync(int box_type, int mid)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "User_watch_plan_del" },
                { "box_type", box_type },
                { "mid", mid },
            });

        /// <summary>把片单内全部影视加入观看计划</summary>
        public static Task<string> User_watch_plan_add_from_playlistAsync(int lid, int plan_watched)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "User_watch_plan_add_from_playlist" },
                { "lid", lid },
                { "plan_watched", plan_watched },
            });

        /// <summary>观看计划列表（type：0 在看，1 待看）</summary>
        public static Task<string> User_watched_plan_list_v2Async(int type, int page, int pagelimit, int box_type, string orderby,
            string year, string cat_id, string country, string quality, string rating)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "User_watched_plan_list_v2" },
                { "type", type },
                { "page", page },
                { "pagelimit", pagelimit },
                { "box_type", box_type },
                { "orderby", orderby },
                { "year", year },
                { "cat_id", cat_id },
                { "country", country },
                { "quality", quality },
                { "rating", rating },
            });

        /// <summary>电视剧各季观看进度</summary>
        public static Task<string> User_watched_plan_episode_listAsync(int tid)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "User_watched_plan_episode_list" },
                { "tid", tid },
            });

        /// <summary>
        /// 标记剧集看过/未看。只给 season 时为整季；给 end_season、end_episode 时为从
        /// season/episode 到该集的范围，is_season 为 1 表示范围限于本季。
        /// </summary>
        public static Task<string> TV_over_v2Async(int over, int tid, int season, int episode = 0, int end_season = 0, int end_episode = 0, int? is_season = null)
        {
            // The range fields are always sent, as 0 when not given. For example, season 2 alone
            // sends episode 0, end_season 0 and end_episode 0, which marks the whole season.
            var dic = new Dictionary<string, object>
            {
                { "module", "TV_over_v2" },
                { "over", over },
                { "tid", tid },
                { "season", season },
                { "episode", episode },
                { "end_season", end_season },
                { "end_episode", end_episode },
            };
            // is_season is left out when null, unlike the range fields, which go out as 0.
            if (is_season != null) dic.Add("is_season", is_season);
            return IFHandle.ApiCertificateGetRequestAsync(dic);
        }

        /// <summary>更新数</summary>
        public static Task<string> User_watching_update_countAsync()
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "User_watching_update_count" },
            });

        /// <summary>已看列表</summary>
        public static Task<string> User_watched_listAsync(int page, int pagelimit)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "User_watched_list" },
                { "page", page },
                { "pagelimit", pagelimit },
            });

        /// <summary>删除已看记录</summary>
        public static Task<string> User_watched_deleteAsync(int watched_id)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "User_watched_delete" },
                { "watched_id", watched_id },
            });

        /// <summary>推荐列表</summary>
        public static Task<string> User_recommend_listAsync(int page, int pagelimit)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "User_recommend_list" },
                { "page", page },
                { "pagelimit", pagelimit },
            });

        /// <summary>刷新推荐</summary>
        public static Task<string> User_recommend_reloadAsync()
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "User_recommend_reload" },
            });

        /// <summary>导出片库（source、target、format 为所选项，pid 为所选片单）</summary>
        public static Task<string> Library_exportAsync(string source, string target, string format, int pid, int limit, int box_type)
            => IFHandle.ApiCertificateGetRequestAsync(new Dictionary<string, object>
            {
                { "module", "Library_export" },
                { "source", source },
                { "target", target },
                { "format", format },
                { "pid", pid },
                { "limit", limit },
                { "box_type", box_type },
            });

        #endregion
    }
}
