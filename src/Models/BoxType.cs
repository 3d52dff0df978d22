namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 影视类型，与 box_type 的值对应。
    /// </summary>
    public enum BoxType
    {
        Movie = 1
    }
}
