/*
 * Identifies a user by a certificate handshake split into two calls to ProcessClientData, chosen
 * by the step code the caller passes in. Step "1" takes the client's "clienthello" input, hands it
 * to ESignServiceProxy.ServerHello and returns the server hello as the credential, with step "2"
 * next. Step "2" takes "clientauth" and checks it through ServerAuth. It then maps the certificate
 * either to the configured admin certificate, which gives user code "admin", or to a user looked
 * up by the certificate's device type, ID and issuer. The call finishes only when that user code
 * exists in ServerManager.Users, and ProcessClientData keeps no state of its own between the two
 * steps.
 */
using System;
using VALRELIO.Services.Identification.Server.Identify;
using VALRELIO.Services.ESignature.Core.Client;
using System.Xml;
using VALRELIO.Services.Identification.Server.Manager;
using VALRELIO.Services.Identification.IdException;
using VALRELIO.Services.Identification.User;
using VALRELIO.Services.ESignature.Core.Server;
using System.Runtime.Caching;


namespace VALRELIO.Services.Identification.Server.Provider.Identify
{
    /// <summary>
    /// CA认证提供程序
    /// </summary>
    public class CertIdentifyProvider : IIdentifyProvider
    {

        /// <summary>
        /// Optional per-instance override; while it is null, UserCodeCaseInsensitive reports the
        /// server-wide setting instead.
        /// </summary>
        private bool? _userCodeCaseInsensitive = null;
        /// <summary>
        /// Tells whether user codes are lower-cased before lookup: a set override wins, otherwise
        /// ServerManager.Config decides.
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
        /// Reads the process-wide MemoryCache.Default under the session ID; a missing key and an
        /// entry that is not IUserData both give null.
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


