using System;
using System.Collections.Generic;
using System.Net;


namespace ZentaVik.VPNServices.Components;

[Serializable]
public class IpAddressWithMask
{
    private IPAddress? _mIp;
    private IPAddress? _mMask;

    /// <summary>
    /// Leaves both fields null, so ToString then returns an empty string.
    /// </summary>
    public IpAddressWithMask()
    {
    }

    public IpAddressWithMask(string ipStringWithNetwork)
    {
        if (string.IsNullOrEmpty(ipStringWithNetwork))
        {
            throw new Exception("Not a valid ip address");
        }

        var parts = ipStringWithNetwork.Split('/');
        if (!IPAddress.TryParse(parts[0], out _mIp))
        {
            throw new Exception("Not a valid ip address");
        }

        // A mask is set only when there is exactly one '/'. Text with no slash, or with more than
        // one, keeps IPAddress.None.
        if (parts.Length == 2)
        {
            if (!int.TryParse(parts[1], out var bitsToLeftShift))
            {
                throw new Exception("Not a valid subnet descriptor (e.g. /24)");
            }

            if (bitsToLeftShift > 32 || bitsToLeftShift < 0)
            {
                throw new Exception("CIDR out of range");
            }

            // The ones are built in a long so that /32 does not overflow. /24 gives 0xFFFFFF00 and
            // /0 gives 0.
            var bitsToChopOff = 32 - bitsToLeftShift;
            var maskUint = 0xFFFFFFFF;
            maskUint &= (uint)((1L << bitsToLeftShift) - 1L << bitsToChopOff);
            // IPAddress takes the value in network byte order, so 0xFFFFFF00 must be swapped to
            // read as 255.255.255.0.
            _mMask = new IPAddress((uint)IPAddress.HostToNetworkOrder((int)maskUint));
        }
        else
        {
            _mMask = IPAddress.None;
        }
    }

    public IpAddressWithMask(IPAddress aIpAddress, IPAddress aMaskAddress)
    {
        _mIp = aIpAddress;
        _mMask = aMaskAddress;
    }

    public IpAddressWithMask(IPAddress aIpAddress)
    {
        _mIp = aIpAddress;
        _mMask = IPAddress.None;
    }

    public IPAddress? Ip
    {
        get => _mIp;
        set => _mIp = value;
    }

    public IPAddress? Mask
    {
        get => _mMask;
        set => _mMask = value;
    }

    private int Mask2Cidr(IPAddress subnetmask)
    {
        try
        {
            var maskBytes = subnetmask.GetAddressBytes();
            var convertedAddress = 16777216 * Convert.ToUInt32(maskBytes[0]) +
                                          65536 * Convert.ToUInt32(maskBytes[1]) + 256 * Convert.ToUInt32(maskBytes[2]) +
                                          Convert.ToUInt32(maskBytes[3]);
            var uBit = (uint)Math.Pow(2, 31);

            uint cidrBitCount = 0;
            for (var i = 0; i < 32; i++)
            {
                if (!(uBit & convertedAddress).Equals(uBit))
                {
                    break;
                }

                cidrBitCount++;
                uBit >>= 1;
            }

            return (int)cidrBitCount;
        }
        catch
        {
            return -1;
        }
    }

    public override string ToString()
    {
        string cidr = "";
        if (null != _mMask && _mMask.ToString() != "255.255.255.255")
        {
            cidr = "/" + Mask2Cidr(_mMask).ToString();
        }

        return $"{_mIp}{cidr}";
    }

    public string ToStringWithFormat(string aFormatString = "{0} {1}")
    {
        return string.Format(aFormatString, _mIp, _mMask);
    }

    /// <summary>
    /// Does not throw. Null input or any constructor exception gives false and a null address.
    /// </summary>
    public static bool TryParse(string aIpOrHost, out IpAddressWithMask? address)
    {
        try
        {
            var parts = aIpOrHost.Split('/');

            // Rejects a non-address first part before the constructor runs, which then parses the
            // whole string again. Null input throws on Split and is caught below.
            if (!IPAddress.TryParse(parts[0], out var ip))
            {
                address = null;
                return false;
            }

            address = new IpAddressWithMask(aIpOrHost);
        }
        catch (Exception)
        {
            address = null;
            return false;
        }

        return true;
    }

    public static IpAddressWithMask? IpAddressToIpAddressWithMask(IPAddress ip)
    {
        return new IpAddressWithMask(ip);
    }

    private static IpAddressWithMaskComparer? _comparer;
    /// <summary>
    /// Created on first use, then reused.
    /// </summary>
    public static IEqualityComparer<IpAddressWithMask?> Comparer => _comparer ??= new IpAddressWithMaskComparer();
}
