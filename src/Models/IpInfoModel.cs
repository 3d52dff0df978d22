/*
 * Mirrors the nested JSON of an IP geolocation reply for deserialization. IpInfoModel holds the
 * address and a Location, which groups city, continent, country, registered country, a list of
 * subdivisions and a coordinate block. Each place type carries a geoname_id and a shared Names
 * table of localized names.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DalroTia.Resources.Models
{
	public class Names
	{
		public string de { get; set; }
		public string en { get; set; }
		public string es { get; set; }
		public string fr { get; set; }
		public string ja { get; set; }
		/// <summary>
		/// Hyphenated JSON keys cannot be C# identifiers, so this attribute maps the key "pt-BR"
		/// onto pt_BR; zh-CN below is mapped the same way.
		/// </summary>
		[JsonProperty(PropertyName = "pt-BR")]
		public string pt_BR { get; set; }
		public string ru { get; set; }
		[JsonProperty(PropertyName = "zh-CN")]
		public string zh_CN { get; set; }
	}

	public class City
	{
		public int geoname_id { get; set; }
		public Names names { get; set; }
	}

	public class Continent
	{
		public string code { get; set; }
		public int geoname_id { get; set; }
		public Names names { get; set; }
	}

	public class Country
	{
		public int geoname_id { get; set; }
		public string iso_code { get; set; }
		public Names names { get; set; }
	}

	/// <summary>
	/// Holds the coordinates, accuracy radius and time zone string, and Location exposes it under
	/// the property name location.
	/// </summary>
	public class LocationLow
	{
		public int accuracy_radius { get; set; }
		public double latitude { get; set; }
		public double longitude { get; set; }
		public string time_zone { get; set; }
	}

	public class Registered_country
	{
		public int geoname_id { get; set; }
		public string iso_code { get; set; }
		public Names names { get; set; }
	}

	public class SubdivisionsItem
	{
		public int geoname_id { get; set; }
		public string iso_code { get; set; }
		public Names names { get; set; }
	}
	public class Location
	{
		public City city { get; set; }
		public Continent continent { get; set; }
		public Country country { get; set; }
		public LocationLow location { get; set; }
		public Registered_country registered_country { get; set; }
		/// <summary>
		/// Stays null when the reply has no subdivisions key, so readers must check before
		/// indexing.
		/// </summary>
		public List<SubdivisionsItem> subdivisions { get; set; }
	}

	public class IpInfoModel
	{
		public string ip { get; set; }
		public Location location { get; set; }
	}
}
