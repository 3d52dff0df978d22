/*
 * Groups the subtitles of one language with paging state; IndexPage starts at 1, and only
 * IsSelected notifies bound views.
 */
using Prism.Mvvm;
using System.Collections.ObjectModel;

namespace DalroTia.Resources.Models
{
	public class SubtitleLangItemModel : BindableBase
	{
		private bool _isSelected;

		public string language { get; set; }
		public ObservableCollection<SubtitleItemModel> subtitles { get; set; }

		public bool IsSelected
		{
			get { return _isSelected; }
			set { SetProperty(ref _isSelected, value); }
		}
		public bool IsLastPage { get; set; }
		public int IndexPage { get; set; } = 1;
	}
}
