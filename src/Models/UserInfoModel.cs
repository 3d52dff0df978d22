/*
 * A user account profile read from a server reply, in which avatar is the only property that
 * notifies bound views when it changes.
 */
using Prism.Mvvm;
using System;

namespace DalroTia.Resources.Models
{
    public class UserInfoModel : BindableBase
    {
        public int id { get; set; }
        public int uid { get; set; }
        public string uid_token { get; set; }
        public string uid_v2 { get; set; }
        public string username { get; set; }
        public string nickname { get; set; }
        public long last_time { get; set; }
        public long add_time { get; set; }
        /// <summary>
        /// Computed once at construction as the current Unix seconds plus 864000, which is ten
        /// days; for example, an object built at Unix time 1000 holds 865000. It has no setter, so
        /// only construction sets it.
        /// </summary>
        public long expired_date { get; } = (long)(TimeZoneInfo.ConvertTimeToUtc(DateTime.Now) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds + (10 * 24 * 60 * 60);
        public int family { get; set; }
        public long dead_time { get; set; }
        public string appid { get; set; }
        public string email { get; set; }
        public int invite_count { get; set; }
        public string last_login_ip { get; set; }
        public string amount { get; set; }
        public string total_charge { get; set; }
        public int disable { get; set; }
        public int vip_traffic { get; set; }

        private string _avatar;
        /// <summary>
        /// Notifies on change so that a bound avatar view refreshes when the value is replaced.
        /// </summary>
        public string avatar
        {
            get { return _avatar; }
            set { SetProperty(ref _avatar, value); }
        }
        public int isvip { get; set; }

        /// <summary>
        /// A fixed get-only value that, like expired_date, can only be read and is never assigned
        /// from outside.
        /// </summary>
        public string ci { get; } = "MBP_NOT_CHECK_CI";
        public int hide_tv_movielist { get; set; }
        public int movielist_admin { get; set; }
        public int master_uid { get; set; }
        public string master_username { get; set; }
        public string ui { get; set; }
        public string google_token { get; set; }
        public int invite_code_count { get; set; }
        public int movie_update_remind_status { get; set; }
        public int device_id { get; set; }
        public int family_member_count { get; set; }
    }
}
