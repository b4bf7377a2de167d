using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace KWOsInventory
{
    // Writes the shown computers as a plain PDF 1.4 report on landscape A4 pages. It uses the
    // standard Helvetica fonts with WinAnsiEncoding, so no font is embedded, and no WPF, so it
    // can run off the UI thread.
    internal static class PdfReport
    {
        public sealed class Header
        {
            public string Domain { get; set; }
            public string Scope { get; set; }
            public string Filter { get; set; }
            public int StaleDays { get; set; }
        }

        private const float PageWidth = 842, PageHeight = 595, Margin = 36;
        // Space kept free at the right of every column, so a cut value never touches the next.
        private const float Gap = 6;

        private static readonly string[] Columns =
        {
            "Computer", "Operating System", "Release", "Version", "Build", "OU", "DNS Name",
            "Enabled", "Last Logon"
        };
        private static readonly float[] ColumnWidths = { 90, 150, 40, 70, 36, 142, 130, 40, 72 };
        private static readonly string[] SummaryColumns = { "Operating System", "Release", "Computers" };
        private static readonly float[] SummaryWidths = { 250, 60, 60 };
        private static readonly float[] FullWidth = { PageWidth - 2 * Margin };

        // Helvetica advance widths in 1/1000 em for ' ' to '~'; any other character counts as 556.
        private static readonly int[] CharWidths =
        {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
            1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
            333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
            556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584
        };

        // A character that WinAnsi lacks becomes '?' rather than a best-fit look-alike.
        private static readonly Encoding WinAnsi = Encoding.GetEncoding(1252,
            new EncoderReplacementFallback("?"), new DecoderReplacementFallback("?"));

        public static int Write(string path, List<ComputerRow> rows, Header header)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            Layout doc = new Layout();

            doc.Line(FullWidth, 16, true, "AD OS Inventory");
            doc.Line(FullWidth, 9, false, "Domain: " + header.Domain);
            doc.Line(FullWidth, 9, false, "Scope: " + header.Scope);
            if (!string.IsNullOrEmpty(header.Filter)) doc.Line(FullWidth, 9, false, "Filter: " + header.Filter);
            doc.Line(FullWidth, 9, false, "Written: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", inv));

            // The same counts as the status line gives; a row with no LastLogon counts as stale.
            DateTime cutoff = DateTime.Now.AddDays(-header.StaleDays);
            doc.Line(FullWidth, 9, false, "");
            doc.Line(FullWidth, 9, false, Inventory.Plural(rows.Count, "computer") + ". "
                     + rows.Count(r => !r.Enabled) + " disabled. "
                     + rows.Count(r => r.LastLogon == null || r.LastLogon.Value < cutoff)
                     + " not logged on in " + header.StaleDays + "+ days (or never).");

            doc.Line(FullWidth, 9, false, "");
            doc.Table(SummaryColumns, SummaryWidths);
            foreach (OsCount c in Inventory.Summarize(rows))
                doc.Line(SummaryWidths, 8, false, c.OS, c.Release, c.Count.ToString(inv));

            doc.Line(FullWidth, 9, false, "");
            doc.Table(Columns, ColumnWidths);
            foreach (ComputerRow r in rows)
            {
                doc.Line(ColumnWidths, 8, false, r.Name, r.OS, r.Release, r.Version,
                         r.Build.HasValue ? r.Build.Value.ToString(inv) : "", r.OU, r.DnsName,
                         r.EnabledText,
                         r.LastLogon.HasValue ? r.LastLogon.Value.ToString("yyyy-MM-dd HH:mm", inv) : "");
            }

            int n = doc.Pages.Count;
            using (FileStream f = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                List<long> offsets = new List<long>();
                Action<string> put = s =>
                {
                    byte[] b = WinAnsi.GetBytes(s);
                    f.Write(b, 0, b.Length);
                };
                // Objects are numbered in the order they are written: 1 catalog, 2 page tree,
                // 3 and 4 fonts, then a page and its content stream for each page.
                Action<string> obj = body =>
                {
                    offsets.Add(f.Position);
                    put(offsets.Count + " 0 obj\n" + body + "\nendobj\n");
                };

                put("%PDF-1.4\n");
                obj("<< /Type /Catalog /Pages 2 0 R >>");
                obj("<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, n).Select(i => (5 + 2 * i) + " 0 R"))
                    + "] /Count " + n + " /MediaBox [0 0 " + PageWidth + " " + PageHeight + "] >>");
                obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
                obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
                for (int i = 0; i < n; i++)
                {
                    string content = doc.Pages[i].ToString()
                                     + Text(Margin, Margin - 16, 8, false, "Page " + (i + 1) + " of " + n);
                    obj("<< /Type /Page /Parent 2 0 R /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents "
                        + (6 + 2 * i) + " 0 R >>");
                    obj("<< /Length " + WinAnsi.GetByteCount(content) + " >>\nstream\n" + content + "endstream");
                }

                long xref = f.Position;
                put("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n"
                    + string.Concat(offsets.Select(o => o.ToString("D10", inv) + " 00000 n \n"))
                    + "trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n"
                    + xref + "\n%%EOF\n");
            }
            return n;
        }

        // Lays lines out top to bottom and starts a new page when one is full, repeating the
        // headings of the table in progress at its top.
        private sealed class Layout
        {
            public readonly List<StringBuilder> Pages = new List<StringBuilder>();
            private float _y;
            private string[] _headings;
            private float[] _headingWidths;

            public Layout() { NewPage(); }

            public void Table(string[] headings, float[] widths)
            {
                _headings = null;
                // Keeps the headings on the same page as the table's first row.
                if (_y - 22 < Margin) NewPage();
                _headings = headings;
                _headingWidths = widths;
                Put(widths, 8, true, headings);
            }

            public void Line(float[] widths, float size, bool bold, params string[] cells)
            {
                if (_y - (size + 3) < Margin) NewPage();
                Put(widths, size, bold, cells);
            }

            private void NewPage()
            {
                Pages.Add(new StringBuilder());
                _y = PageHeight - Margin;
                if (_headings != null) Put(_headingWidths, 8, true, _headings);
            }

            private void Put(float[] widths, float size, bool bold, string[] cells)
            {
                _y -= size + 3;
                float x = Margin;
                for (int i = 0; i < cells.Length; i++)
                {
                    Pages[Pages.Count - 1].Append(Text(x, _y, size, bold, Fit(cells[i], widths[i] - Gap, size)));
                    x += widths[i];
                }
            }
        }

        private static string Text(float x, float y, float size, bool bold, string s)
        {
            // Backslash and parentheses are the only characters a PDF literal string must escape.
            s = s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            return string.Format(CultureInfo.InvariantCulture, "BT /{0} {1} Tf {2} {3} Td ({4}) Tj ET\n",
                                 bold ? "F2" : "F1", size, x, y, s);
        }

        // Cuts a value that is wider than its column and marks the cut with "...".
        private static string Fit(string s, float width, float size)
        {
            // A line break or tab inside a value would have no glyph, so it is shown as a space.
            s = new string((s ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray());
            if (Measure(s, size) <= width) return s;
            while (s.Length > 0 && Measure(s + "...", size) > width) s = s.Substring(0, s.Length - 1);
            return s + "...";
        }

        private static float Measure(string s, float size)
        {
            return s.Sum(c => c >= ' ' && c <= '~' ? CharWidths[c - ' '] : 556) * size / 1000f;
        }
    }
}
