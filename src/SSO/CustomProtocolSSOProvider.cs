/*
 * Implements ISSOProvider, but every member throws NotSupportedException, so it can neither handle
 * a request nor build URL parameters. Being internal, it can only be created from inside this
 * assembly.
 */
using System;
using System.Collections.Generic;
using VALRELIO.Services.Identification.Server.Identify;
using System.Web;

namespace VALRELIO.Services.Identification.Server.Provider.SSO

{
    internal class CustomProtocolSSOProvider : ISSOProvider
    {
        public IServerProcessResult ProcessCommonRequest(Dictionary<string,string> requestParameters)
        {
            throw new NotSupportedException();
        }

        public string TokenToSSOUrlParameters(string token)
        {
            throw new NotSupportedException(); 
        }

        public IServerProcessResult ProcessHttpRequest(HttpRequest request, HttpResponse response)
        {
            throw new NotSupportedException();
        }
    }
}
