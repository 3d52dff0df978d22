/*
 * Delay entries from JSON, each with ids, a tolerant delay value and bindable total and selection,
 * wrapped in a list model.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Prism.Mvvm;
using System.Collections.Generic;

namespace DalroTia.Resources.Models
{
	public class SubtitleDelayItemModel : BindableBase
	{
		public long id { get; set; }
		public long sid { get; set; }
		/// <summary>
		/// The custom converter accepts numbers, numeric strings or null, and gives 0 for anything
		/// it cannot read.
		/// </summary>
		[JsonProperty("delay")]
		[JsonConverter(typeof(SubtitleDelayFloatJsonConverter))]
		public double delay { get; set; }

		private long _total;
		public long total
		{
			get { return _total; }
			set { SetProperty(ref _total, value); }
		}

		private bool _isSelected;
		public bool IsSelected
		{
			get { return _isSelected; }
			set { SetProperty(ref _isSelected, value); }
		}
	}

	public class SubtitleDelayLstModel
	{
		public List<SubtitleDelayItemModel> list { get; set; }
	}
}
