/*
 * Drives the password identify provider through its steps against shared static server state. The
 * constructor gives alice an MD5 hash in her user details and registers an md5 encoder and a
 * Password provider that reads that detail field. Step "1" checks the name and password and leads
 * to step "2". Step "2" compares an ID card number with the user cached in MemoryCache.Default
 * under the session id, and "afterFinishAllStep" finishes the login. The assembly attribute turns
 * off parallel runs because every test class mutates ServerManager.
 */
using System.Runtime.Caching;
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
        // Set explicitly because other test classes switch it on, and the static value carries
        // over between tests.
        ServerManager.Config.UserCodeCaseInsensitive = false;
        ServerManager.Users.Clear();
        var alice = new UserData { UserID = "1", UserCode = "alice", UserName = "Alice" };
        alice.UserDetails["F_PWD_MD5"] = "5eb65d433a752f20d1da4eb86c784c8a"; // MD5 of "secret"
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
        // "Secret" differs from "secret" only in case, yet its MD5 differs, so the password is
        // refused.
        Assert.Equal("密码错误", wrong.ErrorMessage);
    }

    [Fact]
    public void Step1RefusesAnUnknownUser()
    {
        var result = Step1("nobody", "secret");
        Assert.False(result.Success);
        // The refused user name comes back as the ErrorCode.
        Assert.Equal("nobody", result.ErrorCode);
        Assert.Equal("用户名不存在", result.ErrorMessage);
    }

    static ServerIdentifyStepResult Step(string step, string sessionID, params string[] inputs)
    {
        return new PasswordIdentifyProvider().ProcessClientData(TestXml.Inputs(inputs), sessionID, step, "Password");
    }

    [Fact]
    public void Step2ChecksTheIDCardNumberOfTheCachedUser()
    {
        var user = new UserData { UserID = "1", UserCode = "alice", UserName = "Alice" };
        user.UserDetails["UserIDCardNo"] = "11010119900307123X";
        // Step "2" reads its user from the cache by session id, so one is placed there with no
        // expiry.
        MemoryCache.Default.Set("session-2", user, ObjectCache.InfiniteAbsoluteExpiration);

        // A lowercase x is accepted against the stored uppercase X.
        var right = Step("2", "session-2", "IDCard", "11010119900307123x");
        Assert.True(right.Success);
        Assert.Equal("afterFinishAllStep", right.NextStepIndex);
        Assert.Same(user, right.ResultUser);

        // The number arrives under the id "username" and differs from the stored one; the refusal
        // also leaves ResultUser null.
        var other = Step("2", "session-2", "username", "110101199003070000");
        Assert.False(other.Success);
        Assert.Null(other.ResultUser);
        Assert.Equal("身份证号不正确", other.ErrorMessage);

        Assert.Equal("身份证号不正确", Step("2", "session-2", "IDCard", "12345").ErrorMessage);
        // An unknown session id gets the cache-miss message.
        Assert.Equal("未能从缓存加载用户信息", Step("2", "no-such-session", "IDCard", "11010119900307123X").ErrorMessage);

        // The final step takes no inputs and returns the cached user with Finished set.
        var finish = Step("afterFinishAllStep", "session-2");
        Assert.True(finish.Success);
        Assert.True(finish.Finished);
        Assert.Same(user, finish.ResultUser);
    }

    [Fact]
    public void StepsAfterTheFirstNeedASessionID()
    {
        // An empty session id is refused at step "2" and at the final step alike.
        Assert.Equal("sessionID 不应为空", Step("2", "", "IDCard", "11010119900307123X").ErrorMessage);
        Assert.Equal("sessionID 不应为空", Step("afterFinishAllStep", "").ErrorMessage);
    }
}
