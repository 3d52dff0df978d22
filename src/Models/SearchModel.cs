/*
 * One saved search keyword with its id, user id and dateline value.
 */
using Newtonsoft.Json;

namespace DalroTia.Resources.Models
{
	public class SearchModel
	{
		public int id { get; set; }
		public int uid { get; set; }
		public string keyword { get; set; }
		public int dateline { get; set; }
	}
}
