/*
 * Derives a release label from each computer's version string and rolls computers up into per-OS,
 * per-release counts. NameFor takes ParseBuild's possibly null result, and Plural formats counts
 * for status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace KWOsInventory
{
    // OS versions are classified from the build number embedded in the
    // operatingSystemVersion attribute, e.g. "10.0 (19045)" = 22H2.
    internal static class Releases
    {
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>() {
            { 7601,"SP1" }, { 9200,"RTM" }, { 9600,"RTM" }, { 10240,"1507" }, { 10586,"1511" },
            { 14393,"1607" }, { 15063,"1703" }, { 16299,"1709" }, { 17134,"1803" }, { 17763,"1809" },
            { 18362,"1903" }, { 18363,"1909" }, { 19041,"2004" }, { 19042,"20H2" }, { 19043,"21H1" },
            { 19044,"21H2" }, { 19045,"22H2" }, { 20348,"21H2" }, { 22000,"21H2" }, { 22621,"22H2" },
            { 22631,"23H2" }, { 26100,"24H2" }, { 26200,"25H2" }
        };

        private static readonly Regex BuildInVersion = new Regex(@"\((\d+)\)");

        public static int? ParseBuild(string version)
        {
            Match m = BuildInVersion.Match(version ?? "");
            int b;
            // A missing parenthesis, a null version or digits beyond int range all give null
            // instead of throwing.
            return m.Success && Int32.TryParse(m.Groups[1].Value, out b) ? (int?)b : null;
        }

        public static string NameFor(int? build)
        {
            string r;
            // A null build or one not in the table gives an empty string, never null.
            return build.HasValue && Names.TryGetValue(build.Value, out r) ? r : "";
        }
    }

    // Distinct OS x release pairs with a computer count, busiest first.
    public sealed class OsCount
    {
        public string OS { get; set; }
        public string Release { get; set; }
        public int Count { get; set; }
    }

    internal static class Inventory
    {
        public static List<OsCount> Summarize(IEnumerable<ComputerRow> rows)
        {
            // Grouping compares OS and Release case-sensitively, so "Windows 10" and "windows 10"
            // are counted apart even though the sort ignores case. Equal counts fall back to OS,
            // then Release, alphabetically.
            return rows
                .GroupBy(r => new { r.OS, r.Release })
                .Select(g => new OsCount { OS = g.Key.OS, Release = g.Key.Release, Count = g.Count() })
                .OrderByDescending(c => c.Count)
                .ThenBy(c => c.OS, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(c => c.Release, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public static string Plural(int n, string word)
        {
            // Only n == 1 is singular, so 0 gives "0 computers" and 3 gives "3 computers".
            return n == 1 ? "1 " + word : n + " " + word + "s";
        }
    }
}
