using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using VALRELIO.Services.Identification.User;
using VALRELIO.Services.Identification.Token;
using VALRELIO.Services.Identification.Server.Manager;
using VALRELIO.Services.Identification.Server.Identify;
using System.Web;
using VALRELIO.Services.Identification.IdException;


namespace VALRELIO.Services.Identification.Server.Provider.SSO
{
    public class WindowsAuthSSOProvider : ISSOProvider
    {
        private const string _privateKey = "<RSAKeyValue><Modulus>rtvH9Tpjdq6L7OO1mTEcW7efdNM306AgA7cJy3TTW1YMgBbeAxkY3T/UQZhabUknaoBJ3C4bHZcPtzqOyk9XHok1hyDbywRGxBJ0zwi6cP1eyv/tFrrSFYdGwkJTv9hrUqTjsajRCE7n+hJiZuE1zu9Etti3ggNAhaiO04jAqfc=</Modulus><Exponent>AQAB</Exponent><P>/T8Y3ojEEZZDczOi6yhrVo+t7tcExxmuJtBMVbxZVPbOg4laEk20O8N56OhJDz+ff4dZlH4GB/PZ5h4JlG/CzQ==</P><Q>sMJ+Z3JTSWpf5jFSWaWAxpReGOGRgiVgpwJPrftpE5LCDLK5d7ELcBTGqB+UIIcvQX91M+wZrmeGOjy4zo2H0w==</Q><DP>BAXJjldbze+2GJFcaCHXOqPDnoSZ1dPJmWI7pCz+ukPFWf+Hh7zmPQDI4fM2neBj1zG+MYai7+NmtaoKeuofjQ==</DP><DQ>PsGO52NrtpER40R3nGRqSBa9IdBUPQTQP/tOFtNABzb/tkpuFtTA3tZBgcdUbAgS+woprnmQ1J7kxSBx7MPLCQ==</DQ><InverseQ>GYbfxzvY46+616bmx8/lxp1t9ksBpU2X9iSAl2EAfhugx4kqTGh4Pk/IHApXEJLwrzlXkU9Z2YgM9uOY9jbi8g==</InverseQ><D>Rz5I9EN77wki/buxa980nLHuCB1e65ycLqdPGFRbISWoJjAq+LwrA0pUYv1+KnTZ2Gy4qzsl1SKNRqxXLVqyNZGiUaGuV8UqS37bVHCdV248wT5DtemQa/b3ufVcfSAurXLY8HXCW9IEQCLSDrP6c+pjUsABp4GJA4fBHxNxzNE=</D></RSAKeyValue>";
        /// <summary>
        /// Used by _encryptString; the hex ciphertext it produces is the form _decryptString
        /// expects.
        /// </summary>
        private const string _publicKey = "<RSAKeyValue><Modulus>rtvH9Tpjdq6L7OO1mTEcW7efdNM306AgA7cJy3TTW1YMgBbeAxkY3T/UQZhabUknaoBJ3C4bHZcPtzqOyk9XHok1hyDbywRGxBJ0zwi6cP1eyv/tFrrSFYdGwkJTv9hrUqTjsajRCE7n+hJiZuE1zu9Etti3ggNAhaiO04jAqfc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public IServerProcessResult ProcessCommonRequest(Dictionary<string,string> requestParameters)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Turns hex text into bytes two characters at a time, so "0AFF" becomes {0x0A, 0xFF}; with
        /// an odd length the last two-character slice runs past the end and throws.
        /// </summary>
        private static byte[] _hexStr2ByteArr(string strIn)
        {

            char[] chars = strIn.ToCharArray();
            int byteLen = chars.Length;

            byte[] result = new byte[byteLen / 2];

            for (int i = 0; i < byteLen; i += 2)
            {
                string hexByte = new string(chars, i, 2);

                result[i / 2] = byte.Parse(hexByte, System.Globalization.NumberStyles.HexNumber);
            }

            return result;
        }

