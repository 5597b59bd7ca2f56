// Stand-in for the identification server's state (configuration, users, active tokens,
// configured providers); the server itself is not available here and the program that
// hosts the providers fills it.
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using VALRELIO.Services.Identification.Encode;
using VALRELIO.Services.Identification.User;

namespace VALRELIO.Services.Identification.Server.Manager
{
    public interface IDataSourceProvider
    {
        void ProcessAddUserList(Hashtable userTable, List<IUserData> userList);
        void ProcessAddUser(Hashtable userTable, IUserData user);
        void ProcessRemoveUserList(Hashtable userTable, List<string> userCodeList);
        void ProcessUpdateUser(Hashtable userTable, IUserData user);
        void ProcessServerStartup(Hashtable userTable);
    }

    public class ServerConfig
    {
        public bool UserCodeCaseInsensitive { get; set; }
    }

    public class IdentifyProviderSetting
    {
        public XmlNode ConfigXmlNode { get; set; }
    }

    public class SSOProviderSetting
    {
        public string DomainName { get; set; }
        public bool Enable { get; set; }
        public bool IsForceWindowAuth { get; set; }
    }

    /// <summary>
    /// A list by name that answers null for a name it lacks.
    /// </summary>
    public class ProviderList<T> : Dictionary<string, T> where T : class
    {
        public new T this[string name]
        {
            get { T value; return TryGetValue(name, out value) ? value : null; }
            set { base[name] = value; }
        }
    }

    public class ProviderSettings
    {
        public ProviderList<IdentifyProviderSetting> IdentifyProviderList { get; } = new ProviderList<IdentifyProviderSetting>();
        public ProviderList<IPasswordEncoder> PasswordEncoderList { get; } = new ProviderList<IPasswordEncoder>();
        public ProviderList<SSOProviderSetting> SSOProviderList { get; } = new ProviderList<SSOProviderSetting>();
    }

    public static class ServerManager
    {
        public static ServerConfig Config { get; } = new ServerConfig();
        public static Hashtable Users { get; } = new Hashtable();
        public static Hashtable ActiveTokens { get; } = new Hashtable();
        public static ProviderSettings Providers { get; } = new ProviderSettings();
    }
}
