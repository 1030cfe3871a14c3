// Stand-in for Active Directory (System.DirectoryServices.AccountManagement), which Mono lacks: the domain's
// directory is the LDIF file named by AD_LDIF; with AD_LDIF unset or its file unreadable there is no domain.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1
    }

    // Dispose: the stand-in holds no connection to release.
    public class PrincipalContext : IDisposable
    {
        internal readonly List<ILookup<string, string>> Entries;

        // Entries apart by blank lines, each line "attribute: value".
        public PrincipalContext(ContextType contextType)
        {
            string directory;
            try
            {
                directory = File.ReadAllText(Environment.GetEnvironmentVariable("AD_LDIF"));
            }
            catch (Exception e)
            {
                // The library's PrincipalContext reports an unreachable domain with
                // PrincipalServerDownException; this stub throws InvalidOperationException
                // instead.
                throw new InvalidOperationException("The server could not be contacted: no directory in AD_LDIF.", e);
            }
            Entries = Regex.Split(directory.Replace("\r", string.Empty), @"\n\s*\n")
                .Select(entry => entry.Split('\n').Where(line => line.Contains(": ")).ToLookup(
                    line => line.Substring(0, line.IndexOf(": ")).Trim(),
                    line => line.Substring(line.IndexOf(": ") + 2).Trim(), StringComparer.OrdinalIgnoreCase))
                .ToList();
        }

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        internal readonly PrincipalContext Context;

        internal Principal(PrincipalContext context)
        {
            Context = context;
        }

        public string Name { get; set; }

        // AD's computer objects are of class user too.
        internal bool IsKindOf(ILookup<string, string> entry) => this is ComputerPrincipal
            ? Holds(entry, "objectClass", "computer")
            : Holds(entry, "objectClass", "user") && !Holds(entry, "objectClass", "computer");

        internal abstract Principal FromEntry(ILookup<string, string> entry);

        public void Dispose()
        {
        }

        internal static bool Holds(ILookup<string, string> entry, string attribute, string value) =>
            entry[attribute].Contains(value, StringComparer.OrdinalIgnoreCase);
    }

    public class UserPrincipal : Principal
    {
        private UserPrincipal(PrincipalContext context) : base(context)
        {
        }

        public string EmailAddress { get; private set; }

        public string UserPrincipalName { get; private set; }

        // The user entry whose sAMAccountName is the current account's name without its DOMAIN\ part.
        public static UserPrincipal Current
        {
            get
            {
                var query = new UserPrincipal(new PrincipalContext(ContextType.Domain));
                var account = WindowsIdentity.GetCurrent().Name;
                account = account.Substring(account.IndexOf('\\') + 1);
                var entry = query.Context.Entries.FirstOrDefault(e => query.IsKindOf(e) && Holds(e, "sAMAccountName", account));
                return entry == null ? null : (UserPrincipal)query.FromEntry(entry);
            }
        }

        internal override Principal FromEntry(ILookup<string, string> entry) => new UserPrincipal(Context)
        {
            Name = entry["cn"].FirstOrDefault(),
            EmailAddress = entry["mail"].FirstOrDefault(),
            UserPrincipalName = entry["userPrincipalName"].FirstOrDefault()
        };
    }

    public class ComputerPrincipal : Principal
    {
        public ComputerPrincipal(PrincipalContext context) : base(context)
        {
        }

        internal override Principal FromEntry(ILookup<string, string> entry) =>
            new ComputerPrincipal(Context) { Name = entry["cn"].FirstOrDefault() };
    }

    public class PrincipalSearcher : IDisposable
    {
        private readonly Principal queryFilter;

        public PrincipalSearcher(Principal queryFilter)
        {
            this.queryFilter = queryFilter;
        }

        // The first entry of the query principal's kind whose cn is its Name, ignoring case.
        public Principal FindOne()
        {
            // Only Name and the principal's kind filter the search here, unlike the library, which
            // matches on every property set on the query principal.
            var entry = queryFilter.Context.Entries.FirstOrDefault(e =>
                queryFilter.IsKindOf(e) && Principal.Holds(e, "cn", queryFilter.Name));
            return entry == null ? null : queryFilter.FromEntry(entry);
        }

        public void Dispose()
        {
        }
    }
}
