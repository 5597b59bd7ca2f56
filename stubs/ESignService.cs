// Stand-in for the e-signature (CA) service and its client proxy; the service is not
// available here. It issues server hellos, checks a client's answer
// "serverHello|deviceType|certID|issuer" against them, and looks certificates up in the
// bindings that its caller registers.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using VALRELIO.Services.ESignature.Core.Server;

namespace VALRELIO.Services.ESignature.Core.Server
{
    public class ESServerHelloResult
    {
        public bool Success { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string ServerHello { get; set; }
    }

    public class ESServerAuthResult
    {
        public bool Success { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string CertDeviceType { get; set; }
        public string CertID { get; set; }
        public string CertIssuer { get; set; }
    }

    public class ESCertUserInfo
    {
        public int UserID { get; set; }
        public string UserCode { get; set; }
    }
}

namespace VALRELIO.Services.ESignature.Core.Client
{
    public class ESignServiceProxy
    {
        public static ESignServiceProxy Instance { get; } = new ESignServiceProxy();

        private readonly HashSet<string> _issuedHellos = new HashSet<string>();
        private readonly Dictionary<string, ESCertUserInfo> _certBindings = new Dictionary<string, ESCertUserInfo>();

        /// <summary>
        /// Device types whose issuer is not compared when a certificate authenticates.
        /// </summary>
        public HashSet<string> IssuerIgnoredDeviceTypes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static string _bindingKey(string deviceType, string certID, string issuer)
        {
            return string.Join("|", deviceType, certID, issuer).ToLowerInvariant();
        }

        public void BindCert(string deviceType, string certID, string issuer, int userID, string userCode)
        {
            _certBindings[_bindingKey(deviceType, certID, issuer)] = new ESCertUserInfo { UserID = userID, UserCode = userCode };
        }

        public ESServerHelloResult ServerHello(string clientHello)
        {
            byte[] random = new byte[24];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }
            string serverHello = Convert.ToBase64String(random);
            _issuedHellos.Add(serverHello);
            return new ESServerHelloResult { Success = true, ServerHello = serverHello };
        }

        public ESServerAuthResult ServerAuth(string clientAuth)
        {
            string[] parts = clientAuth.Split('|');
            if (parts.Length != 4)
            {
                return new ESServerAuthResult { ErrorCode = "ES_CLIENTAUTH_MALFORMED", ErrorMessage = "clientauth must be serverHello|deviceType|certID|issuer" };
            }
            if (!_issuedHellos.Remove(parts[0]))
            {
                return new ESServerAuthResult { ErrorCode = "ES_SERVERHELLO_UNKNOWN", ErrorMessage = "the server hello was not issued by this service" };
            }
            return new ESServerAuthResult { Success = true, CertDeviceType = parts[1], CertID = parts[2], CertIssuer = parts[3] };
        }

        public bool IgnoreIssuerWhenServerAuth(string deviceType)
        {
            return IssuerIgnoredDeviceTypes.Contains(deviceType);
        }

        public ESCertUserInfo GetUserInfoByCertInfo(string deviceType, string certID, string issuer)
        {
            ESCertUserInfo userInfo;
            return _certBindings.TryGetValue(_bindingKey(deviceType, certID, issuer), out userInfo) ? userInfo : null;
        }
    }
}
