/*
 * Holds one compile-time constant that names the platform as Windows.
 */
namespace DalroTia.Resources.Models
{
    public class GlobalVariable
    {
        public const string platform = "Windows";
    }
}
