/*
 * SMS additional-code provider that answers with constant values and keeps no state. Drop throws
 * NotSupportedException, and the XML and image hooks do nothing.
 */
using System;
using System.Xml;

using VALRELIO.Services.Identification.Server.Identify;
using VALRELIO.Services.Identification.User;

namespace VALRELIO.Services.Identification.Server.Provider.AdditionalCode
{
    /// <summary>
    /// 短信验证码身份识别
    /// </summary>
    public class SMSAddCodeIdentify : IAdditionalCodeProvider
    {
        public AddCodeObject GenerateAdditionalCode(IUserData user, string tag)
        {
            AddCodeObject result = new AddCodeObject();
            result.AddCode = "11111";
            result.CodeIndex = "22222222";
            return result;
        }

        public bool ValidateAdditionalCode(AddCodeObject addCodeInfo)
        {
            // Validation calls GenerateAdditionalCode only to read its constant code, so the
            // result depends only on AddCode equalling "11111". CodeIndex and the user are not
            // consulted.
            return addCodeInfo.AddCode == GenerateAdditionalCode(null, null).AddCode;
        }

        public void DropAdditionalCode(string codeIndex)
        {
            throw new NotSupportedException();
        }

        public void ProcessXmlNodeAndGenerateAdditionalCode(XmlNode tempAddCodeInputNode, IUserData user, string step, string sessionID, int langID, string clientTag)
        {

        }

        public void ProcessGetAddCodeImageStream(System.Web.HttpContext context)
        {
        }
    }
}
