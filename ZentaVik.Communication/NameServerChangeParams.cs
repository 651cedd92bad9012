/*
 * Holds two name server addresses and the adapter name to change.
 */
namespace ZentaVik.Communication
{
	public class NameServerChangeParams
	{
	    public string NameServer1;
	    public string NameServer2;
	    public string AdapterNameToChange;
	}
}
