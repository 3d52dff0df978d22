/*
 * Bindable search panel data. History is an observable collection, so item additions and removals
 * reach views, whereas Trends and Complate notify only when the whole list is replaced.
 */
using Prism.Mvvm;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DalroTia.Resources.Models
{
	public class SearchResultModel : BindableBase
	{
		ObservableCollection<SearchModel> _history;
		public ObservableCollection<SearchModel> History
		{
			get { return _history; }
			set { SetProperty(ref _history, value); }
		}

		List<string> _trends;
		public List<string> Trends
		{
			get { return _trends; }
			set { SetProperty(ref _trends, value); }
		}

		List<string> _complate;
		public List<string> Complate
		{
			get { return _complate; }
			set { SetProperty(ref _complate, value); }
		}
	}
}