        /// <summary>
        /// Expects hex text as made by _encryptString and decrypts with PKCS#1 v1.5 padding, since
        /// false means not OAEP; bad hex, a wrong key or bad padding all become IdServerException
        /// "000006$WINDOWSAD_FAILURE".
        /// </summary>
        private string _decryptString(string cipherText)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    byte[] cipherbytes = _hexStr2ByteArr(cipherText);

                    rsa.FromXmlString(_privateKey);
                    byte[] plainbytes = rsa.Decrypt(cipherbytes, false);

                    return Encoding.UTF8.GetString(plainbytes);
                }
            }
            catch (Exception ex)
            {
                throw new IdServerException("000006$WINDOWSAD_FAILURE",ex);
            }
        }

        /// <summary>
        /// Mirror of _decryptString: UTF-8 bytes, RSA with PKCS#1 v1.5 padding, then two uppercase
        /// hex digits per byte, so byte 10 becomes "0A".
        /// </summary>
        private string _encryptString(string plainText)
        {

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

            rsa.FromXmlString(_publicKey); //加载公钥
            byte[] data = Encoding.UTF8.GetBytes(plainText); //待加密字符 在加编码时使用的是哪种编码格式，在解码时就要使用相应的编码格式

            byte[] cipherbytes = rsa.Encrypt(data, false); //加密
            string cipherstring = "";
            for (int i = 0; i < cipherbytes.Length; i++)
            {
                cipherstring += string.Format("{0:X2}", cipherbytes[i]);
            }

            return cipherstring;
        }

        public string GetValrelioSSOWindowsAuthUserNameFromCookie(HttpRequest request, HttpResponse response)
        {
            // A missing or empty cookie gives null, as do a decrypted value that is empty and one
            // with fewer than four fields.
            HttpCookie authCookie = request.Cookies["VALRELIO_Identification_WinAuth"];
            if (authCookie != null && !string.IsNullOrEmpty(authCookie.Value))
            {
                string rawValue = _decryptString(authCookie.Value);
                if (!string.IsNullOrEmpty(rawValue))
                {
                    string[] vals = rawValue.Split('\\');
                    if (vals.Length >= 4) //appName\abTime\域名\用户名
                    {
                        // DateTime.Parse uses the server's current culture and throws
                        // FormatException on text it cannot read; that exception is not wrapped.
                        DateTime dt = DateTime.Parse(vals[1]).AddSeconds(10);
                        if (DateTime.Now > dt) //验证时间戳是否有效，如果超过10s，则认为无效
                        {
                            throw new IdServerException("000007$WINDOWSAD_COOKIE_FAILURE");
                        }

                        // Fields after the fourth are dropped, so "app\t\DOM\bob\x" gives
                        // "DOM\bob".
                        return vals[2] + "\\" + vals[3];
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Needs exactly one backslash: "DOM\bob" splits into two parts, while "bob" or "a\b\c"
        /// give null. A domain that differs from the WindowsAuth provider's DomainName, compared
        /// ignoring case, also gives null. A non-null result can still carry Success false when the
        /// user is unknown.
        /// </summary>
        IServerProcessResult validateWindowsUser(string userNameAndDomain)
        {
            var result = new ServerIdentifyStepResult();

            string userName = string.Empty;

            if (userNameAndDomain.Contains('\\'))
            {
                var vals = userNameAndDomain.Split('\\');
                if (vals.Length == 2)
                {
                    var providerType = "WindowsAuth";
                    var providerObj = ServerManager.Providers.SSOProviderList[providerType];
                    var domainName = providerObj.DomainName;
                    if (domainName.Equals(vals[0], StringComparison.CurrentCultureIgnoreCase))
                    {
                        userName = vals[1];
                    }
                    else
                    {
                        return null;
                    }

                    // Lower-cased by the server config, so "Bob" becomes "bob" before the lookup.
                    if (ServerManager.Config.UserCodeCaseInsensitive)
                    {
                        userName = userName.ToLower();
                    }

                    if (ServerManager.Users.Contains(userName))
                    {
                        var user = ServerManager.Users[userName] as IUserData;                        
                        result.Success = true;
                        // On success the credential is the bare user name, without the domain.
                        result.Credential = userName;
                        result.ResultUser = user;
                    }
                    else
                    {
                        //你已经登录了Windows域，但是在平台用户表里没有你登录Windows域的用户名

                        result.ErrorMessage = string.Format("用户表中没有当前登录名 {0} 对应的用户。", userName);
                    }

                    return result;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// True only when the WindowsAuth provider exists, is enabled and is set to force Windows
        /// authentication.
        /// </summary>
        private bool _isForceWindowsAuth()
        {
            string providerType = "WindowsAuth";
            var providerObj = ServerManager.Providers.SSOProviderList[providerType];
            if (providerObj != null && providerObj.Enable && providerObj.IsForceWindowAuth)
            {
                return true;
            }
            return false;
        }

        public IServerProcessResult ProcessHttpRequest(HttpRequest request, HttpResponse response)
        {
            //检查Windows身份是否有效

            string winAuthPageResult = request["WindowsAuthSso"] == null ? string.Empty : request["WindowsAuthSso"];
            // Only the exact value "1" counts as forcing Windows auth for this request.
            bool ssoForceWinAuth = (request["ssoForce"] == null ? string.Empty : request["ssoForce"]) == "1";
            if (winAuthPageResult == "success")
            {
                // When the cookie gives nothing or the user cannot be validated, control falls
                // through to the authenticated-identity check below.
                var userDomain = this.GetValrelioSSOWindowsAuthUserNameFromCookie(request, response);
                if (!string.IsNullOrEmpty(userDomain))
                {
                    var result = validateWindowsUser(userDomain);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
            else if (winAuthPageResult == "fail")
            {
                //跳过Windows域认证失效之后的处理
                if (!_isForceWindowsAuth())
                {
                    return null; //交由其他的SSO服务器去处理
                }
                // Forced mode makes a failed domain login final instead of leaving it to other
                // providers.
                return new ServerIdentifyStepResult { Success = false, ErrorMessage = "当前用户未登录到域，无法登录平台。" };
            }
            else
            {
                HttpCookie authCookie = request.Cookies["VALRELIO_Identification_WinAuth"];
                if (authCookie != null)
                {
                    // For any other value, a leftover cookie is sent back dated yesterday, which
                    // tells the browser to delete it.
                    authCookie.Expires = DateTime.Today.AddDays(-1);
                    response.Cookies.Add(authCookie);
                }
            }
            // An identity the request already carries, such as "DOM\bob", is validated directly; a
            // null from validateWindowsUser also passes the request on.
            if (HttpContext.Current.User.Identity.IsAuthenticated)
            {
                return validateWindowsUser(HttpContext.Current.User.Identity.Name);
            }
            else
            {
                if (_isForceWindowsAuth() || ssoForceWinAuth)
                {
                    // Keeps the current query string and adds winAuthReturnUrl, the URL-encoded
                    // local path, unless one is present; "/login.aspx?a=1" becomes
                    // "Windows/WindowsAuth.aspx?a=1&winAuthReturnUrl=%2flogin.aspx".
                    string windowsAuthAddress = string.Format("Windows/WindowsAuth.aspx{0}", request.Url.Query);
                    if (string.IsNullOrEmpty(request.QueryString["winAuthReturnUrl"]))
                    {
                        windowsAuthAddress += string.IsNullOrEmpty(request.Url.Query) ? "?" : "&";
                        windowsAuthAddress += "winAuthReturnUrl=" + HttpUtility.UrlEncode(request.Url.LocalPath, Encoding.UTF8);
                    }

                    // This overload ends the response, so the return below is reached only when no
                    // redirect was made.
                    response.Redirect(windowsAuthAddress);
                }
                return null;
            }

        }

        /// <summary>
        /// Gives an empty string for every token, so this provider adds nothing to SSO URLs.
        /// </summary>
        public string TokenToSSOUrlParameters(string token)
        {
            //注：只需要返回GET方式传递的特殊参数部分，并且需要正确地url编码
            return "";
        }
    }
}
