/*
 * Declares an XML-RPC proxy contract for the OpenSubtitles endpoint, letting XML-RPC.NET generate
 * a client that maps each method by name to the remote ServerInfo, LogIn and SearchSubtitles
 * calls.
 */
using CookComputing.XmlRpc;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// OpenSubtitles XML-RPC 服務端點
    /// </summary>
    [XmlRpcUrl("https://api.opensubtitles.org/xml-rpc")]
    public interface IOpenSubtitlesApi : IXmlRpcProxy
    {
        [XmlRpcMethod("ServerInfo")]
        object ServerInfo();

        [XmlRpcMethod("LogIn")]
        Login LogIn(string username, string password, string language, string useragent);

        [XmlRpcMethod("SearchSubtitles")]
        XmlRpcStruct SearchSubtitles(string token, MovieXmlRequestSecond Video, Limit limit);
    }
}
