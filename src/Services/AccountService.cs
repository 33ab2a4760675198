/*
 * Turns login and logout requests into notifications on the injected authentication state
 * provider, but only when it is a CustomAuthenticationProvider. Otherwise neither call does
 * anything, and both still report success.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;

namespace SyviTra.Services
{
    public class AccountService : IAccountService
    {
        private readonly AuthenticationStateProvider _authenticationStateProvider;

        public AccountService(AuthenticationStateProvider authenticationStateProvider)
        {
            _authenticationStateProvider = authenticationStateProvider;
        }

        public async Task<bool> LoginAsync()
        {
            (_authenticationStateProvider as CustomAuthenticationProvider)?.LoginNotify();

            // Awaiting an already completed task never waits, and true is returned whether or not
            // a notification was sent.
            await Task.CompletedTask;
            return true;
        }

        public async Task<bool> LogoutAsync()
        {
            (_authenticationStateProvider as CustomAuthenticationProvider)?.LogoutNotify();

            await Task.CompletedTask;
            return true;
        }
    }
}
