/*
 * Extends the last-connection settings with user credentials and certificate base paths.
 */
namespace ZentaVik.Communication
{

	public class VpnServerConnectionParams : VpnServerLastConnectionInfos
	{
		public string CaCertificateBasePath;
		public string UserName;
		public string UserPassword;
		public string UserCertificateBasePath;
	}
}
