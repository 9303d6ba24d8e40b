using log4net;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace Bravilio.ixreRio.Service.ABE.Permission
{
    /// <summary>
    /// LDAP 相关操作
    /// </summary>
    public static class LDAPUtility
    {
        #region Fields
        private static readonly Regex AccountRegex = new Regex(@"(^(.+)\\(.+)$)|(^(.+)@(.+)$)");

        /// <summary>
        /// Cache of full domain names shared by all callers; FindDomain replaces it as a whole on a
        /// miss.
        /// </summary>
        private static List<string> domains = new List<string>();
        /// <summary>
        /// The search loads only userprincipalname, and Convert reads it back as the first entry.
        /// </summary>
        private static string[] propArray = new[] { "userprincipalname" };
        private const string Sigle_User_Query = "(&(objectCategory=Person)(objectClass=User)(samaccountname={0}))";

        #endregion Fields
        /// <summary>
        /// 检查account 账户UserPrincipal
        /// </summary>
        /// <param name="account"></param>
        /// <returns></returns>
        public static bool CheckUserPrincipal(string account)
        {
            // Directory errors during the lookup also come back as null, so they report false too.
            var userPrincipal = QueryUserPrincipal(account);
            if (userPrincipal == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 查找用户属于指定用户组的用户组
        /// </summary>
        /// <param name="groups"></param>
        /// <param name="account"></param>
        /// <returns></returns>
        public static IEnumerable<User> ContainMember(this IList<User> groups, string account)
        {
            // Nothing runs until the caller enumerates, and the identity is disposed when
            // enumeration ends or the enumerator is disposed.
            if (!string.IsNullOrEmpty(account))
            {
                var userPrinapal = QueryUserPrincipal(account);
                // An account the lookup cannot resolve belongs to no group.
                if (userPrinapal == null)
                    yield break;
                using (var windowsIdentity = new WindowsIdentity(userPrinapal))
                {
                    var windowsPrincipal = new WindowsPrincipal(windowsIdentity);

                    foreach (var group in groups)
                    {
                        if (group.IsGroup)
                        {
                            var name = group.Name;

                            // When the host name starts with the group's domain (host SRV01,
                            // domain SRV01), the bare name is checked as a local group; otherwise
                            // it is qualified, as in CORP\Admins.
                            if(!Dns.GetHostName().StartsWith(group.Domain, StringComparison.OrdinalIgnoreCase))
                                name = group.Domain + @"\" + group.Name;

                            if (windowsPrincipal.IsInRole(name))
                                yield return group;
                        }
                    }
                }
            }
        }
        private static string QueryUserPrincipal(string name)
        {
            // GetSearcher yields at most one searcher, so this loop runs zero or one times.
            foreach (var searcher in GetSearcher(name))
            {
                try
                {
                    var searchResult = searcher.FindOne();
                    var principalName = Convert(searchResult);
                    if (principalName != null)
                    {
                        return principalName;
                    }
                }
                catch (Exception)
                {
                    // Any directory error ends the lookup, and the method returns null.
                    break;
                }
                finally
                {
                    searcher.Dispose();
                }
            }

            return null;
        }
        private static IEnumerable<DirectorySearcher> GetSearcher(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                yield break;

            var groups = AccountRegex.Match(name).Groups;

            // Only the backslash form yields a searcher; user@domain and bare names give none, so
            // their lookup returns null.
            if (!string.IsNullOrWhiteSpace(groups[1].Value))
            {
                var domainController = FindDomain(groups[2].Value);
                if (domainController != null)
                {
                    // The yield sits inside this using, so the entry stays open while the caller
                    // runs the search and is disposed once the enumerator moves on or is disposed.
                    using (var directoryEntry = new DirectoryEntry(string.Format("LDAP://{0}", domainController)))
                    {
                        // For the account CORP\a*b the filter ends in (samaccountname=a\2ab).
                        yield return new DirectorySearcher(directoryEntry, string.Format(Sigle_User_Query, EscapeLdapFilterValue(groups[3].Value)), propArray);
                    }
                }
            }
        }
        private static string EscapeLdapFilterValue(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\5c"); break;
                    case '*': sb.Append(@"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
        private static String FindDomain(string domainName)
        {
            // The trailing dot limits the match to a whole first label: "CORP" finds "corp.local"
            // but not "corporate.local".
            domainName += ".";
            var knownDomain = domains.FirstOrDefault(domain => domain.StartsWith(domainName, StringComparison.InvariantCultureIgnoreCase));
            if (knownDomain != null) return knownDomain;
            // On a miss, the cache is rebuilt once from the directory; a name that is still absent
            // gives null.
            domains = GetDomains().ToList();
            return domains.FirstOrDefault(domain => domain.StartsWith(domainName, StringComparison.InvariantCultureIgnoreCase));
        }
        private static string Convert(SearchResult result)
        {
            if (result != null)
            {
                // Any failure while reading the entry is swallowed and treated like a missing
                // value.
                try
                {
                    using (var entry = result.GetDirectoryEntry())
                    {
                        PropertyValueCollection props = entry.Properties[propArray.First()];

                        return props.Value == null ? null : System.Convert.ToString(props.Value);
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        private static IEnumerable<string> GetDomains()
        {
            // Yields the current domain first and then each trust target.
            using (var currentDomain = Domain.GetCurrentDomain())
            {
                yield return currentDomain.Name;

                foreach (TrustRelationshipInformation trust in currentDomain.GetAllTrustRelationships())
                {
                    yield return trust.TargetName;
                }
            }
        }
    }
}
