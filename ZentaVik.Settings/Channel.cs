/*
 * Enumerates release channels from None to Live, each with a Description attribute giving its
 * display text.
 */
using System.ComponentModel;

namespace ZentaVik.Settings
{
	public enum Channel
	{
		[Description("None")]
        None,
		[Description("Development")]
        Development,
		[Description("BetaRC")]
        BetaRc,
		[Description("Beta")]
        Beta,
		[Description("LiveRC")]
        LiveRc,
		[Description("Live")]
        Live
	}
}
