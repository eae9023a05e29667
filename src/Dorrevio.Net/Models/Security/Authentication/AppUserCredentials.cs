/*
 * A username and password, kept as two plain strings.
 */
namespace Dorrevio.Net.Models.Security.Authentication
{
    public class AppUserCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
