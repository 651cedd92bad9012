/*
 * An SSID list entry whose Action setter raises a change notification only when the value actually
 * changes.
 */
using ZalbeLio.Settings;

namespace ZentaVik.Settings.SettingsItems
{
	public class SsidItem : BaseListItem
	{
		private SsidAction _action;

		public string Ssid { get; set; }

		public SsidAction Action
		{
			get { return _action; }
			set
			{
				if (_action == value)
				{
					return;
				}
				_action = value;
				OnPropertyChanged("Action");
			}
		}
	}
}
