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

builder.Services.AddSingleton<WalletDataProvider>();
builder.Services.AddScoped<AppState>();
builder.Services.AddScoped<CustomAuthenticationProvider>();
builder.Services.AddScoped<AuthenticationStateProvider>(services => services.GetRequiredService<CustomAuthenticationProvider>());
builder.Services.AddScoped<IAccountService, AccountService>();
builder.Services.AddAuthorizationCore();
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<SyviTra.App>().AddInteractiveServerRenderMode();

app.Run();
