/*
 * Holds one sign-in state per scope. GetAuthenticationStateAsync reports an anonymous principal
 * until LoginNotify puts in an authenticated one named wallet, and LogoutNotify puts the anonymous
 * one back. Both raise the change event, so the cascading authentication state updates.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Authorization;

namespace SyviTra.Services
{
    /// <summary>Anonymous until LoginNotify; LogoutNotify makes it anonymous again.</summary>
    public class CustomAuthenticationProvider : AuthenticationStateProvider
    {
        private static readonly ClaimsPrincipal Anonymous = new ClaimsPrincipal(new ClaimsIdentity());

        private ClaimsPrincipal _user = Anonymous;

        public override Task<AuthenticationState> GetAuthenticationStateAsync() =>
            Task.FromResult(new AuthenticationState(_user));

        public void LoginNotify()
        {
            // The authentication type "password" is what makes IsAuthenticated true; Anonymous has
            // no type, so it stays unauthenticated.
            _user = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "wallet") }, "password"));
            NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
        }

        public void LogoutNotify()
        {
            _user = Anonymous;
            NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
        }
    }
}
