/*
 * Stand-in for dhcpcsvc.dll (Windows API) as far as the network helpers call it:
 * DhcpNotifyConfigChange, which tells the DHCP client service that an adapter's settings (its
 * name servers) changed in the registry. This machine has no such service and its resolver reads
 * no registry, so there is nothing to notify: the call succeeds for a named adapter, as Windows
 * does, and fails with ERROR_INVALID_PARAMETER without one.
 * Mono maps dhcpcsvc.dll to this library through <dllmap> in ZentaVik.Core.dll.config.
 */
#include <stddef.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87

unsigned int DhcpNotifyConfigChange(const char *serverName, const char *adapterName, int newIpAddress,
                                    unsigned int ipIndex, unsigned int ipAddress, unsigned int subnetMask,
                                    int dhcpAction)
{
    (void)serverName;
    (void)newIpAddress;
    (void)ipIndex;
    (void)ipAddress;
    (void)subnetMask;
    (void)dhcpAction;
    return adapterName == NULL || adapterName[0] == '\0' ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS;
}
