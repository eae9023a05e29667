using System;
using System.Net;

using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.OpenStackServers
{
    // The Gallerel cloud servers service, as the last login's user.
    public class OpenStackServers
    {
        readonly string baseUrl;

        public OpenStackServers(string baseUrl)
        {
            this.baseUrl = baseUrl;
        }

        public bool ServerExists(string id)
        {
            if (baseUrl == null) {          // The owner's login failed; the server can't be checked
                return true;
            }
            try {
                using var resp = GallerelRequest.Send("GET", $"{baseUrl}/servers/{Uri.EscapeDataString(id)}",
                                                      LoginTicketData.Current.CloudFilesToken);
                return true;
            } catch (WebException e) when (e.RespCode() == HttpStatusCode.NotFound) {
                return false;
            }
        }
    }
}
