/*
 * Holds a value with an expiry stamp. It fills itself from JSON only when the text looks like an
 * object carrying both fields, and reports success as a bool.
 */
using System;
using Newtonsoft.Json;

namespace ZentaVik.Settings.SettingsItems
{
	public class KvStoreData
	{
		public string value { get; set; }
		public long expires { get; set; }

		public bool DeserializeObject(string data)
		{
			try
			{
				if (data.Trim().StartsWith("{") && data.Contains("value") && data.Contains("expires"))
				{
					var parsed = JsonConvert.DeserializeObject<KvStoreData>(data);
					value = parsed.value;
					expires = parsed.expires;
					return true;
				}
				return false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// The expires field is read as DateTime.ToBinary output.
		/// </summary>
		public DateTime GetExpires()
		{
			return DateTime.FromBinary(expires);
		}
	}
}
