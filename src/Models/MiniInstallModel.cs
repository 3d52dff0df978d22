namespace DalroTia.Resources.Models
{
    /// <summary>
    /// Mini_install 解密后的内容
    /// </summary>
    public class MiniInstallModel
    {
        public ServerVariableModel? ServerVariable { get; set; }
    }
}
