/*
 * Implements IUserLocator, but Locate throws NotSupportedException for every credential, so no
 * user is found through it.
 */
using System;
using VALRELIO.Services.Identification.Encode;
using VALRELIO.Services.Identification.User;
using VALRELIO.Services.Identification.Token;
using VALRELIO.Services.Identification.Cert;

namespace VALRELIO.Services.Identification.Server.Provider.UserLocator
{
    public class PkiUserLocator : IUserLocator
    {
        public IUserData Locate(string identityCredential)
        {
            throw new NotSupportedException();
        }
    }
}
