using ZalbeLio.Components.Log;

namespace ZalbeLio.Settings
{
    /// <summary>
    /// A list item holding any object as its class name and JSON (SetItem/GetItem).
    /// </summary>
    public class SerializeableObjectListItem : McSerializedItem
    {
    }
}
