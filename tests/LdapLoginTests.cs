/*
 * Starts a private slapd instance loaded from the test LDIF and checks LDAP logins against it. All
 * tests in the class share one server through a class fixture. Each test's constructor resets the
 * static user table to a single alice entry with case-insensitive user codes. Login registers the
 * LDAP provider setting with the fixture's port before every call. A custom collection orderer
 * moves this class's collection after all the others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VALRELIO.Services.Identification.Server.Identify;
using VALRELIO.Services.Identification.Server.Manager;
using VALRELIO.Services.Identification.Server.Provider.Identify;
using VALRELIO.Services.Identification.User;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("LdapLast", "Tests")]

/// <summary>
/// Runs the LDAP logins last. When System.DirectoryServices closes a bound connection under Mono, its reader thread
/// may die of an ObjectDisposedException, and that unhandled exception disposes MemoryCache.Default for the tests after it.
/// </summary>
public class LdapLast : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
    {
        // OrderBy on a bool puts false before true and keeps the original order within each group,
        // so only collections named after LdapLoginTests move to the end.
        return testCollections.OrderBy(collection => collection.DisplayName.EndsWith(nameof(LdapLoginTests)));
    }
}

/// <summary>
/// Debian's slapd on a free loopback port, loaded from ldap/slapd.conf and ldap/users.ldif.
/// </summary>
public sealed class Slapd : IDisposable
{
    /// <summary>
    /// A fresh GUID folder per fixture keeps the database and pid file apart from any other run.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "slapd-" + Guid.NewGuid().ToString("N"));
    readonly int _pid;
    public readonly int Port;

    public Slapd()
    {
        Directory.CreateDirectory(_folder);
        string conf = Path.Combine(_folder, "slapd.conf");
        // The template's DBDIR placeholder is pointed at the temp folder, which is where the pid
        // file below is looked for.
        File.WriteAllText(conf, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ldap", "slapd.conf")).Replace("DBDIR", _folder));
        // slapadd fills the database from users.ldif before the daemon starts, and Run throws on a
        // nonzero exit code.
        Run("/usr/sbin/slapadd", "-f " + conf + " -l " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ldap", "users.ldif"));
        // Binding port 0 lets the OS pick a free loopback port, and the listener is stopped so
        // slapd can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Run("/usr/sbin/slapd", "-f " + conf + " -h ldap://127.0.0.1:" + Port + "/");
        string pidFile = Path.Combine(_folder, "slapd.pid");
        // Polls up to 100 times at 100 ms, about 10 seconds; if the file never appears,
        // ReadAllText throws FileNotFoundException.
        for (int i = 0; i < 100 && !File.Exists(pidFile); i++)
        {
            Thread.Sleep(100);
        }
        // Run has already waited for the launched slapd to exit, so the running daemon is found
        // only through this pid.
        _pid = int.Parse(File.ReadAllText(pidFile).Trim());
    }

    static void Run(string file, string arguments)
    {
        using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
        {
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(file + " exited with " + process.ExitCode);
            }
        }
    }

    public void Dispose()
    {
        Process.GetProcessById(_pid).Kill();
        Directory.Delete(_folder, true);
    }
}

public class LdapLoginTests : IClassFixture<Slapd>
{
    readonly Slapd _slapd;

    public LdapLoginTests(Slapd slapd)
    {
        _slapd = slapd;
        // ServerManager.Users is static and shared with other test classes, so it is rebuilt for
        // every test.
        ServerManager.Users.Clear();
        ServerManager.Users["alice"] = new UserData { UserID = "1", UserCode = "alice", UserName = "Alice" };
        // Case-insensitive codes let the login name "Alice" resolve to the "alice" key.
        ServerManager.Config.UserCodeCaseInsensitive = true;
    }

    ServerIdentifyStepResult Login(string serverType, string userName, string password)
    {
        // Re-registered on every call so each login can choose its ServerType.
        ServerManager.Providers.IdentifyProviderList["LDAP"] = new IdentifyProviderSetting
        {
            ConfigXmlNode = TestXml.Node("<provider ServerType='" + serverType + "' Host='127.0.0.1:" + _slapd.Port
                + "' Domain='dc=example,dc=com' UserNameProperty='uid' UserObjectClass='inetOrgPerson'/>"),
        };
        return new LDAPIdentifyProvider().ProcessClientData(TestXml.Inputs("username", userName, "password", password), "s", "1", "LDAP");
    }

    [Fact]
    public void RightPasswordGivesTheUserFromTheUsersTable()
    {
        var result = Login("OpenLDAP", "Alice", "alice-pwd");
        Assert.True(result.Success, result.ErrorMessage);
        Assert.True(result.Finished);
        // Same, not Equal: the result is the table's own UserData object.
        Assert.Same(ServerManager.Users["alice"], result.ResultUser);
    }

    [Fact]
    public void RefusalsCarryTheirMessages()
    {
        var wrong = Login("OpenLDAP", "Alice", "wrong");
        Assert.False(wrong.Success);
        Assert.Equal("Invalid Credentials", wrong.ErrorMessage);
        // The cases are an account missing from the directory, an empty password, a directory
        // account (ghost) with no row in the user table, and an unsupported server type.
        Assert.Equal("帐号不存在", Login("OpenLDAP", "nobody", "x").ErrorMessage);
        Assert.Equal("密码不能为空", Login("OpenLDAP", "Alice", "").ErrorMessage);
        Assert.Equal("用户表中没有当前登录名 ghost 对应的用户。", Login("OpenLDAP", "ghost", "ghost-pwd").ErrorMessage);
        Assert.StartsWith("不支持的LDAP服务类型", Login("Other", "Alice", "alice-pwd").ErrorMessage);
    }
}
