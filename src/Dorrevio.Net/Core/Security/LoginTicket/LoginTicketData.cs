using System.Collections.Generic;

namespace Dorrevio.Net.Core.Security.LoginTicket
{
    // A login to the Gallerel cloud.
    public class LoginTicketData
    {
        // The last login; the Cloud Files and cloud servers clients act as its user.
        public static LoginTicketData Current { get; set; }

        public bool IsAuthenticated { get; set; }
        public string AccountId { get; set; }
        public string DefaultRegion { get; set; }
        public string CloudFilesToken { get; set; }
        public Dictionary<string, string> CloudFilesEndpoints { get; set; }     // By region
        public string CloudServersBaseUrl { get; set; }                         // Of the default region
    }
}
