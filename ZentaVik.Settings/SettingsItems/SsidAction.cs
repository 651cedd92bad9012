/*
 * Choices for a network name: ignore it, ask, connect or disconnect.
 */
namespace ZentaVik.Settings.SettingsItems
{
	public enum SsidAction
	{
		Ignore,
		Ask,
		Connect,
		Disconnect
	}
}
