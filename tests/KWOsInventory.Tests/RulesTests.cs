/*
 * Checks the rule helpers on small fixed inputs: build parsing and release naming, splitting
 * distinguished names, and counting rows by OS and release.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace KWOsInventory.Tests
{
    public class RulesTests
    {
        [Fact]
        public void Releases_NameTheBuildInTheVersion()
        {
            Assert.Equal(19045, Releases.ParseBuild("10.0 (19045)"));
            Assert.Equal("22H2", Releases.NameFor(19045));
            // A build with no known release name gives an empty string rather than null.
            Assert.Equal("", Releases.NameFor(Releases.ParseBuild("10.0 (12345)")));
            // With no build in parentheses, ParseBuild has no number to return, so it gives null.
            Assert.Null(Releases.ParseBuild("10.0"));
            Assert.Equal("", Releases.NameFor(null));
        }

        [Fact]
        public void Dn_SplitsOnUnescapedCommasOnly()
        {
            // The backslash-escaped comma inside the CN value must not be treated as a separator.
            const string dn = @"CN=Lab\, North,OU=Sales,DC=corp,DC=example,DC=com";

            Assert.Equal(new[] { @"CN=Lab\, North", "OU=Sales", "DC=corp", "DC=example", "DC=com" }, Dn.Split(dn));
            Assert.Equal("OU=Sales,DC=corp,DC=example,DC=com", Dn.Parent(dn));
            Assert.Equal(@"Lab\, North", Dn.Leaf(dn));
            Assert.Equal(@"Sales/Lab\, North", Dn.FriendlyPath(dn));
            // A DN made only of DC parts has no OU path, so it is shown as the domain root.
            Assert.Equal("(domain root)", Dn.FriendlyPath("DC=corp,DC=example,DC=com"));
            Assert.Equal("corp.example.com", Dn.DomainName("DC=corp,DC=example,DC=com"));
        }

        [Fact]
        public void Summarize_GroupsOsAndRelease_BusiestFirstThenByName()
        {
            // Two groups have two computers each, so the tie is settled by name: "Windows 10"
            // sorts before "Windows 11", and 21H2 with one computer comes last.
            string[][] pairs =
            {
                new[] { "Windows 11", "23H2" }, new[] { "Windows 10", "21H2" }, new[] { "Windows 11", "23H2" },
                new[] { "Windows 10", "22H2" }, new[] { "Windows 10", "22H2" }
            };
            List<ComputerRow> rows = pairs.Select(p => new ComputerRow { OS = p[0], Release = p[1] }).ToList();

            List<OsCount> counts = Inventory.Summarize(rows);

            Assert.Equal(new[] { "Windows 10 22H2 2", "Windows 11 23H2 2", "Windows 10 21H2 1" },
                         counts.Select(c => c.OS + " " + c.Release + " " + c.Count));
            Assert.Equal("1 computer", Inventory.Plural(1, "computer"));
            // Only a count of one takes the singular, so zero takes the plural.
            Assert.Equal("0 computers", Inventory.Plural(0, "computer"));
        }
    }
}