            // Step codes are matched as exact strings; any other code skips both branches and
            // returns the new result with its default values.
            if (step == "1")
            {
                string clientHello = string.Empty;
                // Client values arrive as child elements of an "inputs" node, each with an "id"
                // and a "value" attribute.
                XmlNode inputNode = clientData.SelectSingleNode("inputs");
                XmlNode configNode = ServerManager.Providers.IdentifyProviderList[providerType].ConfigXmlNode;
                if (inputNode != null)
                {
                    foreach (XmlNode cnode in inputNode.ChildNodes)
                    {
                        // The id match ignores case through ToLower, so "ClientHello" matches too;
                        // when several elements match, the value of the last one is kept.
                        if (cnode.NodeType == XmlNodeType.Element && cnode.Attributes["id"].Value.ToLower() == "clienthello")
                        {
                            clientHello = cnode.Attributes["value"].Value;
                        }
                    }
                }
                // A missing inputs node, no matching element and an empty value all end here with
                // error code "clienthello".
                if (string.IsNullOrEmpty(clientHello))
                {
                    result.Success = false;
                    result.ErrorCode = "clienthello";
                    result.ErrorMessage = "clienthello can not be empty";
                }
                else
                {
                    ESServerHelloResult esResult = ESignServiceProxy.Instance.ServerHello(clientHello);
                    if (esResult.Success)
                    {
                        // The server hello goes back to the client as the credential; the client
                        // is expected to answer it with "clientauth" in step 2.
                        result.Credential = esResult.ServerHello;
                        result.Success = true;
                        // Not Finished yet: the caller is told to submit step "2" next.
                        result.NextStepIndex = "2";
                    }
                    else
                    {
                        // Error code and message from the signature service are passed through
                        // unchanged.
                        result.ErrorCode = esResult.ErrorCode;
                        result.ErrorMessage = esResult.ErrorMessage;
                        result.Success = false;
                    }
                }
            }
            else if (step == "2")
            {
                string clientAuth = string.Empty;
                string adminCertID = string.Empty;
                string adminCertDeviceType = string.Empty;
                string adminCertIssuerDN = string.Empty;
                XmlNode inputNode = clientData.SelectSingleNode("inputs");
                // The admin certificate's ID, device type and issuer DN come from attributes on
                // the provider's config node; missing attributes or a missing node leave them
                // empty, and then the admin match below only fits certificate fields that are also
                // empty.
                XmlNode configNode = ServerManager.Providers.IdentifyProviderList[providerType].ConfigXmlNode;
                if (configNode != null)
                {
                    if (configNode.Attributes["adminCertID"] != null)
                    {
                        adminCertID = configNode.Attributes["adminCertID"].Value;
                    }
                    if (configNode.Attributes["adminCertDeviceType"] != null)
                    {
                        adminCertDeviceType = configNode.Attributes["adminCertDeviceType"].Value;
                    }
                    if (configNode.Attributes["adminCertIssuer"] != null)
                    {
                        adminCertIssuerDN = configNode.Attributes["adminCertIssuer"].Value;
                    }
                }


                if (inputNode != null)
                {
                    foreach (XmlNode cnode in inputNode.ChildNodes)
                    {
                        // Same matching as in step 1: id compared ignoring case, last matching
                        // element wins.
                        if (cnode.NodeType == XmlNodeType.Element && cnode.Attributes["id"].Value.ToLower() == "clientauth")
                        {
                            clientAuth = cnode.Attributes["value"].Value;
                        }
                    }
                }

                if (string.IsNullOrEmpty(clientAuth))
                {
                    result.Success = false;
                    result.ErrorCode = "clientauth";
                    result.ErrorMessage = "clientauth can not be empty";
                }
                else
                {
                    string userCode = string.Empty;
                    ESServerAuthResult esResult = ESignServiceProxy.Instance.ServerAuth(clientAuth);
                    if (esResult.Success)
                    {
                        // Certificate ID and device type are both compared with the admin values
                        // ignoring case, so CertID "AB12" matches a configured "ab12".
                        if (esResult.CertID.ToLower() == adminCertID.ToLower() &&
                            esResult.CertDeviceType.ToLower() == adminCertDeviceType.ToLower())
                        {
                            // The issuer test is skipped when the service reports that issuers are
                            // ignored for this device type; otherwise the issuer DN must match,
                            // again ignoring case.
                            if (ESignServiceProxy.Instance.IgnoreIssuerWhenServerAuth(esResult.CertDeviceType)
                                || esResult.CertIssuer.ToLower() == adminCertIssuerDN.ToLower())
                            {
                                userCode = "admin";
                            }
                            else
                            {
                                // ID and device type fit the admin certificate but the issuer does
                                // not, so the certificate is handled like an ordinary user's.
                                var userInfo = ESignServiceProxy.Instance.GetUserInfoByCertInfo(esResult.CertDeviceType, esResult.CertID, esResult.CertIssuer);
                                // A null answer and a negative UserID both mean no user is bound
                                // to the certificate; the result returns at once with Success
                                // false and no ErrorCode.
                                if (userInfo == null || userInfo.UserID < 0)
                                {
                                    result.Success = false;
                                    result.ErrorMessage = "用户表中没有使用该证书的用户";
                                    return result;
                                }
                                else
                                {
                                    userCode = userInfo.UserCode;
                                }
                            }
                        }
                        else
                        {
                            // Certificates that are not the admin certificate are looked up by
                            // device type, ID and issuer.
                            var userInfo = ESignServiceProxy.Instance.GetUserInfoByCertInfo(esResult.CertDeviceType, esResult.CertID, esResult.CertIssuer);

                            if (userInfo == null || userInfo.UserID < 0)
                            {
                                result.Success = false;
                                result.ErrorMessage = "用户表中没有使用该证书的用户";
                                return result;
                            }
                            userCode = userInfo.UserCode;
                        }

                        // Set early; it is turned back to false below when the user code is not
                        // registered.
                        result.Success = true;

                        // Reads ServerManager.Config directly rather than the
                        // UserCodeCaseInsensitive property; "Bob" becomes "bob", and "admin" stays
                        // as it is.
                        if (ServerManager.Config.UserCodeCaseInsensitive)
                        {
                            userCode = userCode.ToLower();
                        }

                        // Only a code present in ServerManager.Users finishes identification, so
                        // the admin path also needs an "admin" entry there.
                        if (ServerManager.Users.Contains(userCode))
                        {
                            result.ResultUser = ServerManager.Users[userCode] as IUserData;
                            result.Finished = true;
                        }
                        else
                        {
                            // The certificate itself was valid, but without a registered user the
                            // step still fails and returns the message naming the code.
                            result.Success = false;
                            result.ErrorMessage = string.Format("用户表中没有当前登录名 {0} 对应的用户。", userCode);
                            return result;
                        }

                    }
                    else
                    {
                        // Failures reported by ServerAuth are passed through unchanged.
                        result.ErrorCode = esResult.ErrorCode;
                        result.ErrorMessage = esResult.ErrorMessage;
                        result.Success = false;
                    }
                }
            }

            // Single exit for every path that did not return early, including unknown step codes.
            return result;
        }

        public void ProcessInputNodeSchema(XmlNode tempInputNode, string providerID, string step, string sessionID, int langID, string clientTag)
        {
            //什么都不用做
        }
    }
}
