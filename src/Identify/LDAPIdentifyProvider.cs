/*
 * Authenticates a login against the directory server configured for the provider, then maps the
 * login name to a user already held in the server's user table. ProcessClientData collects the
 * username and password inputs from the client XML and passes them, with the provider's config
 * node, to LDAPHelper. It succeeds only when both the directory check and the table lookup pass.
 */
using System;
using System.Linq;
using System.Xml;

using VALRELIO.Services.Identification.User;
using VALRELIO.Services.Identification.Server.Identify;
using VALRELIO.Services.Identification.IdException;
using VALRELIO.Services.Identification.Server.Manager;

namespace VALRELIO.Services.Identification.Server.Provider.Identify
{
    /// <summary>
    /// LDAP 身份验证
    /// </summary>
    public class LDAPIdentifyProvider : IIdentifyProvider
    {
        public ServerIdentifyStepResult ProcessClientData(XmlNode clientData, string sessionID, string step, string providerType)
        {
            ServerIdentifyStepResult result = new ServerIdentifyStepResult();

            string userName = string.Empty;
            string password = string.Empty;

            XmlNode inputsNode = clientData.SelectSingleNode("inputs");
            if (inputsNode != null)
            {
                foreach (XmlNode inputNode in inputsNode.ChildNodes)
                {
                    if (inputNode.NodeType == XmlNodeType.Element)
                    {
                        // Every element child must carry id and value attributes, or reading them
                        // throws. Elements with other ids are ignored, and when an id repeats, the
                        // last value wins.
                        if (inputNode.Attributes["id"].Value == "username")
                        {
                            userName = inputNode.Attributes["value"].Value;
                        }
                        else if (inputNode.Attributes["id"].Value == "password")
                        {
                            password = inputNode.Attributes["value"].Value;
                        }
                    }
                }
            }

            XmlNode config = ServerManager.Providers.IdentifyProviderList[providerType].ConfigXmlNode;

            string messages = string.Empty;
            if (LDAPHelper.Instance.VerifyUser(config, userName, password, out messages))
            {
                result.Success = true;
                // Lower-cases the login name to match case-insensitive user-table keys, so the
                // name accepted by the directory can find its table entry.
                if (ServerManager.Config.UserCodeCaseInsensitive)
                {
                    userName = userName.ToLower();
                }
                if (ServerManager.Users.Contains(userName))
                {
                    result.ResultUser = ServerManager.Users[userName] as IUserData;
                    result.Finished = true;
                }
                else
                {
                    // A directory success with no matching table entry is turned back into a
                    // failure, and Finished stays unset.
                    result.Success = false;
                    result.ErrorMessage = string.Format("用户表中没有当前登录名 {0} 对应的用户。", userName);
                }
            }
            else
            {
                // On failure, messages holds the helper's error text, such as the exception
                // message from a failed bind.
                result.ErrorMessage = messages;
                result.Success = false; 
            }

            return result;
        }




        // ------------------------------------
        // 具体认证流程相关方法
        // ------------------------------------

        public void ProcessInputNodeSchema(XmlNode tempInputNode, string providerID, string step, string sessionID, int langID, string clientTag)
        {
        }
    }
}
