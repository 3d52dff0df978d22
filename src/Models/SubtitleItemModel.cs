/*
 * Deserializes subtitle entries from JSON. SubtitleDelayFloatJsonConverter accepts a delay as a
 * number, a numeric string or null. SubtitleItemModel carries one subtitle's metadata, support and
 * opposition counters that notify bound views, a lazily derived file name, and an optional nested
 * original subtitle that IsFromTranslation checks.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Prism.Mvvm;
using System;
using System.Globalization;
using System.Linq;

namespace DalroTia.Resources.Models
{
	public sealed class SubtitleDelayFloatJsonConverter : JsonConverter<double>
	{
		/// <summary>
		/// Writes a plain number, so a delay that was read from a string serializes back as a
		/// number.
		/// </summary>
		public override void WriteJson(JsonWriter writer, double value, JsonSerializer serializer)
		{
			writer.WriteValue(value);
		}

		/// <summary>
		/// Strings parse with the invariant culture, so "1.5" gives 1.5 regardless of locale and
		/// "abc" gives 0. Integer and float tokens convert directly, and null or any other token
		/// gives 0 instead of throwing.
		/// </summary>
		public override double ReadJson(JsonReader reader, Type objectType, double existingValue, bool hasExisting, JsonSerializer serializer)
		{
			switch (reader.TokenType)
			{
				case JsonToken.String:
					if (double.TryParse((string)reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
					{
						return parsed;
					}
					return 0d;
				case JsonToken.Integer:
				case JsonToken.Float:
					return Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);
				case JsonToken.Null:
					return 0d;
				default:
					return 0d;
			}
		}
	}

	public class SubtitleItemModel : BindableBase
	{
		public string _file_name;
		private int _support_status;
		private long _support_total;
		private long _opposition_total;
		private bool _isSelected;

		public int sid { get; set; }
		public string tid { get; set; }
		public string mid { get; set; }
		public string file_path { get; set; }
		public string file_name
		{
			get
			{
				// Falls back to the last '/'-separated segment of file_path and caches it, so
				// "subs/en/movie.srt" gives "movie.srt". A path with no '/' is used whole, and a
				// null path leaves the name null so it is retried on the next read.
				if (string.IsNullOrWhiteSpace(_file_name))
				{
					_file_name = this.file_path?.Split('/')?.LastOrDefault();
				}
				return _file_name;
			}
			set
			{
				_file_name = value;
			}
		}
		public string lang { get; set; }
		public string language { get; set; }
		[JsonProperty("delay")]
		[JsonConverter(typeof(SubtitleDelayFloatJsonConverter))]
		public double delay { get; set; }
		public string point { get; set; }
		public int order { get; set; }
		public int admin_order { get; set; }
		public int myselect { get; set; }
		public long add_time { get; set; }
		public int count { get; set; }
		/// <summary>
		/// The support and opposition fields notify on change, so counts shown in the UI refresh
		/// when they are updated in place.
		/// </summary>
		public int support_status
		{
			get { return _support_status; }
			set { SetProperty(ref _support_status, value); }
		}

		public long support_total
		{
			get { return _support_total; }
			set { SetProperty(ref _support_total, value); }
		}

		public long opposition_total
		{
			get { return _opposition_total; }
			set { SetProperty(ref _opposition_total, value); }
		}

		public bool IsSelected
		{
			get { return _isSelected; }
			set { SetProperty(ref _isSelected, value); }
		}

		public SubtitleType Type { get; set; }
		public string srt_name { get; set; }
		public string upload_file_path { get; set; }
		/// <summary>
		/// The same type nested, so the JSON may describe an original subtitle inside this one.
		/// </summary>
		[JsonProperty("org_subtitle")]
		public SubtitleItemModel org_subtitle { get; set; }

		/// <summary>
		/// Counts as a translation only when org_subtitle exists and identifies something, by a
		/// positive sid or a non-blank file_path, so an empty nested object gives false; the value
		/// is left out of JSON.
		/// </summary>
		[JsonIgnore]
		public bool IsFromTranslation => org_subtitle != null && (org_subtitle.sid > 0 || !string.IsNullOrWhiteSpace(org_subtitle.file_path));
	}
}
