using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace KWOsInventory
{
    /// <summary>
    /// Parses DN strings only; escape sequences are kept verbatim in every returned component, so
    /// callers see raw RFC 4514 text.
    /// </summary>
    internal static class Dn
    {
        // Splits a DN into components, honoring RFC 4514 backslash-escaped commas: the
        // component separator is a comma that is NOT preceded by a backslash. Plain
        // String.Split(',') and Regex.Split(",") both break on escaped commas.
        private static readonly Regex UnescapedComma = new Regex(@"(?<!\\),");
        private static readonly Regex OuOrCn = new Regex(@"^(OU|CN)=", RegexOptions.IgnoreCase);
        private static readonly Regex DcPrefix = new Regex(@"^DC=", RegexOptions.IgnoreCase);

        /// <summary>
        /// Null becomes an empty string, giving one empty component, so Leaf never indexes an empty
        /// array.
        /// </summary>
        public static string[] Split(string dn) => UnescapedComma.Split(dn ?? "");

        // Parent DN: drop the leftmost (deepest) component.
        public static string Parent(string dn) => string.Join(",", Split(dn).Skip(1));

        // Leftmost component name without the OU=/CN= prefix.
        public static string Leaf(string dn) => OuOrCn.Replace(Split(dn)[0], "");

        // Friendly breadcrumb from domain root toward the OU: domain components are
        // omitted, OU=/CN= prefixes stripped, joined with '/'.
        public static string FriendlyPath(string dn)
        {
            // Example: "CN=PC1,OU=Sales,DC=corp,DC=tld" gives "Sales/PC1"; only a leading DC=
            // prefix, in any case, is treated as domain.
            var ou = Split(dn).Where(p => !DcPrefix.IsMatch(p))
                              .Reverse()
                              .Select(p => OuOrCn.Replace(p, ""))
                              .ToList();
            // A DN made only of DC components, or an empty one, yields the placeholder rather than
            // an empty string.
            return ou.Count > 0 ? string.Join("/", ou) : "(domain root)";
        }

        // DistinguishedName of the default domain container -> "domain.tld".
        public static string DomainName(string domainDn) =>
            string.Join(".", Split(domainDn).Select(p => DcPrefix.Replace(p, "")));
    }
}
