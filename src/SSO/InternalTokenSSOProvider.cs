/*
 * Carries an active token between applications as an encrypted, one-use URL parameter.
 * TokenToSSOUrlParameters encrypts the token ID with the embedded public key, stores the
 * ciphertext in MemoryCache for one minute and returns it as "ssoParam=...". ProcessHttpRequest
 * reads that parameter and removes it from the cache, so each value is accepted once and only
 * inside that minute. It then decrypts the value, checks that the token is still in
 * ServerManager.ActiveTokens and returns its user with a fresh ticket. The cache entry is the
 * state both methods share, so the encrypting call has to happen first and in the same process.
 */
using System;
using System.Collections.Generic;
using VALRELIO.Services.Identification.Server.Identify;
using VALRELIO.Services.Identification.Server.Manager;
using System.Web;
using VALRELIO.Services.Identification.Encode;
using VALRELIO.Services.Identification.User;
using VALRELIO.Runtime.Common.Crypto;
using System.Runtime.Caching;


namespace VALRELIO.Services.Identification.Server.Provider.SSO
{
    public class InternalTokenSSOProvider : ISSOProvider
    {
        private const string _myPublicKey = "<RSAKeyValue><Modulus>jHdER+3v0U4ZXZeINVS+kaAjI62oZmNFxFtkZ7PIow1SfkyDvxohhRmXGvwdHXB6ca2296KNrXsXDRp4mqsZo3Mo7Vb7H7jd9L3R1fuL2iKqb0riVAavxWRn0XOrWCuPPycdLTOqkaNdsebyeUeazIFE3pBrEIA0Dl7asLnO5+E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private const string _myPrivateKey = "<RSAKeyValue><Modulus>jHdER+3v0U4ZXZeINVS+kaAjI62oZmNFxFtkZ7PIow1SfkyDvxohhRmXGvwdHXB6ca2296KNrXsXDRp4mqsZo3Mo7Vb7H7jd9L3R1fuL2iKqb0riVAavxWRn0XOrWCuPPycdLTOqkaNdsebyeUeazIFE3pBrEIA0Dl7asLnO5+E=</Modulus><Exponent>AQAB</Exponent><P>3qcr4Zgc1OHT6UHDyKEbEw8X90IecaIjWfxKUmT636ZBZh5pfGz555BCvjjly/djl1zji81LsgNiCPno3XGXKQ==</P><Q>oYDs9zNtP3Xg1wF5XQKc08Uw7IsIhv2q8bHiKOdN3qcSQtWzzKNb5N16diKLQj0H5vP3tXLFDntOEf0tDWz5+Q==</Q><DP>R8sHrzppMYuP1QrLoomwPTkEtUmwn1t0orNjE6ZT7oGhXNg5k1FgU3aEzulxz475ofjltlKAMeo9Vj+fAqh54Q==</DP><DQ>CAELvXSfBXYiHoXELgfjHdu4AQEi+w23WyMlwkE0asR88zMEJjAybbVMTG6J2E6OBbQxopx9h6o0xE933CJ6gQ==</DQ><InverseQ>xJK2wBC8uGzBtOobCyULUXHwmPHJueSo3aEq6ByoVN8+nw9k4ytJqHe/rhZCo7aWelbeSxI9QwZVrgbIWMFeGw==</InverseQ><D>Yq2GsmFdEFUlTLKfZZfbKMKu7OmaXBNxd7gcmR2b3bAGO+PUyfO5iJ+pn7NtYLkby7CV0PHJRg4q63GlOELrBvKHqr/a/e1OwrWF76iWIzaWAvR30+cFIDmmcVZqsZO3s5A1mJDfORqOCAFOSODKI2zHr2t2caRj7Y0T4DVwcgE=</D></RSAKeyValue>";

        private const string _myParamName = "ssoParam";

        /// <summary>
        /// Also passed to RSAEncryptLongString2 as its third argument.
        /// </summary>
        private const int _ssoParamTimeout = 1; //分钟，确保每个ssoParam在一分钟后會被清除

