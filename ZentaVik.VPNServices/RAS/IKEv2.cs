/*
 * Builds IKEv2 VPN entries for the RAS phone book. Entries are named after the product with an "
 * (IKEv2)" suffix and use an IKEv2-only strategy, maximum encryption, cached credentials and
 * reconnect-if-dropped. When adding an entry throws ArgumentException, the entry is retried under
 * a numbered name.
 */
using System;
using ZentaVik.VPNServices.Helpers;
using DotRas;

namespace ZentaVik.VPNServices.RAS
{
    using ZalbeLio.Helpers;

    public class IKEv2 : RasVpn
    {
        public IKEv2()
        {
            UseHostNameForConnect = true;
        }
        protected override string GetRasEntryName(string productName)
        {
            return productName + " (IKEv2)";
        }

        protected override RasEntry CreateRasEntry(RasPhoneBook phoneBook)
        {
            return CreateRasEntry(phoneBook, 1);
        }

        private RasEntry CreateRasEntry(RasPhoneBook phoneBook, int entryNumber)
        {
            // Determine the rasEntryName
            string rasEntryName = GetRasEntryName(ProductName) ?? "";
            if (entryNumber > 99) { return null; }
            // Entry 1 keeps the base name, while entry 2 becomes "Product (IKEv2)(2)"; after
            // number 99 the method gives up and returns null.
            if (entryNumber > 1) { rasEntryName += String.Format("({0})", entryNumber); }

            // Check for existing phonebook entry
            try
            {
                var newEntry = RasEntry.CreateVpnEntry(rasEntryName, "127.0.0.1", RasVpnStrategy.IkeV2Only, RasDevice.GetDeviceByName("(IKEv2)", RasDeviceType.Vpn));
                newEntry.EncryptionType = RasEncryptionType.RequireMax;
                newEntry.Options.CacheCredentials = true;
                newEntry.Options.ReconnectIfDropped = true;

                phoneBook.Entries.Add(newEntry);

                return newEntry;
            }

            catch (ArgumentException)
            {
                // Each ArgumentException from creating or adding the entry moves on to the next
                // number, so recursion is at most 99 levels deep.
                return CreateRasEntry(phoneBook, entryNumber + 1);
            }
        }
    }
}
