/*
 * Tests the two SSO providers with hand-built System.Web requests. The internal-token tests put a
 * token into ServerManager.ActiveTokens, turn it into an ssoParam query, and check that it logs in
 * once under a new ticket. The WindowsAuth tests configure domain CORP and log in through either a
 * cookie encrypted by the provider's private method or a principal on HttpContext.Current. One
 * test runs the provider inside an ASP.NET application host to read its redirect.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using VALRELIO.Services.Identification.IdException;
using VALRELIO.Services.Identification.Server.Identify;
using VALRELIO.Services.Identification.Server.Manager;
using VALRELIO.Services.Identification.Server.Provider.SSO;
using VALRELIO.Services.Identification.Token;
using VALRELIO.Services.Identification.User;
using Xunit;

public class InternalTokenSsoTests
{
    readonly InternalTokenSSOProvider _provider = new InternalTokenSSOProvider();

    /// <summary>A request whose query the browser sent as it is, so that "+" arrives as a space.</summary>
    ServerIdentifyStepResult Request(string query)
    {
        // The query goes both into the URL and, raw, into the third argument, which HttpRequest
        // parses into its QueryString.
        return (ServerIdentifyStepResult)_provider.ProcessHttpRequest(
            new HttpRequest("", "http://localhost/sso?" + query, query), new HttpResponse(new StringWriter()));
    }

    [Fact]
    public void SsoParameterLogsTheTokensUserInOnce()
    {
        var token = new UserToken { UserID = "1", UserCode = "alice", UserName = "Alice", MasterTokenID = "master-1" };
        ServerManager.ActiveTokens["token-1"] = token;
        string parameters = _provider.TokenToSSOUrlParameters("token-1");
        Assert.StartsWith("ssoParam=", parameters);

        var result = Request(parameters);
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Same(token, result.ResultUser);
        // TicketString is a new key in ActiveTokens, and its token copies the user code and master
        // token id of the original.
        var ticket = (IUserToken)ServerManager.ActiveTokens[result.TicketString];
        Assert.Equal("alice", ticket.UserCode);
        Assert.Equal("master-1", ticket.MasterTokenID);

        // Replaying the same parameters is refused, so each ssoParam logs in only once.
        Assert.Equal("SSO 凭证已失效", Request(parameters).ErrorMessage);
    }

    [Fact]
    public void MissingUnknownOrUnreadableParametersAreRefused()
    {
        // An unknown token gives an empty string rather than an exception.
        Assert.Equal(string.Empty, _provider.TokenToSSOUrlParameters("no-such-token"));
        Assert.Equal("未提供 SSO 凭证", Request("other=1").ErrorMessage);
        // Only the prefix is checked, since the rest of the message comes from the parse failure.
        Assert.StartsWith("无法解析 SSO 凭证:", Request("ssoParam=bm90IHJzYQ==").ErrorMessage);
    }
}

public class WindowsAuthSsoTests
{
    readonly WindowsAuthSSOProvider _provider = new WindowsAuthSSOProvider();

    public WindowsAuthSsoTests()
    {
        // Case-insensitive codes let "corp\\Alice" and "CORP\\alice" both resolve to the "alice"
        // entry.
        ServerManager.Config.UserCodeCaseInsensitive = true;
        ServerManager.Users.Clear();
        ServerManager.Users["alice"] = new UserData { UserID = "1", UserCode = "alice", UserName = "Alice" };
        // Each test starts unforced; tests that need forcing call Configure(true) themselves.
        WindowsAuth.Configure(false);
    }

    /// <summary>The cookie that the server's Windows/WindowsAuth.aspx page sets, made with the provider's own key.</summary>
    string Cookie(DateTime time, string domainAndUser)
    {
        // The cookie is encrypted with the provider's own private method, so the provider can read
        // it back.
        MethodInfo encrypt = typeof(WindowsAuthSSOProvider).GetMethod("_encryptString", BindingFlags.NonPublic | BindingFlags.Instance);
        // The plaintext is "app", the time and the domain user joined by backslashes; ToString
        // uses the current culture.
        return (string)encrypt.Invoke(_provider, new object[] { "app\\" + time.ToString() + "\\" + domainAndUser });
    }

    ServerIdentifyStepResult Request(string query, string windowsUser, string cookie = null)
    {
        HttpContext.Current = null; // a cookie made under another request's context finds no web configuration
        var request = new HttpRequest("", "http://localhost/sso?" + query, query);
        if (cookie != null)
        {
            request.Cookies.Add(new HttpCookie("VALRELIO_Identification_WinAuth", cookie));
        }
        var response = new HttpResponse(new StringWriter());
        HttpContext.Current = new HttpContext(request, response)
        {
            User = new GenericPrincipal(new GenericIdentity(windowsUser, windowsUser == "" ? "" : "Negotiate"), new string[0]),
        };
        return (ServerIdentifyStepResult)_provider.ProcessHttpRequest(request, response);
    }

    [Fact]
    public void CookieFromTheWindowsAuthPageGivesItsUser()
    {
        var result = Request("WindowsAuthSso=success", "", Cookie(DateTime.Now, "corp\\Alice"));
        Assert.True(result.Success);
        // The cookie said "Alice", but the credential is the table's code "alice".
        Assert.Equal("alice", result.Credential);
        Assert.Same(ServerManager.Users["alice"], result.ResultUser);

        // A cookie made 11 seconds earlier is rejected with an exception rather than a failed
        // result.
        Assert.Throws<IdServerException>(() => Request("WindowsAuthSso=success", "", Cookie(DateTime.Now.AddSeconds(-11), "CORP\\alice")));
    }

    [Fact]
    public void AuthenticatedWindowsUserOfTheDomainIsLoggedIn()
    {
        Assert.Same(ServerManager.Users["alice"], Request("", "CORP\\alice").ResultUser);
        // A user from a domain other than CORP gets null, meaning the provider declines instead of
        // failing.
        Assert.Null(Request("", "OTHER\\alice"));
        Assert.Equal("用户表中没有当前登录名 bob 对应的用户。", Request("", "CORP\\bob").ErrorMessage);
    }

    [Fact]
    public void FailureFromTheWindowsAuthPageIsAnErrorOnlyWhenForced()
    {
        Assert.Null(Request("WindowsAuthSso=fail", ""));
        WindowsAuth.Configure(true);
        Assert.Equal("当前用户未登录到域，无法登录平台。", Request("WindowsAuthSso=fail", "").ErrorMessage);
    }

    [Fact]
    public void UnauthenticatedRequestIsRedirectedToTheWindowsAuthPageWhenForced()
    {
        // The application host loads WindowsAuth in a new AppDomain rooted at this folder, so the
        // test assemblies are copied into its bin.
        string folder = Path.Combine(Path.GetTempPath(), "aspnet-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "bin"));
        foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
        {
            File.Copy(file, Path.Combine(folder, "bin", Path.GetFileName(file)));
        }
        // WindowsAuth derives from MarshalByRefObject, so the host hands back a proxy and Redirect
        // runs in the hosted domain.
        var host = (WindowsAuth)ApplicationHost.CreateApplicationHost(typeof(WindowsAuth), "/", folder);
        // The redirect keeps the original query and adds the encoded return path of the page.
        Assert.Equal("302 /Windows/WindowsAuth.aspx?a=1&winAuthReturnUrl=%2flogin.aspx", host.Redirect("login.aspx", "a=1"));
        Directory.Delete(folder, true);
    }
}

/// <summary>The WindowsAuth SSO provider's settings, and a request run inside ASP.NET's own hosting.</summary>
public class WindowsAuth : MarshalByRefObject
{
    public static void Configure(bool force)
    {
        // Replaces the whole setting on every call.
        ServerManager.Providers.SSOProviderList["WindowsAuth"] = new SSOProviderSetting { DomainName = "CORP", Enable = true, IsForceWindowAuth = force };
    }

    public string Redirect(string page, string query)
    {
        // Statics are per AppDomain, so the hosted domain needs its own configuration.
        Configure(true);
        var context = new HttpContext(new SimpleWorkerRequest(page, query, new StringWriter()));
        HttpContext.Current = context;
        context.User = new GenericPrincipal(new GenericIdentity(""), new string[0]);
        try
        {
            new WindowsAuthSSOProvider().ProcessHttpRequest(context.Request, context.Response);
        }
        catch (ThreadAbortException)
        {
            // If the provider ends the response by aborting the thread, ResetAbort cancels the
            // abort so the status and location can still be returned.
            Thread.ResetAbort();
        }
        return context.Response.StatusCode + " " + context.Response.RedirectLocation;
    }
}
