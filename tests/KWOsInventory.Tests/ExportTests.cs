/*
 * Checks the CSV and PDF writers by writing real temp files and reading the bytes back. The CSV
 * test compares the whole output with one exact string. The PDF tests go through WritePdf, which
 * reads the file as Latin-1, checks the signature and the page count, and deletes the file. They
 * then look for the text-drawing operators and check every cross-reference offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace KWOsInventory.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Fills every field so the output has no gaps, and derives DnsName from the lower-cased
        /// name, so "PC1" gives "pc1.corp.example.com".
        /// </summary>
        private static ComputerRow Row(string name, string ou = "OU=Sales")
        {
            return new ComputerRow
            {
                Name = name, OU = ou, OS = "Windows 10 Pro", Release = "22H2", Build = 19045,
                Version = "10.0 (19045)", LastLogon = new DateTime(2024, 3, 5, 14, 7, 30),
                Enabled = true, DnsName = name.ToLowerInvariant() + ".corp.example.com"
            };
        }

        [Fact]
        public void Csv_QuotesEveryField_WithBomAndCrlf()
        {
            // The OU holds a comma, quotes and a line break, so the expected field doubles each
            // quote and keeps the bare newline inside its quotes.
            ComputerRow odd = Row("PC1", "Sales, \"East\"\nFloor 2");
            ComputerRow bare = Row("PC2");
            // A null Build and a null LastLogon must come out as empty quoted fields, and a false
            // Enabled must come out as "No".
            bare.Build = null;
            bare.LastLogon = null;
            bare.Enabled = false;
            string path = Path.GetTempFileName();

            CsvExport.Write(path, new List<ComputerRow> { odd, bare });

            byte[] bytes = File.ReadAllBytes(path);
            // The UTF-8 byte order mark comes first, so the text is decoded from the fourth byte
            // on.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            Assert.Equal(
                "Name,OU,OS,Release,Build,Version,LastLogon,Enabled,DNSName\r\n"
                + "\"PC1\",\"Sales, \"\"East\"\"\nFloor 2\",\"Windows 10 Pro\",\"22H2\",\"19045\",\"10.0 (19045)\","
                + "\"2024-03-05 14:07\",\"Yes\",\"pc1.corp.example.com\"\r\n"
                + "\"PC2\",\"OU=Sales\",\"Windows 10 Pro\",\"22H2\",\"\",\"10.0 (19045)\",\"\",\"No\",\"pc2.corp.example.com\"\r\n",
                Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
            File.Delete(path);
        }

        private static string WritePdf(List<ComputerRow> rows, out int pages)
        {
            string path = Path.GetTempFileName();
            // An empty Filter makes the report skip its Filter line.
            PdfReport.Header header = new PdfReport.Header
            {
                Domain = "corp.example.com", Scope = "Sales, including sub-OUs", Filter = "", StaleDays = 90
            };
            pages = PdfReport.Write(path, rows, header);
            // Latin-1 keeps one char per byte, so string indexes are the file offsets.
            string text = File.ReadAllText(path, Encoding.GetEncoding(28591));
            File.Delete(path);
            Assert.StartsWith("%PDF-", text);
            // The \s after /Page leaves out the "/Type /Pages" tree object, so only page objects
            // are counted.
            Assert.Equal(pages, Regex.Matches(text, @"/Type /Page\s").Count);
            return text;
        }

        [Fact]
        public void Pdf_FewRows_OnePageWithEscapedAndCutValues()
        {
            // The parentheses and the backslash must be escaped, and U+0100, which WinAnsi lacks,
            // must become '?'.
            List<ComputerRow> rows = new List<ComputerRow>
            {
                Row("PC(1)\\\u0100"),
                Row("PC2", "OU=" + new string('W', 80))
            };

            string text = WritePdf(rows, out int pages);

            Assert.Equal(1, pages);
            Assert.Contains("(Domain: corp.example.com) Tj", text);
            Assert.Contains("(PC\\(1\\)\\\\?) Tj", text);
            // The OU column leaves 142 - 6 = 136 points at size 8. "OU=" takes 16.672 points,
            // "..." takes 6.672 and each W takes 7.552, so only 14 Ws fit.
            Assert.Contains("(OU=WWWWW", text);
            Assert.DoesNotContain(new string('W', 30), text);
            Assert.Contains("(Page 1 of 1) Tj", text);
        }

        [Fact]
        public void Pdf_ManyRows_SpanPagesWithValidXref()
        {
            // At 11 points per row, 150 rows need far more than the 523 points that one page
            // leaves between its margins.
            List<ComputerRow> rows = Enumerable.Range(1, 150).Select(i => Row("PC" + i.ToString("D3"))).ToList();

            string text = WritePdf(rows, out int pages);

            Assert.True(pages > 1);
            // Finds the last "endstream", then looks back for the "stream\n" that starts that
            // page's content.
            string last = text.Substring(text.LastIndexOf("stream\n", text.LastIndexOf("endstream")));
            Assert.Contains("(PC150) Tj", last);
            // The table headings are repeated at the top of each new page.
            Assert.Contains("(Computer) Tj", last);
            Assert.Contains("(Page " + pages + " of " + pages + ") Tj", last);

            // Every in-use xref entry must point at the start of its numbered object.
            int xref = int.Parse(Regex.Match(text, @"startxref\n(\d+)").Groups[1].Value);
            // The free entry for object 0 ends in "65535 f", so it does not match this pattern.
            MatchCollection entries = Regex.Matches(text.Substring(xref), @"(\d{10}) 00000 n ");
            // Four fixed objects (catalog, page tree and two fonts), plus a page object and a
            // content stream for each page.
            Assert.Equal(4 + 2 * pages, entries.Count);
            for (int i = 0; i < entries.Count; i++)
                Assert.Equal(i + 1 + " 0 obj", text.Substring(int.Parse(entries[i].Groups[1].Value), (i + 1 + " 0 obj").Length));
        }
    }
}
