// The server's part, in short: creates the providers that providers.xml names, fills the
// server's state, loads the users from a SQLite file and runs the steps of one login.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Xml;
using VALRELIO.Services.GSqlWraper;
using VALRELIO.Services.Identification.Encode;
using VALRELIO.Services.Identification.Server.Identify;
using VALRELIO.Services.Identification.Server.Manager;

static class Program
{
    /// <summary>
    /// Reads providers.xml from the executable's folder into the static ServerManager state, loads
    /// the users, then runs each step argument in order against one provider under one session ID.
    /// It returns 2 on bad usage, 1 at the first failed step and 0 when every step succeeds.
    /// </summary>
    static int Main(string[] args)
    {
        // At least the database path, the provider type and one step are needed.
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: Example.exe USERS.db PROVIDER_TYPE STEP[?id=value&id=value]...");
            return 2;
        }
        var config = new XmlDocument();
        config.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "providers.xml"));
        // Only the exact text "true" turns this on; "True" or a missing attribute gives false.
        ServerManager.Config.UserCodeCaseInsensitive = config.DocumentElement.GetAttribute("userCodeCaseInsensitive") == "true";
        foreach (XmlElement encoder in config.SelectNodes("/providers/encoder"))
        {
            // The indexer overwrites, so a later encoder element with the same name replaces an
            // earlier one.
            ServerManager.Providers.PasswordEncoderList[encoder.GetAttribute("name")] = (IPasswordEncoder)Create(encoder);
        }
        var identifyProviders = new Dictionary<string, IIdentifyProvider>();
        foreach (XmlElement identify in config.SelectNodes("/providers/identify"))
        {
            // The element itself goes into server state under its type, while the instance goes
            // into the local dictionary that the steps use; a repeated type replaces both.
            ServerManager.Providers.IdentifyProviderList[identify.GetAttribute("type")] = new IdentifyProviderSetting { ConfigXmlNode = identify };
            identifyProviders[identify.GetAttribute("type")] = (IIdentifyProvider)Create(identify);
        }

        // This must be set before the data source loads users, because LiteDB opens its own
        // connection from this string when it is given none.
        LiteDB.ConnectionString = "Data Source=" + args[0];
        // Only the first dataSource element is used.
        var dataSource = (IDataSourceProvider)Create((XmlElement)config.SelectSingleNode("/providers/dataSource"));
        dataSource.ProcessServerStartup(ServerManager.Users);
        Console.WriteLine("{0} user(s) loaded", ServerManager.Users.Count);

        string providerType = args[1];
        // Every step shares this ID, which also keys the cached user below.
        string sessionID = Guid.NewGuid().ToString("N");
        foreach (string stepArg in args.Skip(2))
        {
            // The limit of 2 keeps any later '?' in the inputs. For example, "1?clientHello=hi&x"
            // gives step "1" and the pairs "clientHello=hi" and "x".
            string[] stepAndInputs = stepArg.Split(new[] { '?' }, 2);
            var clientData = new XmlDocument();
            XmlElement inputs = clientData.CreateElement("inputs");
            // The result is <data><inputs><input id value/>...</inputs></data>, and <data> is what
            // the provider receives.
            clientData.AppendChild(clientData.CreateElement("data")).AppendChild(inputs);
            foreach (string pair in stepAndInputs.Skip(1).SelectMany(s => s.Split('&')))
            {
                // "a=b=c" gives id "a" and value "b=c", and "x" gives an empty value. "1?" still
                // yields one input with an empty id, because splitting "" on '&' gives one empty
                // string.
                string[] idValue = pair.Split(new[] { '=' }, 2);
                XmlElement input = clientData.CreateElement("input");
                input.SetAttribute("id", idValue[0]);
                input.SetAttribute("value", idValue.Length > 1 ? idValue[1] : string.Empty);
                inputs.AppendChild(input);
            }

            // An unknown provider type throws KeyNotFoundException here.
            ServerIdentifyStepResult result = identifyProviders[providerType].ProcessClientData(clientData.DocumentElement, sessionID, stepAndInputs[0], providerType);
            if (result.ResultUser != null)
            {
                // The user is cached without expiry, replacing any user an earlier step stored for
                // this session.
                MemoryCache.Default.Set(sessionID, result.ResultUser, ObjectCache.InfiniteAbsoluteExpiration);
            }
            Console.WriteLine("step {0}: Success={1} NextStepIndex={2} Finished={3} User={4} ErrorCode={5} ErrorMessage={6}",
                stepAndInputs[0], result.Success, result.NextStepIndex, result.Finished,
                result.ResultUser == null ? null : result.ResultUser.UserCode, result.ErrorCode, result.ErrorMessage);
            // The remaining steps are not run after a failure.
            if (!result.Success)
            {
                return 1;
            }
        }
        return 0;
    }

    static object Create(XmlElement element)
    {
        // throwOnError makes an unknown class name throw. Outside the calling assembly and
        // mscorlib, the name must be assembly-qualified, and the type needs a public parameterless
        // constructor.
        return Activator.CreateInstance(Type.GetType(element.GetAttribute("class"), true));
    }
}
