
/*
 * Plain data shapes: a token holder, a request carrying sublanguageid, imdbid and query, a wrapper
 * around that request, and a numeric limit.
 */
namespace DalroTia.Resources.Models
{
	public class Login
	{
		public string token { get; set; }
	}
	public class MovieXmlRpcRequest
	{
		public string sublanguageid { get; set; }
		public string imdbid { get; set; }
		public string query { get; set; }
	}
	public class MovieXmlRequestSecond
	{
		public MovieXmlRpcRequest movieXmlRpcRequest { get; set; }
	}
	public class Limit
	{
		public int limit { get; set; }
	}
}
