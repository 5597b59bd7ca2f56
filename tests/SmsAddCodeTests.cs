/*
 * Checks that an SMS code passes validation only with the exact code issued under its index. A new
 * object carrying the same CodeIndex and AddCode passes, while "00000" or an empty code under that
 * index fails.
 */
using VALRELIO.Services.Identification.Server.Identify;
using VALRELIO.Services.Identification.Server.Provider.AdditionalCode;
using Xunit;

public class SmsAddCodeTests
{
    [Fact]
    public void OnlyTheCodeThatWasGivenIsAccepted()
    {
        var provider = new SMSAddCodeIdentify();
        AddCodeObject given = provider.GenerateAdditionalCode(null, "web");
        Assert.True(provider.ValidateAdditionalCode(new AddCodeObject { CodeIndex = given.CodeIndex, AddCode = given.AddCode }));
        Assert.False(provider.ValidateAdditionalCode(new AddCodeObject { CodeIndex = given.CodeIndex, AddCode = "00000" }));
        Assert.False(provider.ValidateAdditionalCode(new AddCodeObject { CodeIndex = given.CodeIndex, AddCode = "" }));
    }
}
