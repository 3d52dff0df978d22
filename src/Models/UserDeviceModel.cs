/*
 * Device records from a reply, each tying a user and master account to a device with its platform,
 * model, last_time, and the mid, season and episode fields; the feedback model wraps the list.
 */
using System.Collections.Generic;

namespace DalroTia.Resources.Models
{
	public class UserDeviceModel
	{
		public int id { get; set; }
		public int master_uid { get; set; }
		public int uid { get; set; }
		public string username { get; set; }
		public string open_udid { get; set; }
		public int box_type { get; set; }
		public int mid { get; set; }
		public int season { get; set; }
		public int episode { get; set; }
		public int disable { get; set; }
		public string platform { get; set; }
		public string device_name { get; set; }
		public string device_model { get; set; }
		public int last_time { get; set; }
	}
	public class Family_playing_feedbackModel
	{
		public List<UserDeviceModel> device_list { get; set; }
	}
}
