using System;
using System.Collections.Generic;
using System.Xml;
using System.Runtime.Caching;
using VALRELIO.Services.Identification.Server.Manager;
using VALRELIO.Services.Identification.IdException;
using VALRELIO.Services.Identification.Server.Identify;
using VALRELIO.Services.Identification.Token;
using VALRELIO.Services.Identification.User;

namespace VALRELIO.Services.Identification.Server.Provider.Identify
{
    /// <summary>
    /// 密码身份提供程序，需要2步，第一步提交用户名/密码，第二步提交身份证号，最终从缓存返回用户信息
    /// </summary>
    public class PasswordIdentifyProvider : IIdentifyProvider
    {
        private bool? _userCodeCaseInsensitive = null;
        public bool UserCodeCaseInsensitive
        {
            get
            {
                if (_userCodeCaseInsensitive.HasValue)
                {
                    return _userCodeCaseInsensitive.Value;
                }
                return ServerManager.Config.UserCodeCaseInsensitive;

            }

        }

        IUserData _getUserDataFromCache(string sessionID)
        {
            object cachedData = MemoryCache.Default.Get(sessionID);
            if (cachedData != null && cachedData is IUserData)
            {
                return cachedData as IUserData;
            }
            return null;
        }

        /// <summary>
        /// 处理客户端提交过来的标识信息。
        /// </summary>
        /// <param name="clientData">表示客户端身份提供程序的每一步提交过来的数据(即客户端身份提供程序生成的DOM)。</param>
        /// <param name="sessionID">服务器产生的会话ID</param>
        /// <param name="step">该步骤的代码，这是服务器身份提供程序定义的。</param>
        /// <returns>身份一步验证的结果。</returns>
        public VALRELIO.Services.Identification.Server.Identify.ServerIdentifyStepResult ProcessClientData(XmlNode clientData, string sessionID, string step, string providerType)
        {
            var result = new ServerIdentifyStepResult();

            //身份第一步判断，一般是客户接入，返回用户编码等数据
            if (step == "1")
            {
                string userName = string.Empty;
                string password = string.Empty;
                XmlNode inputNode = clientData.SelectSingleNode("inputs");
                XmlNode configNode = ServerManager.Providers.IdentifyProviderList[providerType].ConfigXmlNode;
                string userNameField = string.Empty;
                string passwrodField = string.Empty;
                if (configNode != null)
                {
                    userNameField = configNode.Attributes["passwordFieldInUserDetail"].Value;
                    passwrodField = configNode.Attributes["encoderName"].Value;
                }

                if (inputNode != null)
                {
                    foreach (XmlNode cnode in inputNode.ChildNodes)
                    {
                        if (cnode.NodeType == XmlNodeType.Element)
                        {
                            if (cnode.Attributes["id"].Value == "username")
                            {
                                userName = this.UserCodeCaseInsensitive ? cnode.Attributes["value"].Value.ToLower() : cnode.Attributes["value"].Value;
                            }
                            else if (cnode.Attributes["id"].Value == "password")
                            {
                                password = cnode.Attributes["value"].Value;
                            }
                        }
                    }
                }

                object user = ServerManager.Users[userName];

                if (user == null)
                {
                    result.Success = false;
                    result.ErrorCode = userName;
                    result.ErrorMessage = Res.Str["res_UidError"];
                }
                else
                {
                    string intPwd = ((Dictionary<string, string>)(user as IUserData).UserDetails)[userNameField];
                    string pwd = ServerManager.Providers.PasswordEncoderList[passwrodField].EncodePassword(password, user as IUserData, "");

                    if (string.Compare(pwd, intPwd, true) == 0)
                    {
                        result.Credential = userName;
                        result.ResultUser = user as IUserData;
                        result.Success = true;
                        result.NextStepIndex = "2";
                    }
                    else
                    {
                        result.ErrorMessage = Res.Str["res_PwdError"];
                        result.Success = false;
                    }
                }
            }
            else if (step == "2")
            {
                string username = string.Empty;
                string strIdentityCode = string.Empty;
                XmlNode inputNode = clientData.SelectSingleNode("inputs");
                if (inputNode != null)
                {
                    foreach (XmlNode cnode in inputNode.ChildNodes)
                    {
                        if (cnode.NodeType == XmlNodeType.Element)
                        {
                            if (cnode.Attributes["id"].Value == "username" || cnode.Attributes["id"].Value == "IDCard")
                            {
                                if (cnode.Attributes["value"] == null) { break; }
                                username = cnode.Attributes["value"].Value;
                                break;
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(sessionID))
                    {
                        IUserData cachedUser = _getUserDataFromCache(sessionID);
                        if (cachedUser != null)
                        {
                            var cachedDetails = cachedUser.UserDetails as Dictionary<string, string>;
                            if (cachedDetails != null && cachedDetails.ContainsKey("UserIDCardNo"))
                            {
                                strIdentityCode = cachedDetails["UserIDCardNo"];
                            }
                        }
                    }
                }

                if (username.Length >= 15)
                {
                    result.Success = false;
                    result.Finished = false;
                    if (!string.IsNullOrEmpty(sessionID))
                    {
                        result.ResultUser = _getUserDataFromCache(sessionID);
                        if (result.ResultUser != null)
                        {
                            if (!string.IsNullOrEmpty(strIdentityCode) && string.Equals(username, strIdentityCode, StringComparison.OrdinalIgnoreCase))
                            {
                                result.Success = true;
                                result.NextStepIndex = "afterFinishAllStep";
                            }
                            else
                            {
                                result.ResultUser = null;
                                result.ErrorCode = "PasswordIdentifyProvider,ProcessClientData,step=2";
                                result.ErrorMessage = "身份证号不正确";
                            }
                        }
                        else
                        {
                            result.ErrorCode = "PasswordIdentifyProvider,ProcessClientData,afterFinishAllStep";
                            result.ErrorMessage = "未能从缓存加载用户信息";
                        }
                    }
                    else
                    {
                        result.ErrorCode = "PasswordIdentifyProvider,ProcessClientData,afterFinishAllStep";
                        result.ErrorMessage = "sessionID 不应为空";
                    }
                }
                else
                {
                    result.Success = false;
                    result.Finished = false;
                    result.ErrorCode = "PasswordIdentifyProvider,ProcessClientData,step=2";
                    result.ErrorMessage = "身份证号不正确";
                }
            }
            else if (step == "afterFinishAllStep")
            {
                result.Success = false;
                result.Finished = false;
                if (!string.IsNullOrEmpty(sessionID))
                {
                    result.ResultUser = _getUserDataFromCache(sessionID);
                    if (result.ResultUser != null)
                    {
                        result.Success = true;
                        result.Finished = true;
                    }
                    else
                    {
                        result.ErrorCode = "PasswordIdentifyProvider,ProcessClientData,afterFinishAllStep";
                        result.ErrorMessage = "未能从缓存加载用户信息";
                    }
                }
                else
                {
                    result.ErrorCode = "PasswordIdentifyProvider,ProcessClientData,afterFinishAllStep";
                    result.ErrorMessage = "sessionID 不应为空";
                }
            }

            return result;
        }

        public void ProcessInputNodeSchema(System.Xml.XmlNode tempInputNode, string providerID, string step, string sessionID, int langID, string clientTag)
        {
            //什么都不用做
        }
    }
}
