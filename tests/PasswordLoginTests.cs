using VALRELIO.Services.Identification.Server.Identify;
using VALRELIO.Services.Identification.Server.Manager;
using VALRELIO.Services.Identification.Server.Provider.Identify;
using VALRELIO.Services.Identification.Server.Provider.PasswordEncoder;
using VALRELIO.Services.Identification.User;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PasswordLoginTests
{
    public PasswordLoginTests()
    {
        ServerManager.Config.UserCodeCaseInsensitive = false;
        ServerManager.Users.Clear();
        var alice = new UserData { UserID = "1", UserCode = "alice", UserName = "Alice" };
        alice.UserDetails["F_PWD_MD5"] = "5ebe2294ecd0e0f08eab7690d2a6ee69"; // MD5 of "secret"
        ServerManager.Users["alice"] = alice;
        ServerManager.Providers.PasswordEncoderList["md5"] = new Md5Encoder();
        ServerManager.Providers.IdentifyProviderList["Password"] = new IdentifyProviderSetting
        {
            ConfigXmlNode = TestXml.Node("<provider passwordFieldInUserDetail='F_PWD_MD5' encoderName='md5'/>"),
        };
    }

    static ServerIdentifyStepResult Step1(string userName, string password)
    {
        return new PasswordIdentifyProvider().ProcessClientData(TestXml.Inputs("username", userName, "password", password), "s1", "1", "Password");
    }

    [Fact]
    public void Step1AcceptsTheRightPasswordAndRefusesAWrongOne()
    {
        var right = Step1("alice", "secret");
        Assert.True(right.Success);
        Assert.Equal("2", right.NextStepIndex);
        Assert.Same(ServerManager.Users["alice"], right.ResultUser);

        var wrong = Step1("alice", "Secret");
        Assert.False(wrong.Success);
        Assert.Equal("密码错误", wrong.ErrorMessage);
    }
}
