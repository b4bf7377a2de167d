/*
 * Checks start-up support: the license text is embedded as a resource, and the session log writes
 * formatted lines only while it is open.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace KWOsInventory.Tests
{
    public class StartTests
    {
        [Fact]
        public void LicenseText_IsEmbeddedUnderTheNameEulaWindowReads()
        {
            // The resource is looked up by its bare name, with no namespace prefix.
            using (Stream s = typeof(CsvExport).Assembly.GetManifestResourceStream("LICENSE.txt"))
            using (StreamReader reader = new StreamReader(s))
            {
                Assert.NotEmpty(reader.ReadToEnd().Trim());
            }
        }

        [Fact]
        public void SessionLog_WritesTimestampedLines_UntilClosed()
        {
            SessionLog.Start("AD OS Inventory", "1.2.3");
            SessionLog.Write("WARN", "disk nearly full");
            SessionLog.Close();
            // This write comes after Close, so the file must still hold just two lines: the INFO
            // line from Start and the WARN line.
            SessionLog.Write("INFO", "after close");

            string[] lines = File.ReadAllLines(SessionLog.FilePath);
            File.Delete(SessionLog.FilePath);
            Assert.Equal(2, lines.Length);
            // Two spaces follow the timestamp and three follow the level before the message.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  INFO   AD OS Inventory v1\.2\.3 on ", lines[0]);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  WARN   disk nearly full$", lines[1]);
        }
    }
}
