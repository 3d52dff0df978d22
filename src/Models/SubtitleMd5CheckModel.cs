/*
 * Holds a check reply whose exists flag may arrive as any JSON type, plus optional subtitle info,
 * and IsAbsent reduces that flag to a single answer.
 */
using System;
using System.Text.Json.Nodes;
using JsonException = System.Text.Json.JsonException;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace DalroTia.Resources.Models
{
	public class SubtitleMd5CheckModel
	{
		/// <summary>
		/// Kept as a raw JToken because the JSON type of the flag varies.
		/// </summary>
		public JToken exists { get; set; }
		public SubtitleItemModel srt_info { get; set; }

		public bool IsAbsent()
		{
			if (exists == null || exists.Type == JTokenType.Null)
			{
				return true;
			}

			if (exists.Type == JTokenType.Boolean)
			{
				return !exists.Value<bool>();
			}

			if (exists.Type == JTokenType.Integer)
			{
				return exists.Value<int>() == 0;
			}

			// Any other token falls back to its text: the strings "FALSE" or "0" mean absent,
			// while "yes" or "1" mean present.
			var value = exists.ToString();
			return value.Equals("false", StringComparison.OrdinalIgnoreCase) || value.Equals("0", StringComparison.OrdinalIgnoreCase);
		}
	}
}
