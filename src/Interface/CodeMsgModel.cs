/*
 * Holds a nullable numeric code, a message and an untyped payload.
 */
namespace DalroTia.Resources.Interface
{
    public class CodeMsgModel
    {
        public int? code { get; set; }
        public string msg { get; set; }
        public object data { get; set; }
    }
}
