using System;
using System.Collections.Generic;

namespace FacebookWrapper
{
    /// <summary>
    /// The game's callbacks for the Facebook login, the pending requests, friend pictures and the
    /// request dialogs.
    /// </summary>
    public interface IFacebookListener
    {
        void notifyFacebookLogin();
        void notifyFacebookRequests(List<string> keys, List<string> values);
        void notifyFacebookRequestsForUser(List<string> keys, List<string> values);
        void notifyImageReceived(byte[] picData, string facebookId);
        void notifyFacebookRequestTicket(string idDest, string requestId, bool bSuccess);
        void notifyFacebookSendEnergy(string idDest, bool bSuccess);
        void notifyFacebookSendTicket(string idDest, bool bSuccess);
    }
}
