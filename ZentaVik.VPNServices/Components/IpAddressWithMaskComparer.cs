/*
 * Treats two IpAddressWithMask values as equal when both are null, or when their Ip and Mask both
 * match. Hashing uses Ip alone, so entries with the same IP and different masks share a hash.
 */
using System.Collections.Generic;

namespace ZentaVik.VPNServices.Components;

public class IpAddressWithMaskComparer : IEqualityComparer<IpAddressWithMask?>
{
    public bool Equals(IpAddressWithMask? x, IpAddressWithMask? y)
    {
        if (null == x && null == y)
        {
            return true;
        }

        if (null == x || null == y)
        {
            return false;
        }

        return x.Ip!.Equals(y.Ip) && x.Mask!.Equals(y.Mask);
    }

    public int GetHashCode(IpAddressWithMask obj)
    {
        return obj.Ip!.GetHashCode();
    }
}
