/*
 * Drives a two-step certificate login through the CA identify provider. Step 1 sends a client
 * hello, and the test expects a Credential and next step "2". Step 2 sends
 * "Credential|deviceType|certID|issuer", which ESignServiceProxy.ServerAuth accepts only for a
 * hello it issued and has not yet consumed. ServerManager and ESignServiceProxy.Instance are
 * static, so the constructor resets the users and the ignored device types before each test.
 * Rebinding the same certificates each time leaves the bindings unchanged.
 */
using VALRELIO.Services.ESignature.Core.Client;
using VALRELIO.Services.Identification.Server.Identify;
using VALRELIO.Services.Identification.Server.Manager;
using VALRELIO.Services.Identification.Server.Provider.Identify;
using VALRELIO.Services.Identification.User;
using Xunit;

public class CertLoginTests
{
    readonly CertIdentifyProvider _provider = new CertIdentifyProvider();

    public CertLoginTests()
    {
        // The C-ALICE binding carries user code "Alice", while the table key is "alice". The first
        // test expects that entry to be found.
        ServerManager.Config.UserCodeCaseInsensitive = true;
        ServerManager.Users.Clear();
        ServerManager.Users["admin"] = new UserData { UserID = "0", UserCode = "admin", UserName = "Admin" };
        ServerManager.Users["alice"] = new UserData { UserID = "1", UserCode = "alice", UserName = "Alice" };
        // The admin certificate is given only by these three attributes; no binding maps it to
        // "admin".
        ServerManager.Providers.IdentifyProviderList["CA"] = new IdentifyProviderSetting
        {
            ConfigXmlNode = TestXml.Node("<provider adminCertID='ADM-1' adminCertDeviceType='ukey' adminCertIssuer='CN=Root CA'/>"),
        };
        ESignServiceProxy.Instance.BindCert("ukey", "C-ALICE", "CN=Root CA", 1, "Alice");
        // Binds a certificate to user code "gone", which has no entry in Users.
        ESignServiceProxy.Instance.BindCert("ukey", "C-GONE", "CN=Root CA", 9, "gone");
        // The admin certificate ID under another issuer is bound to alice. This lets the tests
        // tell an issuer mismatch (alice) from an admin match.
        ESignServiceProxy.Instance.BindCert("ukey", "ADM-1", "CN=Other CA", 1, "alice");
        // Cleared because the set lives on the shared instance, and a device type added by one
        // test would otherwise affect later tests.
        ESignServiceProxy.Instance.IssuerIgnoredDeviceTypes.Clear();
    }

    ServerIdentifyStepResult Step(string step, string id, string value)
    {
        // All steps use session "s" and provider type "CA".
        return _provider.ProcessClientData(TestXml.Inputs(id, value), "s", step, "CA");
    }

    ServerIdentifyStepResult Login(string deviceType, string certID, string issuer)
    {
        var hello = Step("1", "clientHello", "hello from the client");
        Assert.True(hello.Success);
        Assert.Equal("2", hello.NextStepIndex);
        // ServerAuth splits on '|' and needs exactly four fields, so a field that contains '|'
        // makes the answer malformed.
        return Step("2", "clientAuth", hello.Credential + "|" + deviceType + "|" + certID + "|" + issuer);
    }

    [Fact]
    public void BoundCertificateLogsItsUserIn()
    {
        var result = Login("ukey", "C-ALICE", "CN=Root CA");
        Assert.True(result.Success);
        Assert.True(result.Finished);
        Assert.Same(ServerManager.Users["alice"], result.ResultUser);
    }

    [Fact]
    public void AdminCertificateGivesAdminWhenItsIssuerMatchesOrIsIgnored()
    {
        // These values differ from the configured admin certificate only in case and are expected
        // to give admin. Each Login consumes its own hello, because ServerAuth removes it.
        Assert.Same(ServerManager.Users["admin"], Login("UKEY", "adm-1", "cn=root ca").ResultUser);
        Assert.Same(ServerManager.Users["alice"], Login("ukey", "ADM-1", "CN=Other CA").ResultUser);
        // After "ukey" is added, the same certificate with the wrong issuer is expected to give
        // admin rather than the bound user.
        ESignServiceProxy.Instance.IssuerIgnoredDeviceTypes.Add("ukey");
        Assert.Same(ServerManager.Users["admin"], Login("ukey", "ADM-1", "CN=Other CA").ResultUser);
    }

    [Fact]
    public void RefusalsCarryTheirMessages()
    {
        // Neither an unbound certificate nor the admin ID under an unknown, unbound issuer yields
        // a user, and both are expected to give this message.
        Assert.Equal("用户表中没有使用该证书的用户", Login("ukey", "C-NOBODY", "CN=Root CA").ErrorMessage);
        Assert.Equal("用户表中没有使用该证书的用户", Login("ukey", "ADM-1", "CN=Unknown CA").ErrorMessage);
        // The certificate is bound, but its user code "gone" is missing from Users, so the message
        // is expected to name that login name.
        Assert.Equal("用户表中没有当前登录名 gone 对应的用户。", Login("ukey", "C-GONE", "CN=Root CA").ErrorMessage);

        // This hello was never issued, so ServerAuth refuses it. The test expects the service's
        // error code to pass through, together with a non-empty message.
        var notIssued = Step("2", "clientauth", "never-issued|ukey|C-ALICE|CN=Root CA");
        Assert.False(notIssued.Success);
        Assert.Equal("ES_SERVERHELLO_UNKNOWN", notIssued.ErrorCode);
        Assert.False(string.IsNullOrEmpty(notIssued.ErrorMessage));

        // An empty input is expected to fail with that input's id as the error code.
        Assert.Equal("clienthello", Step("1", "clienthello", "").ErrorCode);
        Assert.Equal("clientauth", Step("2", "clientauth", "").ErrorCode);
    }
}
