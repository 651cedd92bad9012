using ZentaVik.Communication;
using ZalbeLio.Components.Log;
using ZalbeLio.Helpers;

namespace ZentaVik.Settings.Helpers
{
	/// <summary>
	/// Process-wide singleton sharing one log item object.
	/// </summary>
	public sealed class DebugLogHelper
	{
		McSystemLogItem BaseEvent { get; }

		public void Info(string info, EventSender zentaVikCom)
		{
			// BaseEvent is shared, so one Info call at a time sets and serializes its text.
			lock (BaseEvent)
			{
				BaseEvent.Info = info;
				McSerializedItem mcLogItem = new McSerializedItem();
				mcLogItem.SetItem(BaseEvent);
				HelperFunctions.DebugLine(BaseEvent.ToString());
				// Always written to the debug line; sent to the event sender only when one is given.
				zentaVikCom?.AddToDebugLog(mcLogItem.GetJsonRepresentation());
			}
		}

		static DebugLogHelper()
		{
			Instance = new DebugLogHelper();
		}

		private DebugLogHelper()
		{
			BaseEvent = new McSystemLogItem();
		}

		/// <summary>
		/// Gets the DebugLogHelper instance.
		/// </summary>
		/// <value>The DebugLogHelper instance.</value>
		public static DebugLogHelper Instance { get; }
	}
}
