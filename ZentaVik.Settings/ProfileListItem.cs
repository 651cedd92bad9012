/*
 * Wraps a CgBase profile as a list item, storing it through SetItem and returning it typed.
 */
using ZentaVik.Settings.Settings;
using ZalbeLio.Settings;

namespace ZentaVik.Settings
{
	public class ProfileListItem : SerializeableObjectListItem
	{
		public ProfileListItem ()
		{
		}

		public ProfileListItem (CgBase profile)
		{
			SetItem (profile);
		}

		/// <summary>
		/// Hides the base GetItem; the cast throws if the stored item isn't a CgBase.
		/// </summary>
		public new CgBase GetItem ()
		{
			return (CgBase) base.GetItem ();
		}
	}
}
