/*
 * Callback contract that receives traffic-data change events.
 */
namespace ZentaVik.Settings.Settings
{
	public interface ITrafficDataChanged
	{
		void OnTrafficDataChanged(TrafficDataChangedEventArgs trafficData);
	}
}
