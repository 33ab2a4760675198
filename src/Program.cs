using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using SyviTra;
using SyviTra.Services;
using Xamarin.Forms;

var builder = WebApplication.CreateBuilder(args);
// Serves the framework's scripts from the build output in every environment, not only in Development.
builder.WebHost.UseStaticWebAssets();

// The phone host's Xamarin.Forms platform: WalletDataProvider's timers run on it.
Device.PlatformServices = new Stubs.ServerPlatformServices();

builder.Services.AddWallet();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<SyviTra.App>().AddInteractiveServerRenderMode();

app.Run();

namespace SyviTra
{
    public static class WalletRegistration
    {
        /// <summary>The wallet services and the sign-in that the screens inject.</summary>
        public static IServiceCollection AddWallet(this IServiceCollection services)
        {
            services.AddSingleton<WalletDataProvider>();
            services.AddScoped<AppState>();
            services.AddScoped<CustomAuthenticationProvider>();
            // The same instance: AccountService casts it back to notify sign-in and sign-out.
            services.AddScoped<AuthenticationStateProvider>(provider => provider.GetRequiredService<CustomAuthenticationProvider>());
            services.AddScoped<IAccountService, AccountService>();
            services.AddAuthorizationCore();
            services.AddCascadingAuthenticationState();
            return services;
        }
    }
}
