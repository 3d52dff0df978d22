using System.Diagnostics;
using System.IO;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 全局变量
    /// </summary>
    public class GlobalVariableModel
    {
        private string _roamingPath;
        /// <summary>
        /// api传输统计
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// 浏览器Cookie
        /// </summary>
        public string Request { get; set; }

        /// <summary>
        /// 客户端用户信息
        /// </summary>
        public UserInfoModel UserInfo { get; set; }

        /// <summary>
        /// 请求 Header 中的 User-Agent
        /// </summary>
        public string UserAgent { get; set; }

        /// <summary>
        /// 漫游路径
        /// </summary>
        public string RoamingPath {
            get
            {
                // Defaults to the roaming AppData folder plus the process name, e.g.
                // AppData\Roaming\DalroTia. It is cached after the first read, and setting null
                // brings the default back on the next read.
                return _roamingPath??(_roamingPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Process.GetCurrentProcess().ProcessName));
            }
            set { _roamingPath = value; }
        }

        private DeviceInfoModel _device;
        /// <summary>
        /// 客户端信息
        /// </summary>
        public DeviceInfoModel Device { get => _device; set => _device = value; }

        private ServerVariableModel _serverVariable;
        /// <summary>
        /// 服务器一些变量
        /// </summary>
        public ServerVariableModel ServerVariable
        {
            // Never returns null: a default instance is created on first read or after null is
            // assigned.
            get => this._serverVariable ?? (this._serverVariable = new Models.ServerVariableModel());
            set => this._serverVariable = value;
        }

        private SettingModel _settingConstant;
        /// <summary>
        /// 常量
        /// </summary>
        public SettingModel SettingConstant
        {
            // Same lazy default as ServerVariable, so callers need no null check.
            get => this._settingConstant ?? (this._settingConstant = new SettingModel());
            set => this._settingConstant = value;
        }
    }
}
