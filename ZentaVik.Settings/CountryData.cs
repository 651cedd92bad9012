/*
 * Plain data holder for one country: its name, code and image URI, plus a flag for whether it is
 * available to the user.
 */
using System;

namespace ZentaVik.Settings
{
   
    public class CountryData
    {
        public CountryData() { }

        public String CountryName { get; set; }
        public String CountryCode { get; set; }
        public Uri CountryImage { get; set; }
        public Boolean AvailableForUser { get; set; }
    }   
}
