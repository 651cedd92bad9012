/*
 * Reads banner settings from the registry location passed to the base storage. It exposes only
 * values whose names start with "Public_", either as a URL query string or as a dictionary. Values
 * whose stripped names start with "ENC_" are decrypted first.
 */
using System;
using System.Collections.Generic;
using ZalbeLio.Settings;

namespace ZentaVik.Settings.SettingsItems
{
	[Serializable]
	public class BannerSettingsItem : RegistrySettingsStorage
	{
		public BannerSettingsItem()
			: base(@"ZentaVik\BannerSettings")
		{

		}

		/// <summary>
		/// Builds "name=value&amp;" pairs with both parts URL-escaped, keeping the trailing
		/// '&amp;'. For example, Public_lang = en gives "lang=en&amp;". If the key is missing the
		/// result is an empty string. An error on one value skips only that pair.
		/// </summary>
		public string GetSettingsAsQueryString()
		{
			var result = String.Empty;
			var key = GetSettingsKey(false, false, false);

			if (key != null)
			{
				foreach (var valueName in key.GetValueNames())
				{
					var name = String.Empty;
					var value = String.Empty;

					try
					{
						if (valueName.StartsWith("Public_", StringComparison.InvariantCultureIgnoreCase))
						{
							value = key.GetValue(valueName, String.Empty).ToString();
							// Seven characters is the length of "Public_". The "ENC_" prefix stays
							// in the exposed name.
							name = valueName.Substring(7);
						}

						if (!String.IsNullOrEmpty(name))
						{
							if (name.StartsWith("ENC_", StringComparison.InvariantCultureIgnoreCase))
							{
								value = SettingsHolder.Settings.DecryptUserString(value, false);
							}

							result += String.Format("{0}={1}&", Uri.EscapeDataString(name),
							                        Uri.EscapeDataString(value));
						}
					}
					catch (Exception)
					{
					}
				}
				key.Close();
			}

			return result;
		}

		/// <summary>
		/// Same filtering and decryption as the query string, but returns raw values keyed by the
		/// stripped name. Any value that throws, including a name already added, is skipped.
		/// </summary>
		public Dictionary<string, string> GetSettingsAsDictionary()
		{
			var result = new Dictionary<string, string>();
			var key = GetSettingsKey(false, false, false);

			if (key != null)
			{
				foreach (var valueName in key.GetValueNames())
				{
					var name = String.Empty;
					var value = String.Empty;

					try
					{
						if (valueName.StartsWith("Public_", StringComparison.InvariantCultureIgnoreCase))
						{
							value = key.GetValue(valueName, String.Empty).ToString();
							name = valueName.Substring(7);
						}

						if (!String.IsNullOrEmpty(name))
						{
							if (name.StartsWith("ENC_", StringComparison.InvariantCultureIgnoreCase))
							{
								value = SettingsHolder.Settings.DecryptUserString(value, false);
							}

							result.Add(name, value);
						}
					}
					catch (Exception)
					{
					}
				}
				key.Close();
			}

			return result;
		}
	}
}
