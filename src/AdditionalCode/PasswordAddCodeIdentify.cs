/*
 * Password provider for the additional-code interface. Generate, validate and drop all throw
 * NotSupportedException, while the XML and image hooks return without doing anything, so callers
 * must not route code generation or checking through it.
 */
using System;
using System.Xml;
using VALRELIO.Services.Identification.Server.Identify;
using VALRELIO.Services.Identification.User;

namespace VALRELIO.Services.Identification.Server.Provider.AdditionalCode
{
    public class PasswordAddCodeIdentify : IAdditionalCodeProvider
    {
        public AddCodeObject GenerateAdditionalCode(IUserData user, string tag)
        {
            throw new NotSupportedException();
        }

        public bool ValidateAdditionalCode(AddCodeObject addCodeInfo)
        {
            throw new NotSupportedException();
        }

        public void DropAdditionalCode(string codeIndex)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Leaves the input node untouched, so no codeIndex or imageBase64 attributes are written
        /// for this provider.
        /// </summary>
        public void ProcessXmlNodeAndGenerateAdditionalCode(XmlNode tempAddCodeInputNode, IUserData user, string step, string sessionID, int langID, string clientTag)
        {

        }

        public void ProcessGetAddCodeImageStream(System.Web.HttpContext context)
        {
        }
    }
}
