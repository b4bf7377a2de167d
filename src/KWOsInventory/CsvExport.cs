/*
 * Writes computer rows to a CSV file with a fixed header, quoting every field and formatting
 * numbers and dates with the invariant culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace KWOsInventory
{
    internal static class CsvExport
    {
        public static void Write(string path, IEnumerable<ComputerRow> rows)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();

            sb.Append("Name,OU,OS,Release,Build,Version,LastLogon,Enabled,DNSName\r\n");
            foreach (ComputerRow r in rows)
            {
                string[] fields =
                {
                    r.Name,
                    r.OU,
                    r.OS,
                    r.Release,
                    r.Build.HasValue ? r.Build.Value.ToString(inv) : "",
                    r.Version,
                    r.LastLogon.HasValue ? r.LastLogon.Value.ToString("yyyy-MM-dd HH:mm", inv) : "",
                    r.EnabledText,
                    r.DnsName
                };
                sb.Append(string.Join(",", fields.Select(Quote))).Append("\r\n");
            }

            // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet tools detect
            // UTF-8; the whole file is built in memory before it is written.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static string Quote(string s)
        {
            // Every field is quoted and inner quotes are doubled, so 12" disk becomes "12"" disk",
            // and null becomes an empty quoted field.
            return "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        }
    }
}
