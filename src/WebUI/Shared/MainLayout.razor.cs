/*
 * Chooses between the app shell and the login dialog by authentication state: AuthorizeView
 * renders Login for users who are not signed in, and the header, page body, footer and sidebar for
 * those who are. The shell's NotificationsTop and Loader instances are stored on AppState through
 * reference captures. The layout also watches navigation so it can empty AppState.NavigationUrl
 * when the user moves to another page. It runs the InitMain JavaScript function after its first
 * render.
 */
using SyviTra.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace SyviTra.WebUI.Shared
{
    public class MainLayout : LayoutComponentBase, IDisposable
    {
        [Inject] private WalletDataProvider _walletDataProvider { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private AppState AppState { get; set; }
        [Inject] private CustomAuthenticationProvider CustomAuthenticationProvider { get; set; }
        [Inject] private IJSRuntime JsRuntime { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(0);
            builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)(context => authorized =>
            {
                authorized.OpenElement(2, "div");
                authorized.AddAttribute(3, "class", "wrapper");

                authorized.OpenComponent<NavHeader>(4);
                authorized.CloseComponent();

                authorized.AddContent(5, Body);

                authorized.OpenComponent<NotificationsTop>(6);
                // These AppState properties are only set by this layout while the authorized
                // branch is rendered.
                authorized.AddComponentReferenceCapture(7, value => AppState.NotificationService = (NotificationsTop)value);
                authorized.CloseComponent();

                authorized.OpenComponent<Loader>(8);
                authorized.AddComponentReferenceCapture(9, value => AppState.LoaderService = (Loader)value);
                authorized.CloseComponent();

                authorized.OpenComponent<NavFooter>(10);
                authorized.CloseComponent();

                authorized.CloseElement();

                // SideBar is rendered as a sibling of the wrapper div, not inside it.
                authorized.OpenComponent<SideBar>(11);
                authorized.CloseComponent();
            }));
            builder.AddAttribute(12, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => notAuthorized =>
            {
                notAuthorized.OpenComponent<Login>(13);
                notAuthorized.CloseComponent();
            }));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            // Needs the matching removal in Dispose.
            NavigationManager.LocationChanged += OnLocationChanged;
        }

        /// <summary>
        /// NavigationUrl names the page Login returns to; moving to any other page clears it, so
        /// Backup asks for the password again on its next visit and later logins land on "/".
        /// </summary>
        private void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            // Example: with NavigationUrl "backup", a location whose base-relative path is
            // "Backup" keeps it because case is ignored, while "settings" clears it.
            if (!string.Equals(NavigationManager.ToBaseRelativePath(e.Location), AppState.NavigationUrl, StringComparison.OrdinalIgnoreCase))
            {
                AppState.NavigationUrl = String.Empty;
            }
        }

        public void Dispose()
        {
            // NavigationManager outlives this layout; without the removal, the handler keeps the
            // layout reachable and runs after it has been disposed.
            NavigationManager.LocationChanged -= OnLocationChanged;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Runs once per layout instance, whichever AuthorizeView branch is shown; the
                // returned string is ignored.
                await JsRuntime.InvokeAsync<string>("InitMain");
            }
        }
    }
}
