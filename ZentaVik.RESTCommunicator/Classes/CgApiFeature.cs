namespace ZentaVik.RESTCommunicator.Classes
{
    /// <summary>
    /// Features a user's plan can grant; the API names them as the members are named.
    /// </summary>
    public class CgApiFeature
    {
        public enum Feature
        {
            FEATURE_MALWARE,
            FEATURE_AD_BLOCK,
            FEATURE_HTTPS_REDIRECT,
            FEATURE_TRACKING_BLOCK
        }
    }
}
