/*
 * Holds one computer's directory attributes for the grid and the exports. String properties start
 * empty rather than null, and Build and LastLogon may be absent.
 */
using System;

namespace KWOsInventory
{
    // One computer as shown in the grid.
    public sealed class ComputerRow
    {
        public int? Build { get; set; }
        public DateTime? LastLogon { get; set; }
        public bool Enabled { get; set; }

        /// <summary>
        /// Derived from Enabled on each read, so it has no setter and always agrees with Enabled.
        /// </summary>
        public string EnabledText
        {
            get { return Enabled ? "Yes" : "No"; }
        }

        public string Name { get; set; } = "";
        public string OU { get; set; } = "";
        public string OS { get; set; } = "";
        public string Release { get; set; } = "";
        public string Version { get; set; } = "";
        public string DnsName { get; set; } = "";
    }
}
