/*
 * Carries the same credentials as AppUserCredentials and adds nothing of its own.
 */
using Dorrevio.Net.Models.Security.Authentication;

namespace Dorrevio.Net.ViewModels.Authentication
{
    public class AppUserAuthViewModel : AppUserCredentials
    {
    }
}
