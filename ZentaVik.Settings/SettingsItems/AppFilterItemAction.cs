/*
 * Per-app protection choices, each with a Description key: ask, always, never, or protect or
 * unprotect once.
 */
using System.ComponentModel;
using ZentaVik.Settings.Settings;

namespace ZentaVik.Settings.SettingsItems
{
	public enum AppFilterItemAction
	{
        [Description("ask")] Ask,
	    [Description("always_protect")] AlwaysProtect,
	    [Description("never_protect")] NeverProtect,
	    [Description("once_protect")] OnceProtect,
	    [Description("once_unprotect")] OnceUnprotect
	}
}
