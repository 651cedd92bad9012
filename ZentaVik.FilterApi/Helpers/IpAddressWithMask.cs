namespace ZentaVik.FilterApi.Helpers {
    using System;
    using System.Net;
    using System.Net.Sockets;

    [Serializable]
    public class IpAddressWithMask {
        private IPAddress _mIp;
        private IPAddress _mMask;

        /// <summary>
        /// Ip address with filter mask
        /// Ex : 203.0.113.126/24
        /// </summary>
        /// <param name="ipStringWithNetwork"></param>
        public IpAddressWithMask(string ipStringWithNetwork)
        {
            if (string.IsNullOrEmpty(ipStringWithNetwork))
                throw new Exception("Not a valid ip address");
            // Text with more than one slash does not give two parts, so its mask is left as all
            // ones.
            var items = ipStringWithNetwork.Split('/');
            if (!IPAddress.TryParse(items[0], out _mIp))
                throw new Exception("Not a valid ip address");
            if (items.Length == 2) {
                int maskc;
                if (!int.TryParse(items[1], out maskc))
                    throw new Exception("Not a valid subnet descriptor (e.g. /24)");
                if (maskc > 32 || maskc < 0)
                    throw new Exception("CIDR out of range");
                // Example /24: the shift is 8, (1<<24)-1 is 0xFFFFFF, shifted it gives 0xFFFFFF00,
                // and after the byte swap on a little-endian host the mask reads 255.255.255.0.
                // Shifting a long keeps /32 right, where an int shift by 32 would wrap.
                var shiftn = 32 - maskc;
                var maskn = 0xffffffff;
                maskn &= (uint)(((1L << maskc) - 1L) << shiftn);
                _mMask = new IPAddress((long)(uint)IPAddress.HostToNetworkOrder((int)maskn));
            }
            else
                _mMask = IPAddress.None;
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

        public IPAddress Ip
        {
            get { return _mIp; }
            set { _mIp = value; }
        }

        public IPAddress Mask
        {
            get { return _mMask; }
            set { _mMask = value; }
        }

        private int Mask2Cidr(IPAddress subnetmask)
        {
            try
            {
                byte[] sm = subnetmask.GetAddressBytes();
                // The weights 2^24, 2^16 and 2^8 rebuild the mask big-endian, so 2147483648, bit
                // 31, tests the first bit of the first byte.
                uint maskAddress = Convert.ToUInt32(sm[0]) * 16777216 + Convert.ToUInt32(sm[1]) * 65536 + Convert.ToUInt32(sm[2]) * 256 + Convert.ToUInt32(sm[3]);
                uint maskBits = 2147483648;
                uint numberOfAddress = 0;
                for (var i = 0; i < 32; i++)
                {
                    if (!(maskBits & maskAddress).Equals(maskBits))
                        break;
                    numberOfAddress++;
                    maskBits >>= 1;
                }
                return (int)numberOfAddress;
            }
            catch
            {
                return -1;
            }
        }

        public override string ToString()
        {
            var maskString = string.Empty;
            // A null or all-ones mask prints only the address.
            if ((_mMask != null) && (_mMask.ToString() != "255.255.255.255"))
                maskString = "/" + Mask2Cidr(_mMask);
            return _mIp + maskString;
        }

        public string ToStringWithFormat(string aFormatString = "{0} {1}")
        {
            return string.Format(aFormatString, _mIp, _mMask);
        }

        public static bool TryParse(string aIpOrHost, out IpAddressWithMask address)
        {
            try
            {
                address = new IpAddressWithMask(aIpOrHost);
            }
            catch (Exception)
            {
                address = null;
                return false;
            }
            return true;
        }

        public static IpAddressWithMask IpAddressToIpAddressWithMask(IPAddress ip)
        {
            return new IpAddressWithMask(ip);
        }
    }
}
