/*
 * Wraps a JSON srt_list of subtitle items.
 */
using System.Collections.Generic;

namespace DalroTia.Resources.Models
{
	public class My_srtModel
	{
		public List<SubtitleItemModel> srt_list { get; set; }
	}
}
