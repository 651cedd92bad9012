/*
 * Returns the DescriptionAttribute text of an enum value, for example "ipsec" for
 * VpnConnectionType.IKEv2, and otherwise its ToString(). A struct that is not an enum passes the
 * constraint but throws ArgumentException.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace ZentaVik.VPNServices.Helpers;

public static class EnumExtensions
{
    public static string GetDescription<T>(this T enumerationValue) where T : struct
    {
        var type = enumerationValue.GetType();
        if (!type.IsEnum)
        {
            throw new ArgumentException("EnumerationValue must be of Enum type", nameof(enumerationValue));
        }

        // An undeclared value such as (VpnConnectionType)7 gives "7", which matches no member, so
        // "7" is returned.
        var memberInfos = type.GetMember(enumerationValue.ToString());
        if (memberInfos.Length > 0)
        {
            if (memberInfos[0]
                    .GetCustomAttributes(typeof(DescriptionAttribute), false) is not DescriptionAttribute[]
                attributes || attributes.Length <= 0)
            {
                return enumerationValue.ToString();
            }

            return attributes.First().Description;
        }

        return enumerationValue.ToString();
    }
}
