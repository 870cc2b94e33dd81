using System;

namespace FacebookWrapper
{
    /// <summary>
    /// A request dialog in the browser: the page it opens, the redirect address that marks its
    /// success, and what the listener is told when it ends.
    /// </summary>
    public sealed class FacebookRequest
    {
        public Uri mRequestURI;
        public string sRedirectURI;
        public string sRequestIdDest;
        public string sRequestId;
        public string sRequestType;

        public FacebookRequest(Uri requestURI, string requestAppURL, string redirectURI, string requestIdDest, string requestId, string requestType)
        {
            mRequestURI = requestURI;
            sRedirectURI = redirectURI;
            sRequestIdDest = requestIdDest;
            sRequestId = requestId;
            sRequestType = requestType;
        }
    }
}
