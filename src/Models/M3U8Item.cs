/*
 * One stream entry deserialized from JSON, with a bindable selection flag for the UI. The raw
 * server fields arrive as they are, and hasValidURL and fileQuality derive a usability check and a
 * quality enum from them. Two JSON keys share the single m3u8_url value.
 */
using Newtonsoft.Json;
using Prism.Mvvm;
using System;

namespace DalroTia.Resources.Models
{
	public class M3U8Item : BindableBase
	{
		public int fid { get; set; }
		[JsonProperty("file_name")]
		public string fileName { get; set; }
		public long dateline { get; set; }
		public string type { get; set; }
		public string text { get; set; }
		public string label { get; set; }
		public string format { get; set; }
		public string lang { get; set; }
		[JsonProperty("m3u8_url")]
		public string m3u8_url { get; set; }
		/// <summary>
		/// Aliases m3u8_url, so both JSON keys write the same backing value. When a reply carries
		/// both keys, whichever is read last wins, and serializing writes the URL under both keys.
		/// </summary>
		[JsonProperty("download_url")]
		public string download_url { get { return m3u8_url; } set { m3u8_url = value; } }
		public string quality { get; set; }
		public int vip_only { get; set; }
		public int hdr { get; set; }
		[JsonProperty("is_h265")]
		public int is_h265 { get; set; }
		[JsonProperty("file_size")]
		public long file_size { get; set; }
		[JsonProperty("add_time")]
		public int add_time { get; set; }
		public int sort { get; set; }
		public int map { get; set; }
		public int org { get; set; }
		public string bitrate { get; set; }
		public int fps { get; set; }
		[JsonProperty("sample_rate")]
		public string sample_rate { get; set; }
		[JsonProperty("channel_layout")]
		public string channel_layout { get; set; }
		public int channels { get; set; }
		public string desc { get; set; }
		public string name { get; set; }

		/// <summary>
		/// Requires a non-blank URL longer than ten characters: an 11-character URL passes and a
		/// 10-character one fails.
		/// </summary>
		public bool hasValidURL
		{
			get
			{
				return !string.IsNullOrWhiteSpace(this.m3u8_url) && this.m3u8_url.Length > 10;
			}
		}

		public Resources.Models.VideoQualityEnum fileQuality
		{
			get
			{
				// org == 1 outranks the quality text, so org 1 with quality "720p" still yields
				// ORG.
				if (this.org == 1)
				{
					return Resources.Models.VideoQualityEnum.ORG;
				}

				if (string.IsNullOrWhiteSpace(this.quality))
				{
					return Resources.Models.VideoQualityEnum.Auto;
				}

				// Matching ignores case and surrounding spaces, so " 1080P+ " yields OneK, while
				// unlisted values such as "240p" fall through to Auto.
				switch (this.quality.ToLower().Trim())
				{
					case "org":
						return VideoQualityEnum.ORG;
					case "4k":
						return VideoQualityEnum.FourK;
					case "8k":
						return VideoQualityEnum.EightK;
					case "2k":
						return VideoQualityEnum.TwoK;
					case "1080p":
					case "1080p+":
						return VideoQualityEnum.OneK;
					case "720p+":
					case "720p":
						return VideoQualityEnum.SevenP;
					case "480p":
						return VideoQualityEnum.FourP;
					case "360p":
						return VideoQualityEnum.ThreeP;
					case "auto":
						return VideoQualityEnum.Auto;
					default:
						return VideoQualityEnum.Auto;
				}
			}
		}

		private bool _isSelected;
		/// <summary>
		/// Raises change notification through SetProperty so bound views track the selection.
		/// </summary>
		public bool IsSelected
		{
			get { return _isSelected; }
			set { SetProperty(ref _isSelected, value); }
		}
	}
}
