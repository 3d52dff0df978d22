
/*
 * Carries converted subtitle text together with its name.
 */
namespace DalroTia.Resources.Models
{
	public class SubtitleConvertModel
	{
		public string srt_content { get; set; }
		public string srt_name { get; set; }
	}
}