        /// <summary>
        /// The ciphertext is both key and value; MemoryCache.Add leaves an existing key as it is
        /// and returns false, and the expiry is absolute, measured from now.
        /// </summary>
        private void _addSsoParamCache(string ssoParamValue)
        {

            CacheItemPolicy policy = new CacheItemPolicy();
            policy.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddMinutes(_ssoParamTimeout));//指定过期时间
            MemoryCache.Default.Add(new CacheItem(ssoParamValue, ssoParamValue), policy);
        }

        /// <summary>
        /// Remove returns the removed value or null, so checking and using up the entry happen in
        /// one call; a second call with the same value gives false.
        /// </summary>
        private bool _ssoParamExistsInCache(string ssoParamValue)
        {
            return MemoryCache.Default.Remove(ssoParamValue) != null;
        }

        private string _encrypt(string token)
        {
            var param = RSA.RSAEncryptLongString2(token, _myPublicKey, _ssoParamTimeout);
            _addSsoParamCache(param);
            return param;
        }

        private string _decrypt(string cipherText,ref bool existsInCache)
        {
            // A "+" left unencoded in a URL arrives as a space, and putting it back restores the
            // base64 text so it matches the cache key and decodes.
            var base64CipherText = cipherText.Replace(" ", "+");
            // The cache entry is used up before decryption, so even a value that then fails to
            // decrypt cannot be tried again.
            existsInCache = _ssoParamExistsInCache(base64CipherText);
            return RSA.RSADecryptLongString2(base64CipherText, _myPrivateKey);
        }

        public IServerProcessResult ProcessCommonRequest(Dictionary<string,string> requestParameters)
        {
            throw new NotSupportedException();
        }

        public IServerProcessResult ProcessHttpRequest(HttpRequest request, HttpResponse response)
        {
            var result = new ServerIdentifyStepResult()
                {
                    Success = false,
                    ErrorCode = string.Empty,
                };

            // HttpRequest's indexer searches the query string, form, cookies and server variables
            // in turn.
            var ssoParam = request[_myParamName];
            if (string.IsNullOrEmpty(ssoParam))
            {
                result.ErrorMessage = "未提供 SSO 凭证";
                return result;
            }

            var tokenID = "";
            try
            {
                var existsInCache = false;
                tokenID = _decrypt(ssoParam,ref existsInCache);
                // Expired, unknown and already used values are all refused here, even when they
                // decrypt correctly.
                if (!existsInCache)
                {
                    result.ErrorMessage = "SSO 凭证已失效";
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Any decryption failure is reported with the exception's message added.
                result.ErrorMessage = "无法解析 SSO 凭证:"+ex.Message;
                return result;
            }

            if (!string.IsNullOrEmpty(tokenID))
            {

                // The token must still be active when the parameter comes back, not only when it
                // was issued.
                if (ServerManager.ActiveTokens.Contains(tokenID))
                {
                        var masterToken = ServerManager.ActiveTokens[tokenID] as IUserToken;
                        result.Success = true;
                        result.ResultUser = masterToken as IUserData;
                        // A new ticket stub is made for the token's user under its master token
                        // ID, and only that ticket's string is returned.
                        result.TicketString =  (RequestProcessor.MakeNewIdentifiedUserTicketStub(masterToken as IUserData,
                                                                                   masterToken.MasterTokenID)
                                                  as IUserToken).TicketString;
                }
                else
                {
                    result.ErrorMessage = "Token 无效";
                    return result;
                }
            }
            else
            {
                result.ErrorMessage = "未提供 Token 数据";
                return result;
            }

            return result;
        }

        public string TokenToSSOUrlParameters(string tokenID)
        {
            //注：只需要返回GET方式传递的特殊参数部分，并且需要正确地url编码
            if (ServerManager.ActiveTokens.ContainsKey(tokenID))
            {
                var param = _encrypt(tokenID);

                // For example "ssoParam=" followed by the base64 ciphertext.
                return string.Format("{0}={1}", _myParamName, param);
            }
            else
            {
                return string.Empty;
            }
        }

    }
}
