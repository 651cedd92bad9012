using System.Collections.Generic;

namespace ZentaVik.RESTCommunicator.Classes
{
    /// <summary>
    /// The signed-in user as the API gives it.
    /// </summary>
    public class CgApiUser
    {
        /// <summary>
        /// The names of the features the user's plan grants.
        /// </summary>
        public List<string> Features { get; set; } = new List<string>();

        public bool HasUserAccessToFeature(CgApiFeature.Feature feature)
        {
            return Features != null && Features.Contains(feature.ToString());
        }
    }
}
