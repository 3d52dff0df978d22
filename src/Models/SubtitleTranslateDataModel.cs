
/*
 * Wraps a single srt_info subtitle item.
 */
namespace DalroTia.Resources.Models
{
	public class SubtitleTranslateDataModel
	{
		public SubtitleItemModel srt_info { get; set; }
	}
}
