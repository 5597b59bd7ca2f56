/*
 * Identifies a user in up to three calls to ProcessClientData, picked by the step code. Step "1"
 * finds the user in ServerManager.Users, encodes the submitted password with the configured
 * encoder and compares it with a stored user detail. Step "2" compares an ID card number from the
 * client with the "UserIDCardNo" detail of the IUserData cached in MemoryCache under the session
 * ID. Step "afterFinishAllStep" then finishes by returning that cached user. This class only reads
 * that cache, so steps after the first succeed only when an IUserData is already stored under the
 * session ID.
 */
using System;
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
        /// <summary>
        /// Optional per-instance override; while null, UserCodeCaseInsensitive falls back to the
        /// server-wide setting.
        /// </summary>
        private bool? _userCodeCaseInsensitive = null;
        /// <summary>
        /// Decides whether the submitted user name is lower-cased in step 1.
        /// </summary>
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

        /// <summary>
        /// Shared lookup for steps 2 and "afterFinishAllStep": returns the MemoryCache.Default
        /// entry for the session ID only if it implements IUserData, otherwise null.
        /// </summary>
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
        public ServerIdentifyStepResult ProcessClientData(XmlNode clientData, string sessionID, string step, string providerType)
        {
            var result = new ServerIdentifyStepResult();

            //身份第一步判断，一般是客户接入，返回用户编码等数据
            if (step == "1")
            {
                string userName = string.Empty;
                string password = string.Empty;
                XmlNode inputNode = clientData.SelectSingleNode("inputs");
                // The provider's config names the UserDetails key that holds the stored password
                // and the encoder used to compare against it.
                XmlNode configNode = ServerManager.Providers.IdentifyProviderList[providerType].ConfigXmlNode;
                string passwordField = string.Empty;
                string encoderName = string.Empty;
                if (configNode != null)
                {
                    // When a config node exists it has to carry both attributes; with no node both
                    // names stay empty.
                    passwordField = configNode.Attributes["passwordFieldInUserDetail"].Value;
                    encoderName = configNode.Attributes["encoderName"].Value;
                }

                if (inputNode != null)
                {
                    foreach (XmlNode cnode in inputNode.ChildNodes)
                    {
                        if (cnode.NodeType == XmlNodeType.Element)
                        {
                            // Unlike the certificate provider, the id match here is
                            // case-sensitive; the user name is lower-cased only when
                            // UserCodeCaseInsensitive is true, so "Alice" becomes "alice".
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

                // The as cast makes an entry that is not IUserData look the same as a missing
                // user.
                IUserData user = ServerManager.Users[userName] as IUserData;

                if (user == null)
                {
                    result.Success = false;
                    // The error code carries the submitted user name.
                    result.ErrorCode = userName;
                    result.ErrorMessage = Res.Str["res_UidError"];
                }
                else
                {
                    string storedPassword = user.UserDetails[passwordField];
                    // The submitted password is encoded for this user with an empty third
                    // argument, so the result can be compared with the stored form.
                    string encodedPassword = ServerManager.Providers.PasswordEncoderList[encoderName].EncodePassword(password, user, "");

                    // The comparison ignores case, so an encoded "AB12" matches a stored "ab12".
                    if (string.Compare(encodedPassword, storedPassword, true) == 0)
                    {
                        // The credential is the user name as looked up, possibly lower-cased, and
                        // step "2" comes next.
                        result.Credential = userName;
                        result.ResultUser = user;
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
                string idCardNo = string.Empty;
                string cachedIdCardNo = string.Empty;
                XmlNode inputNode = clientData.SelectSingleNode("inputs");
                if (inputNode != null)
                {
                    foreach (XmlNode cnode in inputNode.ChildNodes)
                    {
                        if (cnode.NodeType == XmlNodeType.Element)
                        {
                            // Either id "username" or "IDCard" carries the ID card number; the
                            // first such element ends the loop even when it has no value, leaving
                            // the number empty.
                            if (cnode.Attributes["id"].Value == "username" || cnode.Attributes["id"].Value == "IDCard")
                            {
                                if (cnode.Attributes["value"] == null) { break; }
                                idCardNo = cnode.Attributes["value"].Value;
                                break;
                            }
                        }
                    }

                    // The cached number is read only when an inputs node was present; otherwise it
                    // stays empty and no match is possible.
                    if (!string.IsNullOrEmpty(sessionID))
                    {
                        IUserData cachedUser = _getUserDataFromCache(sessionID);
                        if (cachedUser != null)
                        {
                            var cachedDetails = cachedUser.UserDetails;
                            if (cachedDetails != null && cachedDetails.ContainsKey("UserIDCardNo"))
                            {
                                cachedIdCardNo = cachedDetails["UserIDCardNo"];
                            }
                        }
                    }
                }

                // Numbers shorter than 15 characters are refused without touching the cache; a
                // 14-character value goes straight to the else branch.
                if (idCardNo.Length >= 15)
                {
                    // Failure by default; only a matching number below turns Success on.
                    result.Success = false;
                    result.Finished = false;
                    if (!string.IsNullOrEmpty(sessionID))
                    {
                        result.ResultUser = _getUserDataFromCache(sessionID);
                        if (result.ResultUser != null)
                        {
                            // A match needs a non-empty cached number and equal text ignoring
                            // case, so a trailing "x" matches "X".
                            if (!string.IsNullOrEmpty(cachedIdCardNo) && string.Equals(idCardNo, cachedIdCardNo, StringComparison.OrdinalIgnoreCase))
                            {
                                result.Success = true;
                                // Success here still does not finish: the caller is sent on to
                                // step "afterFinishAllStep".
                                result.NextStepIndex = "afterFinishAllStep";
                            }
                            else
                            {
                                // Cleared so that a wrong number does not hand back the cached
                                // user.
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
                // Failure by default until the cached user is found.
                result.Success = false;
                result.Finished = false;
                if (!string.IsNullOrEmpty(sessionID))
                {
                    result.ResultUser = _getUserDataFromCache(sessionID);
                    if (result.ResultUser != null)
                    {
                        // The only place that sets Finished; the user comes from the cache, not
                        // from the inputs.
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

            // Unknown step codes reach this point with the default result.
            return result;
        }

        public void ProcessInputNodeSchema(XmlNode tempInputNode, string providerID, string step, string sessionID, int langID, string clientTag)
        {
            //什么都不用做
        }
    }
}
