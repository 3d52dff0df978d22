// Stand-in for the XML-RPC types of Kveer.XmlRPC (package not served): only the attributes,
// proxy interface and struct type that Models/IOpenSubtitlesApi.cs names. No proxy is generated.
using System.Collections;

namespace CookComputing.XmlRpc
{
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
    public class XmlRpcUrlAttribute : Attribute
    {
        public XmlRpcUrlAttribute(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string method)
        {
            Method = method;
        }

        public string Method { get; }
    }

    public interface IXmlRpcProxy
    {
    }

    public class XmlRpcStruct : Hashtable
    {
    }
}
