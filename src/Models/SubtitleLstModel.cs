/*
 * Pairs the selected subtitle with the per-language groups.
 */
using System.Collections.ObjectModel;

namespace DalroTia.Resources.Models
{
	public class SubtitleLstModel
	{
		public SubtitleItemModel select { get; set; }
		public ObservableCollection<SubtitleLangItemModel> list { get; set; }
	}
}
