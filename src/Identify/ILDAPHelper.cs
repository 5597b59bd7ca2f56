/*
 * Checks a user name and password against a directory set up by an XML node.
 */
using System.Xml;

namespace VALRELIO.Services.Identification.Server.Provider.Identify

{
    public interface ILDAPHelper
    {
        bool VerifyUser(XmlNode configNode,string userName, string password, out string messages);
    }
}
