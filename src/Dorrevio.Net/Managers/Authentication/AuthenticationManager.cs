/*
 * Wraps the identity calls so that only a successful login replaces LoginTicketData.Current, the
 * process-wide login that later cloud clients act as. A 401 or 403 becomes a null result or an
 * AuthError, and a 404 during impersonation becomes a BadAccount. Other WebExceptions pass through
 * unchanged, and Current stays as it was.
 */
using System.Net;

using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Managers.Authentication
{
    // Logins to the Gallerel cloud; each one that succeeds becomes LoginTicketData.Current.
    public class AuthenticationManager
    {
        // Null where the cloud refuses the password.
        public LoginTicketData Authenticate(AppUserCredentials credentials)
        {
            try {
                return LoginTicketData.Current = PrivateCloudAuth_v2_0.Authenticate(credentials.Username,
                                                                                    credentials.Password);
            } catch (WebException e) when (e.RespCode() is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) {
                return null;
            }
        }

        // Logs in as the owner of a cloud account.
        public LoginTicketData AuthenticateAs(string user, string cloudAccountId)
        {
            LoginTicketData login;
            try {
                // A 404 here means the user is unknown to the cloud; a 401 or 403 means the
                // impersonation was refused.
                login = PrivateCloudAuth_v2_0.Impersonate(user);
            } catch (WebException e) when (e.RespCode() == HttpStatusCode.NotFound) {
                throw new BadAccount($"user {user} is unknown to the cloud");
            } catch (WebException e) when (e.RespCode() is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) {
                throw new AuthError($"login as {user} refused ({e.Summary()})");
            }
            // This catches a user who exists but belongs to another account. For example,
            // AccountId "A" against cloudAccountId "B" throws BadAccount and leaves Current
            // untouched.
            if (login.AccountId != cloudAccountId) {
                throw new BadAccount($"user {user} has account {login.AccountId}, not {cloudAccountId}");
            }
            return LoginTicketData.Current = login;
        }
    }
}
