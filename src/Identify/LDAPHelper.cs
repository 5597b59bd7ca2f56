/*
 * Checks a user name and password against a directory server through System.DirectoryServices by
 * binding with those credentials. A shared singleton exposes two VerifyUser overloads. One reads
 * server settings from XML attributes, or hands off to an ILDAPHelper type named after "class:".
 * The other adds a default scheme to the host and dispatches on the server type to a Windows AD,
 * OpenLDAP or Domino routine. Each routine returns a bool and reports either the user's cn or an
 * error text through messages. Directory entries and searchers are created per call and disposed
 * in finally blocks.
 */
using System;
using System.Linq;
using System.Text;
using System.DirectoryServices;
using System.Xml;

namespace VALRELIO.Services.Identification.Server.Provider.Identify
{
    public class LDAPHelper
    {
        private LDAPHelper() { }

        private static LDAPHelper _instance = new LDAPHelper();
        public static LDAPHelper Instance
        {
            get { return LDAPHelper._instance; }
        }

        /// <summary>
        /// Replaces each character that has special meaning in an LDAP filter with a backslash and
        /// two hex digits. For example, "a*b" becomes "a\2ab" and cannot widen or reshape the
        /// filter. Null and empty input is returned as is.
        /// </summary>
        private static string escapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private bool verifyUser_WindowsAD(string host, string domain, string userName, string password, string userNameProperty, string userObjectClass, out string messages)
        {
            DirectoryEntry directoryEntry = new DirectoryEntry(host);
            DirectorySearcher deSearch = new DirectorySearcher();
            try
            {
                directoryEntry.Username = string.Format("{0}\\{1}", domain, userName);
                directoryEntry.Password = password;
                directoryEntry.AuthenticationType = AuthenticationTypes.Secure;

                deSearch.SearchRoot = directoryEntry;
                deSearch.Filter = "(sAMAccountName=" + escapeFilterValue(userName) + ")";
                deSearch.PropertiesToLoad.Add("cn");
                deSearch.CacheResults = false;
                deSearch.SearchScope = SearchScope.Subtree;

                SearchResult results = null;
                try
                {
                    // The bind with the supplied credentials happens when FindOne runs, so an
                    // exception here counts as a failed login and its message is returned.
                    results = deSearch.FindOne();
                }
                catch (Exception ex)
                {
                    messages = ex.Message;
                    return false;
                }

                messages = "";
                if (results != null && results.Properties.Contains("cn"))
                {
                    messages = results.Properties["cn"][0].ToString();
                }

                // Success rests on the bind alone. A search that finds no matching account still
                // returns true, with an empty messages.
                return true;
            }
            finally
            {
                directoryEntry.Close();
                directoryEntry.Dispose();
                deSearch.Dispose();
            }
        }

        private string openLdap_FindUserPath(string host, string domain, string userName, string userNameProperty, string userObjectClass, out string userCN, out string messages)
        {
            userCN = string.Empty;
            if (string.IsNullOrEmpty(userNameProperty))
            {
                userNameProperty = "uid";
            }
            string hostDomain = string.Format("{0}/{1}", host, domain);
            DirectoryEntry directoryEntry = new DirectoryEntry(hostDomain);
            DirectorySearcher deSearch = new DirectorySearcher();
            try
            {
                directoryEntry.AuthenticationType = AuthenticationTypes.None;
                deSearch.SearchRoot = directoryEntry;
                // This first phase searches over an anonymous bind to turn the login name into a
                // distinguished name. Only the user name is escaped; the configured object class
                // and property go in unchanged.
                deSearch.Filter = string.Format("(&(objectClass={0})({1}={2}))", userObjectClass, userNameProperty, escapeFilterValue(userName));
                deSearch.PropertiesToLoad.Add("cn");
                deSearch.CacheResults = false;
                deSearch.SearchScope = SearchScope.Subtree;

                SearchResult results = null;
                try
                {
                    results = deSearch.FindOne();
                    if (results == null)
                    {
                        messages = "帐号不存在";
                        return null;
                    }
                    // A hit without a cn attribute throws here, and the catch below reports it
                    // through messages as a failure.
                    userCN = results.Properties["cn"][0].ToString();
                    messages = null;
                    string prefix = host;
                    if (!prefix.EndsWith("/")) prefix += "/";
                    return results.Path.Substring(prefix.Length, results.Path.Length - prefix.Length);
                }
                catch (Exception ex)
                {
                    messages = ex.Message;
                    return null;
                }
            }
            finally
            {
                directoryEntry.Close();
                directoryEntry.Dispose();
                deSearch.Dispose();
            }
        }

        private bool verifyUser_OpenLDAP(string host, string domain, string userName, string password, string userNameProperty, string userObjectClass, out string messages)
        {
            string userCN = string.Empty;
            // Works in two phases: find the user's DN anonymously, then bind as that DN with the
            // password. A null path, from a missing account or a search error, returns before any
            // password bind, with messages from the first phase.
            string userPath = openLdap_FindUserPath(host, domain, userName, userNameProperty, userObjectClass, out userCN, out messages);

            if (string.IsNullOrEmpty(userPath))
            {
                return false;
            }

            if (string.IsNullOrEmpty(userNameProperty))
            {
                userNameProperty = "uid";
            }
            string hostDomain = string.Format("{0}/{1}", host, domain);
            DirectoryEntry directoryEntry = new DirectoryEntry(hostDomain);
            DirectorySearcher deSearch = new DirectorySearcher();
            try
            {
                directoryEntry.Username = userPath;
                directoryEntry.Password = password;
                directoryEntry.AuthenticationType = AuthenticationTypes.None;
                deSearch.SearchRoot = directoryEntry;
                deSearch.Filter = "(objectClass=*)";
                deSearch.PropertiesToLoad.Add("cn");
                deSearch.CacheResults = false;
                // A base-scope search of the configured entry is enough to force the bind; its
                // result is not used.
                deSearch.SearchScope = SearchScope.Base;

                try
                {
                    deSearch.FindOne(); // authentication happens here.
                    messages = userCN;
                }
                catch (Exception ex)
                {
                    messages = ex.Message;
                    return false;
                }

                return true;
            }
            finally
            {
                directoryEntry.Close();
                directoryEntry.Dispose();
                deSearch.Dispose();
            }
        }

