// Stand-in for the identification server's provider contracts and request processor;
// the server itself is not available here.
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;
using VALRELIO.Services.Identification.Server.Manager;
using VALRELIO.Services.Identification.Token;
using VALRELIO.Services.Identification.User;

namespace VALRELIO.Services.Identification.Server.Identify
{
    public interface IServerProcessResult
    {
    }

    public class ServerIdentifyStepResult : IServerProcessResult
    {
        public bool Success { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string Credential { get; set; }
        public IUserData ResultUser { get; set; }
        public string NextStepIndex { get; set; }
        public bool Finished { get; set; }
        public string TicketString { get; set; }
    }

    public class AddCodeObject
    {
        public string CodeIndex { get; set; }
        public string AddCode { get; set; }
        public string ImageBase64 { get; set; }
    }

    public interface IIdentifyProvider
    {
        ServerIdentifyStepResult ProcessClientData(XmlNode clientData, string sessionID, string step, string providerType);
        void ProcessInputNodeSchema(XmlNode tempInputNode, string providerID, string step, string sessionID, int langID, string clientTag);
    }

    public interface IAdditionalCodeProvider
    {
        AddCodeObject GenerateAdditionalCode(IUserData user, string tag);
        bool ValidateAdditionalCode(AddCodeObject addCodeInfo);
        void DropAdditionalCode(string codeIndex);
        void ProcessXmlNodeAndGenerateAdditionalCode(XmlNode tempAddCodeInputNode, IUserData user, string step, string sessionID, int langID, string clientTag);
        void ProcessGetAddCodeImageStream(HttpContext context);
    }

    public interface ISSOProvider
    {
        IServerProcessResult ProcessCommonRequest(Dictionary<string, string> requestParameters);
        string TokenToSSOUrlParameters(string token);
        IServerProcessResult ProcessHttpRequest(HttpRequest request, HttpResponse response);
    }

    public static class RequestProcessor
    {
        /// <summary>
        /// Makes a new token with a new ticket for an identified user and keeps it among the active tokens.
        /// </summary>
        public static IUserToken MakeNewIdentifiedUserTicketStub(IUserData user, string masterTokenID)
        {
            UserToken token = new UserToken
            {
                UserID = user.UserID,
                UserCode = user.UserCode,
                UserName = user.UserName,
                DataSourceType = user.DataSourceType,
                MasterTokenID = masterTokenID,
                TicketString = Guid.NewGuid().ToString("N"),
            };
            foreach (KeyValuePair<string, string> kv in user.UserDetails)
            {
                token.UserDetails[kv.Key] = kv.Value;
            }
            ServerManager.ActiveTokens[token.TicketString] = token;
            return token;
        }
    }
}
