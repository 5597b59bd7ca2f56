// Stand-in for the identification server's model library (users, tokens, certificate
// user locators, server exceptions); the real one is not available here.
using System;
using System.Collections.Generic;

namespace VALRELIO.Services.Identification.User
{
    public interface IUserData
    {
        string UserID { get; set; }
        string UserCode { get; set; }
        string UserName { get; set; }
        string OldUserCode { get; set; }
        string DataSourceType { get; set; }
        Dictionary<string, string> UserDetails { get; }
    }

    public interface IUserToken : IUserData
    {
        string MasterTokenID { get; set; }
        string TicketString { get; set; }
    }

    public class UserData : IUserData
    {
        public string UserID { get; set; }
        public string UserCode { get; set; }
        public string UserName { get; set; }
        public string OldUserCode { get; set; }
        public string DataSourceType { get; set; }
        public Dictionary<string, string> UserDetails { get; } = new Dictionary<string, string>();
    }
}

namespace VALRELIO.Services.Identification.Token
{
    using VALRELIO.Services.Identification.User;

    public class UserToken : UserData, IUserToken
    {
        public string MasterTokenID { get; set; }
        public string TicketString { get; set; }
    }
}

namespace VALRELIO.Services.Identification.Cert
{
    using VALRELIO.Services.Identification.User;

    public interface IUserLocator
    {
        IUserData Locate(string identityCredential);
    }
}

namespace VALRELIO.Services.Identification.IdException
{
    public class IdServerException : Exception
    {
        public string ErrorCode { get; }

        public IdServerException(string errorCode) : this(errorCode, errorCode) { }

        public IdServerException(string errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public IdServerException(string errorCode, Exception innerException) : base(errorCode, innerException)
        {
            ErrorCode = errorCode;
        }
    }
}
