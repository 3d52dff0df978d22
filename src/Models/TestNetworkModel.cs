/*
 * Describes network speed-test endpoints from JSON together with the runtime state of each test:
 * measured speed, selection, chart series, download status and the downloader itself.
 * TestNetworkModel splits the endpoints into two lists, our and third.
 */
using Downloader;
using LiveCharts;
using Newtonsoft.Json;
using Prism.Mvvm;
using System.Collections.Generic;
using System.IO;

namespace DalroTia.Resources.Models
{
	public class TestNetworkItem : BindableBase
	{
		public int id { get; set; }
		public string country { get; set; }
		public string description { get; set; }
		public string domain { get; set; }
		/// <summary>
		/// JSON keys that begin with a digit cannot be C# identifiers, so "100m_url" maps onto
		/// m_url.
		/// </summary>
		[JsonProperty(PropertyName = "100m_url")]
		public string m_url { get; set; }
		/// <summary>
		/// Recomputed on each read from the roaming folder, a SpeedTest subfolder and the country
		/// name plus ".zip", so a null country yields a file named ".zip".
		/// </summary>
		public string path
		{
			get
			{
				return Path.Combine(App.GlobalVariable.RoamingPath, "SpeedTest", $"{country}.zip");
			}
		}
		public int our { get; set; }
		public int display_order { get; set; }
		public string ratio { get; set; }
		public string group_id { get; set; }
		public string url { get; set; }

		private long _speed;
		public long Speed
		{
			get { return _speed; }
			set { SetProperty(ref _speed, value); }
		}

		private bool _isSelected;
		public bool IsSelected
		{
			get { return _isSelected; }
			set { SetProperty(ref _isSelected, value); }
		}

		private SeriesCollection _seriesCollection;
		/// <summary>
		/// The chart data and the downloader exist at runtime only and are left out of JSON, while
		/// Status is still serialized.
		/// </summary>
		[JsonIgnore]
		public SeriesCollection SeriesCollection
		{
			get { return _seriesCollection; }
			set { SetProperty(ref _seriesCollection, value); }
		}

		DownloadStatus _status;

		public DownloadStatus Status
		{
			get { return _status; }
			set { SetProperty(ref _status, value); }
		}


		IDownload _downloader;
		[JsonIgnore]
		public IDownload Downloader
		{
			get { return _downloader; }
			// Unlike the other settable members, assigning the downloader raises no change
			// notification.
			set { _downloader = value; }
		}
	}

	public class TestNetworkModel
	{
		public List<TestNetworkItem> our { get; set; }

		public List<TestNetworkItem> third { get; set; }
	}
}
