/*
 * Paged subtitle search results from JSON. The top model carries the page counts and the item
 * list, each item describes one subtitle with its ids, language flags, ratings and download count,
 * and each item lists its files with a CD number.
 */
using System.Collections.Generic;

namespace DalroTia.Resources.Models
{
	public class OpenSubtitleFileModel
	{
		public int file_id { get; set; }
		public int cd_number { get; set; }
		public string file_name { get; set; }
	}
	public class OpenSubtitleItemModel
	{
		public string subtitle_id { get; set; }
		public string title { get; set; }
		public string movie_name { get; set; }
		public string language { get; set; }
		public string upload_date { get; set; }
		/// <summary>
		/// Numeric ids, so a key missing from the JSON leaves 0 rather than null.
		/// </summary>
		public int imdb_id { get; set; }
		public int tmdb_id { get; set; }
		public string from_trusted { get; set; }
		public string ai_translated { get; set; }
		public string machine_translated { get; set; }
		public int ratings { get; set; }
		public int download_count { get; set; }
		public List<OpenSubtitleFileModel> files { get; set; }
	}
	public class OpenSubtitleModel
	{
		public string api { get; set; }
		public int total_pages { get; set; }
		public int total_count { get; set; }
		public int per_page { get; set; }
		public List<OpenSubtitleItemModel> list { get; set; }
	}
}
