/*
 * Describes one audio track of a media file, as carried in an audio_list and bound in the UI.
 * Newtonsoft.Json fills the server fields as plain properties. Members marked JsonIgnore are left
 * out of serialization and are set by the client, such as a description, an HLS address or an
 * external track URL. IsSelected raises change notification through Prism's BindableBase, so a
 * selection list can update when it changes.
 */
using Newtonsoft.Json;
using Prism.Mvvm;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 音频信息这个类包含了与音频相关的各种属性，
    /// 如标识符、路径、文件名、映射、格式、语言、声道、码流、频率等
    /// 以及添加时间、大小、备用文件描述、编解码器类型等
    /// </summary>
    public class AudioInfoModel : BindableBase
    {
        /// <summary>
        /// Backing field for IsSelected. Only that property notifies bindings of changes; the
        /// others are plain auto-properties.
        /// </summary>
        private bool _isSelected;
        public int id { get; set; }//唯一标识符
        public int mid { get; set; }//媒体ID
        public int fid { get; set; }//文件ID
        public string path { get; set; }//音频文件路径
        public string file { get; set; }//音频文件名
        public string map { get; set; }//映射信息
        public string format { get; set; }//音频格式
        public string lang { get; set; }//音频语言
        public string channel { get; set; }//声道配置
        public string bitstream { get; set; }//码流信息
        public string frequency { get; set; }//采样频率
        public long add_time { get; set; }//添加时间
        public int size_bytes { get; set; }//文件大小
        public int oss_fid { get; set; }//对象存储文件ID
        public int oss_status { get; set; }//对象存储状态
        public object download_url { get; set; }//下载链接
        public int vip_only { get; set; }//是否仅限VIP访问

        //额外增加的 必须添加[JsonIgnore]不然会导致数据请求数据解析失败
        [JsonIgnore]
        public string description { get; set; }
        
        public string video_file_name { get; set; }

        [JsonIgnore]
        public int? codec { get; set; }//编解码器类型

        /// <summary>
        /// Assigning the value it already holds raises no change event, because SetProperty only
        /// notifies when the value differs.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public bool IsOrg { get; set; }

        /// <summary>
        /// 音频流媒体地址
        /// </summary>
        [JsonIgnore]
        public string HlsM3u8Url { get; set; }
        /// <summary>
        /// 是否是外部加载的音频轨道
        /// </summary>
        [JsonIgnore]
        public bool IsExternalTrack { get; set; } = false;

        /// <summary>
        /// 当IsExternalTrack为true时
        /// </summary>
        [JsonIgnore]
        public string ExternalUrl { get; set; }

    }

    /// <summary>
    /// 更多播放音频
    /// </summary>
    public class AudioLstModel
    {
        public List<AudioInfoModel> audio_list { get; set; }
    }

}
