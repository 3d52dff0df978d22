/*
 * Holds the variables the server sends: API addresses and a key, Google sign-in client values,
 * version-update fields and a set of web page addresses. It has no logic, only get/set properties.
 * Whatever fills it matches these exact property names, including their mixed casing, so a rename
 * changes which server field a property receives.
 */
namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 服务器下发的变量（Mini_install 中的 ServerVariable），字段名与服务器一致
    /// </summary>
    public class ServerVariableModel
    {
        //接口地址
        public string? api { get; set; }
        public string? api_ssl3 { get; set; }
        public string? api_ssl_screen_shot { get; set; }
        public string? app_skey { get; set; }

        //Google 登录
        public string google_ClientID { get; set; }
        /// <summary>
        /// Only the four API fields above and the two x64/x86 download addresses are declared
        /// nullable. These and the other non-nullable strings have no initializer, so each stays
        /// null until something assigns it.
        /// </summary>
        public string google_ClientSecret { get; set; }
        public string google_ServerClientID { get; set; }

        //版本更新
        public string update_message { get; set; }//JSON 数组文本
        /// <summary>
        /// The version fields are plain text. Nothing here parses or compares them.
        /// </summary>
        public string update_min_version { get; set; }
        public string update_new_version { get; set; }
        public string update_release_version { get; set; }

        //网页地址
        public string url { get; set; }
        public string url_device { get; set; }
        public string url_download_app { get; set; }
        public string? url_download_x64 { get; set; }
        public string? url_download_x86 { get; set; }
        public string url_family { get; set; }
        public string url_FAQ { get; set; }
        public string url_Favorites { get; set; }
        public string url_Featured { get; set; }
        public string url_googleSubtitleSearch { get; set; }
        public string url_History { get; set; }
        public string url_homePage { get; set; }
        public string url_InviteCode { get; set; }
        public string url_Movielist { get; set; }
        public string url_Movies { get; set; }
        public string url_MyList { get; set; }
        public string url_Search { get; set; }
        public string url_subscene_search { get; set; }
        public string url_tv_login { get; set; }
        public string url_TVShows { get; set; }
        public string url_vip { get; set; }
        public string url_Watchinglist { get; set; }
    }
}
