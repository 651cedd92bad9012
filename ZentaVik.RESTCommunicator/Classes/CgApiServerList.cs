using System.Collections.Generic;

namespace ZentaVik.RESTCommunicator.Classes
{
    /// <summary>
    /// The servers the API lists.
    /// </summary>
    public class CgApiServerList
    {
        public List<CgApiServer> Items { get; set; } = new List<CgApiServer>();
    }
}
