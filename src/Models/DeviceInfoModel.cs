/*
 * Describes one client device in a device list: its owner, platform details, what it is currently
 * casting and its first and last times. DisplayName and isMe are derived from the other fields.
 */
using Newtonsoft.Json;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 客户端信息
    /// </summary>
    public class DeviceInfoModel
    {
        //device_list中的
        public int id { get; set; }
        public int master_uid { get; set; }//主的用户ID
        public int uid { get; set; }
        public string username { get; set; }//主的用户名
        public string open_udid { get; set; }//OpenUDID
        public int box_type { get; set; }//1电影2电视剧3漫画44k电影5自定义
        public Int64 mid { get; set; }//当前投屏的id 
        public int season { get; set; }
        public int episode { get; set; }
        public int disable { get; set; }//是否不允许投屏 0允许 1不允许
        public string platform { get; set; }//手机系统 android和ios
        public string platform_version { get; set; }//手机系统版本
        public string device_name { get; set; }
        public string device_model { get; set; }
        public string model { get; set; }//手机型号
        public int start_time { get; set; }//第一次接收到开始时间
        public int last_time { get; set; }//最后一次发送时间
        /// <summary>
        /// Derived rather than stored: 1 when master_uid equals uid (for example 42 and 42),
        /// otherwise 0. The empty setter discards any value written to it.
        /// </summary>
        public int isMe { get => this.master_uid == this.uid ? 1 : 0; set { } }//1：这是自己 0：不是
        public string name { get; set; }//放这里比较方便

        /// <summary>
        /// Falls back to device_name when name is null, empty or whitespace.
        /// </summary>
        [JsonIgnore]
        public string DisplayName
        {
            get
            {
                return string.IsNullOrWhiteSpace(this.name) ? this.device_name : this.name;
            }
        }
    }
}