        private bool verifyUser_DominoLDAP(string host, string domain, string userName, string password, string userNameProperty, string userObjectClass, out string messages)
        {
            if (string.IsNullOrEmpty(userNameProperty))
            {
                userNameProperty = "uid";
            }
            DirectoryEntry directoryEntry = new DirectoryEntry(host);
            DirectorySearcher deSearch = new DirectorySearcher();
            try
            {
                // Domino binds with the raw login name, then searches dominoPerson entries whose
                // cn, uid or mail equals it. As with Windows AD, a successful bind returns true
                // even when no entry matches.
                directoryEntry.Username = userName;
                directoryEntry.Password = password;
                directoryEntry.AuthenticationType = AuthenticationTypes.None;
                deSearch.SearchRoot = directoryEntry;
                string filterUserName = escapeFilterValue(userName);
                deSearch.Filter = "(&(objectClass=dominoPerson)(|(cn=" + filterUserName + ")(uid=" + filterUserName + ")(mail=" + filterUserName + ")))";
                deSearch.PropertiesToLoad.Add("cn");
                deSearch.CacheResults = false;
                deSearch.SearchScope = SearchScope.Subtree;

                SearchResult results = null;
                try
                {
                    results = deSearch.FindOne();
                }
                catch (Exception ex)
                {
                    messages = ex.Message;
                    return false;
                }
                messages = "";
                if (results != null && results.Properties.Contains("cn"))
                {
                    messages = results.Properties["cn"][0].ToString();
                }

                return true;
            }
            finally
            {
                directoryEntry.Close();
                directoryEntry.Dispose();
                deSearch.Dispose();
            }
        }

        public bool VerifyUser(string serverType, string host, string domain, string userName, string password, string userNameProperty, string userObjectClass, out string messages)
        {
            if (string.IsNullOrEmpty(password))
            {
                //空密码会被服务器当作匿名绑定
                messages = "密码不能为空";
                return false;
            }
            string hostPath = host;
            if (hostPath.ToUpper().StartsWith("LDAP://") == false && hostPath.ToUpper().StartsWith("LDAPS://") == false)
            {
                //没有协议,则增加默认协议
                hostPath = "LDAP://" + hostPath;
            }
            // Server type names are compared ignoring case. A null serverType throws here, which
            // the XML overload catches and turns into a false result.
            if (serverType.Equals("WindowsAD", StringComparison.CurrentCultureIgnoreCase))
            {
                return verifyUser_WindowsAD(hostPath, domain, userName, password, userNameProperty, userObjectClass, out messages);
            }
            else if (serverType.Equals("OpenLDAP", StringComparison.CurrentCultureIgnoreCase))
            {
                return verifyUser_OpenLDAP(hostPath, domain, userName, password, userNameProperty, userObjectClass, out messages);
            }
            else if (serverType.Equals("DominoLDAP", StringComparison.CurrentCultureIgnoreCase))
            {
                return verifyUser_DominoLDAP(hostPath, domain, userName, password, userNameProperty, userObjectClass, out messages);
            }
            else
            {
                messages = "不支持的LDAP服务类型：" + serverType ?? string.Empty;
                return false;
            }
        }

        public bool VerifyUser(XmlNode configNode, string userName, string password, out string messages)
        {
            try
            {
                messages = string.Empty;
                // A missing attribute becomes an empty string. So an absent ServerType, with a
                // non-empty password, ends in the unsupported-type result.
                string serverType = configNode.Attributes["ServerType"] == null ? string.Empty : configNode.Attributes["ServerType"].Value;
                string host = configNode.Attributes["Host"] == null ? string.Empty : configNode.Attributes["Host"].Value;
                string domain = configNode.Attributes["Domain"] == null ? string.Empty : configNode.Attributes["Domain"].Value;
                string userNameProperty = configNode.Attributes["UserNameProperty"] == null ? string.Empty : configNode.Attributes["UserNameProperty"].Value;
                string userObjectClass = configNode.Attributes["UserObjectClass"] == null ? string.Empty : configNode.Attributes["UserObjectClass"].Value;
                #region 自定义实现
                // A ServerType of "class:" plus a type name, with the prefix matched ignoring
                // case, loads that type with Type.GetType and creates a new instance on every
                // call, which receives the whole config node. An unknown type, or one that does
                // not implement ILDAPHelper, throws, and the catch below handles it.
                if (serverType.ToLower().StartsWith("class:"))
                {
                    string className = serverType.Substring("class:".Length);
                    Type type = Type.GetType(className);
                    ILDAPHelper helper = (ILDAPHelper)Activator.CreateInstance(type);
                    return helper.VerifyUser(configNode, userName, password, out messages);
                }
                #endregion

                return this.VerifyUser(serverType, host, domain, userName, password, userNameProperty, userObjectClass, out messages);
            }
            catch (Exception ex)
            {
                // Any exception, whether from reading the configuration, loading a type or the
                // selected routine, becomes a false result carrying the exception message.
                messages = ex.Message;
                return false;
            }
        }
    }
}
