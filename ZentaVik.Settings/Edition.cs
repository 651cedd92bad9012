/*
 * Enumerates product editions, with Regular fixed at 0, each carrying a Description display text.
 */
using System.ComponentModel;

namespace ZentaVik.Settings
{
	public enum Edition { 
        [Description("Regular")]
        Regular = 0, 
        [Description("Pro")]
        Pro, 
        [Description("Bitcoin")]
        Bitcoin 
    };
}
