/*
 * Logs in to the identity service by POSTing JSON to its tokens or impersonation-tokens path, then
 * turns the access object of the reply into a LoginTicketData. Impersonate sends the admin token.
 * GetAdminAuthToken gets that token through a password login with the admin settings and caches it
 * in a static field. Nothing here sets LoginTicketData.Current.
 */
using System.Linq;
using System.Text.Json.Nodes;

using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Settings;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2
{
    // The Gallerel identity service (v2.0) at the GallerelIdentityUrl setting.
    public static class PrivateCloudAuth_v2_0
    {
        /// <summary>
        /// Stays null until the first request for it, then holds the token until a renew call
        /// replaces it.
        /// </summary>
        static string adminToken;

        // The admin's token, from a login with the admin settings; renew asks for a new one.
        public static string GetAdminAuthToken(bool renew)
        {
            if (renew || adminToken == null) {
                // The Cloud Files token of the admin login serves as the admin token.
                adminToken = Authenticate(AppSetting.Get(WEBSITE_SETTING.GallerelAdminUserName),
                                          AppSetting.Get(WEBSITE_SETTING.GallerelAdminPassword)).CloudFilesToken;
            }
            return adminToken;
        }

        public static LoginTicketData Authenticate(string user, string password)
        {
            var credentials = new JsonObject { ["username"] = user, ["password"] = password };
            return Login("tokens", null, new JsonObject {
                ["auth"] = new JsonObject { ["passwordCredentials"] = credentials }
            });
        }

        // A login as another user, through the admin's token.
        public static LoginTicketData Impersonate(string user)
        {
            // The cached admin token is reused as it stands; nothing here renews it when the
            // service refuses it.
            return Login("impersonation-tokens", GetAdminAuthToken(false), new JsonObject {
                ["user"] = new JsonObject { ["username"] = user }
            });
        }

        static LoginTicketData Login(string path, string token, JsonNode body)
        {
            string url = $"{AppSetting.Get(WEBSITE_SETTING.GallerelIdentityUrl)}/{path}";
            using var resp = GallerelRequest.Send("POST", url, token, body);
            // The reply must carry access.token.id, access.token.tenant.id,
            // access.user.defaultRegion, and a serviceCatalog with cloudFiles and cloudServers
            // objects. If an object on these paths is missing, the indexer yields a null node and
            // the next index throws.
            var access = JsonNode.Parse(resp.GetResponseStream())["access"];
            var catalog = access["serviceCatalog"];
            // Every cloudFiles endpoint is kept under its region key, but the cloud servers URL is
            // taken for this default region only.
            string region = (string)access["user"]["defaultRegion"];
            return new LoginTicketData {
                IsAuthenticated = true,
                AccountId = (string)access["token"]["tenant"]["id"],
                DefaultRegion = region,
                CloudFilesToken = (string)access["token"]["id"],
                CloudFilesEndpoints = catalog["cloudFiles"].AsObject()
                                      .ToDictionary(e => e.Key, e => (string)e.Value),
                CloudServersBaseUrl = (string)catalog["cloudServers"][region]
            };
        }
    }
}
