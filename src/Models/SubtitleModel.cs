/*
 * Bindable state for a subtitle panel. The loading, open-subtitle and more flags and the active
 * subtitle list notify bound views. OnlineSubtitle and OpenSubtitle are plain holders that raise
 * no notification when they are replaced.
 */
using Prism.Mvvm;

namespace DalroTia.Resources.Models
{
	public class SubtitleModel : BindableBase
	{
		public bool _isLoading;
		public bool IsLoading
		{
			get { return _isLoading; }
			set { SetProperty(ref _isLoading, value); }
		}

		private bool _isOpenSubtitle;
		public bool IsOpenSubtitle
		{
			get { return _isOpenSubtitle; }
			set { SetProperty(ref _isOpenSubtitle, value); }
		}

		private bool _isMore;
		public bool IsMore
		{
			get { return _isMore; }
			set { SetProperty(ref _isMore, value); }
		}


		private SubtitleLstModel _subtitleLst;
		public SubtitleLstModel SubtitleLst
		{
			get { return _subtitleLst; }
			set { SetProperty(ref _subtitleLst, value); }
		}

		public SubtitleLstModel OnlineSubtitle { get; set; }
		public SubtitleLstModel OpenSubtitle { get; set; }
	}
}
