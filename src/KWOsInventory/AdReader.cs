/*
 * Queries a directory over LDAP with System.DirectoryServices and turns computer objects into
 * ComputerRow values. Connect must be called first: it reads defaultNamingContext from RootDSE
 * into DomainDN, which GetContainers then uses as its search root. Every entry is built through
 * Entry, so the optional server prefix and the optional explicit credentials apply to all queries
 * alike. GetComputers takes any container DN, for example one returned by GetContainers, and
 * searches either one level below it or its whole subtree.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace KWOsInventory
{
    // Reads computers and OUs over LDAP.
    // Pass a server name (e.g. DC01.corp.example.com) for connect-by-name and a
    // user/password to connect as a different user; leave them out and it uses Windows auth.
    internal sealed class AdReader
    {
        private readonly string _base;
        private readonly string _user;
        private readonly string _password;

        public string DomainDN { get; private set; }
        public string DomainName { get; private set; }

        // server may be null to use default RootDSE/defaultNamingContext
        public AdReader(string server, string user, string password)
        {
            _base = string.IsNullOrWhiteSpace(server) ? "LDAP://" : "LDAP://" + server.Trim() + "/";
            _user = user;
            _password = password;
        }

        private DirectoryEntry Entry(string dn)
        {
            // A forward slash inside a DN would be read as a path separator in the ADsPath, so it
            // is escaped as \/ before being appended.
            string path = _base + dn.Replace("/", @"\/");
            // Explicit credentials are used only when a user name was given; a null user falls
            // back to the current Windows identity even if a password was passed.
            return _user != null
                ? new DirectoryEntry(path, _user, _password, AuthenticationTypes.Secure)
                : new DirectoryEntry(path);
        }

        public void Connect()
        {
            using (DirectoryEntry root = Entry("RootDSE"))
            {
                DomainDN = root.Properties["defaultNamingContext"].Value as string;
            }
            // Without a DomainDN the later searches would have no root, so failing here stops the
            // work before any query runs.
            if (string.IsNullOrEmpty(DomainDN))
                throw new InvalidOperationException("Could not read the domain name from the server.");

            DomainName = Dn.DomainName(DomainDN);
        }

        // Every OU in the domain, plus the default Computers container
        public List<string> GetContainers()
        {
            List<string> result = new List<string>();

            using (DirectoryEntry root = Entry(DomainDN))
            using (DirectorySearcher searcher = new DirectorySearcher(root,
                       "(|(objectCategory=organizationalUnit)(&(objectCategory=container)(cn=Computers)))",
                       new[] { "distinguishedName" }))
            {
                // Setting PageSize turns on paged searching, so results beyond the server's
                // per-query limit are still returned.
                searcher.PageSize = 1000;
                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult r in results)
                    {
                        string d = First(r, "distinguishedname") as string;
                        if (d != null) result.Add(d);
                    }
                }
            }
            return result;
        }

        public List<ComputerRow> GetComputers(string dn, bool includeSubOUs)
        {
            string[] attrs = { "name", "operatingSystem", "operatingSystemVersion",
                               "lastLogonTimestamp", "userAccountControl", "distinguishedName",
                               "dNSHostName" };

            List<ComputerRow> rows = new List<ComputerRow>();

            using (DirectoryEntry root = Entry(dn))
            using (DirectorySearcher searcher = new DirectorySearcher(root,
                       "(objectCategory=computer)", attrs,
                       includeSubOUs ? SearchScope.Subtree : SearchScope.OneLevel))
            {
                searcher.PageSize = 1000;
                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult r in results)
                    {
                        // Version falls back to an empty string so the build parse and the CSV
                        // export get a string rather than null.
                        string version = First(r, "operatingsystemversion") as string ?? "";
                        int? build = Releases.ParseBuild(version);

                        string osName = First(r, "operatingsystem") as string;

                        DateTime? logon = null;
                        // lastLogonTimestamp arrives as a FILETIME in a long; a missing or zero
                        // value leaves logon null, and FromFileTime converts it to local time.
                        if (First(r, "lastlogontimestamp") is long ft && ft > 0)
                            logon = DateTime.FromFileTime(ft);

                        // Bit 0x0002 of userAccountControl is the account-disabled flag: 4098
                        // (0x1002) has it set, so the row is disabled, while 4096 leaves it
                        // enabled.
                        bool disabled = First(r, "useraccountcontrol") is int flags
                                        && (flags & 0x0002) != 0;

                        rows.Add(new ComputerRow
                        {
                            Name      = First(r, "name") as string ?? "",
                            OU        = Dn.FriendlyPath(Dn.Parent(First(r, "distinguishedname") as string ?? "")),
                            OS        = string.IsNullOrEmpty(osName) ? "(not reported)" : osName,
                            Release   = Releases.NameFor(build),
                            Build     = build,
                            Version   = version,
                            LastLogon = logon,
                            Enabled   = !disabled,
                            DnsName   = First(r, "dnshostname") as string ?? ""
                        });
                    }
                }
            }
            return rows;
        }

        private static object First(SearchResult r, string name)
        {
            ResultPropertyValueCollection v = r.Properties[name];
            // Only the first value of a possibly multi-valued attribute is returned, or null when
            // the attribute is absent, so callers handle a missing value with as or is.
            return v != null && v.Count > 0 ? v[0] : null;
        }
    }
}
