/*
 * Guards the app behind a locally stored password and a persisted count of remaining tries. It
 * renders a modal that shows the SetupPassword component while no stored password is known, and a
 * password form otherwise. The remaining count and a lockout expiry are kept in SecureStorage
 * under "attempts" and "attemptsDate", so they survive restarts. Attempts lowers the count, sets
 * an expiry one hour ahead when the count reaches zero, and resets both once that time has passed.
 * LogIn runs Attempts before it compares the entered password; a match resets the counter, signs
 * in through the account service and navigates on.
 */
using SyviTra.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace SyviTra.WebUI.Shared
{
    public class Login : ComponentBase
    {
        [Inject] private IAccountService _accountService { get; set; }
        /// <summary>
        /// Filled by the reference capture in BuildRenderTree, so it is null until the first render
        /// has completed.
        /// </summary>
        public NotificationsTop NotificationService;
        [Inject] private WalletDataProvider _walletDataProvider { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private AppState AppState { get; set; }
        [Inject] private CustomAuthenticationProvider CustomAuthenticationProvider { get; set; }
        [Inject] private IJSRuntime JsRuntime { get; set; }
        /// <summary>
        /// Set only by Attempts; it disables the input and makes LogIn return before the password
        /// check, while the button stays clickable so a press during lockout still reports the
        /// remaining wait.
        /// </summary>
        private bool _disableLogin = false;

        private String _show = "show";
        private String _style = "padding:20px; display: block;";
        private string _password;
        /// <summary>
        /// Copy of the stored count for display; it stays 0 until OnAfterRenderAsync reads
        /// SecureStorage.
        /// </summary>
        private int _attempts;
        /// <summary>
        /// Receives the stored password from AppState, but only whether it is null is used, to
        /// choose which dialog body to render.
        /// </summary>
        private string _firstTimePasswordSetup;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", true);

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "modal fade " + _show);
            builder.AddAttribute(4, "id", "exampleModalCenter");
            builder.AddAttribute(5, "tabindex", "-1");
            builder.AddAttribute(6, "role", "dialog");
            builder.AddAttribute(7, "aria-modal", "true");
            builder.AddAttribute(8, "style", _style);

            builder.OpenComponent<NotificationsTop>(9);
            builder.AddComponentReferenceCapture(10, value => NotificationService = (NotificationsTop)value);
            builder.CloseComponent();

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "modal-dialog modal-sm modal-dialog-centered modal-dialog-scrollable");
            builder.AddAttribute(13, "role", "document");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "modal-content shadow");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "modal-body text-center pr-4 pl-4");

            // Null can also occur on a render that happens before the await in OnInitializedAsync
            // completes, in which case SetupPassword shows until the password is loaded.
            if (_firstTimePasswordSetup == null)
            {
                builder.OpenComponent<SetupPassword>(18);
                builder.CloseComponent();
            }
            else
            {
                builder.AddMarkupContent(19,
                    "<figure class=\"avatar avatar-120 rounded-circle mt-0 border-white\">" +
                    "<span class=\"mdi mdi-security mdi-48px\"></span></figure>");
                builder.AddMarkupContent(20, "<h5 class=\"my-3 text-uppercase\">Log in</h5>");

                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "form-group float-label");
                builder.OpenElement(23, "input");
                builder.AddAttribute(24, "disabled", _disableLogin);
                builder.AddAttribute(25, "type", "password");
                builder.AddAttribute(26, "class", "form-control form-control-lg text-center border-secondary");
                builder.AddAttribute(27, "placeholder", "Password");
                builder.AddAttribute(28, "value", BindConverter.FormatValue(_password));
                // The binder writes _password when the browser raises change, typically on blur;
                // clicking Login blurs the field first, so the typed value is committed before the
                // click handler reads it.
                builder.AddAttribute(29, "onchange",
                    EventCallback.Factory.CreateBinder(this, value => _password = value, _password));
                // Tells the renderer that the onchange handler writes back the value attribute, so
                // diffing does not overwrite what the user typed.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(30, "<br>");
                builder.CloseElement();

                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "text-center col-6 offset-3");
                builder.OpenElement(33, "button");
                builder.AddAttribute(34, "class", "btn btn-outline-light btn-rounded btn-block col");
                builder.AddAttribute(35, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => LogIn(_password)));
                builder.AddContent(36, "Login");
                builder.CloseElement();
                builder.AddMarkupContent(37, "<br><br>");
                builder.CloseElement();

                builder.OpenElement(38, "div");
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "class", "text-secondary");
                builder.AddAttribute(41, "href", "#");
                builder.AddContent(42, "Remember you have ");
                builder.AddContent(43, _attempts);
                builder.AddContent(44, " attempts.");
                builder.CloseElement();
                builder.AddMarkupContent(45, "<br>");
                builder.AddMarkupContent(46, "<span class=\"text-muted small\">After 6 failed attempts, you will be blocked for 1h.</span>");
                builder.CloseElement();
                builder.AddMarkupContent(47, "<br>");
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            _firstTimePasswordSetup = await AppState.GetPasswordAsync();
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Done after the first render rather than in OnInitializedAsync, because Attempts
                // may call NotificationService, which is only captured once rendering has
                // completed.
                _attempts = await GetAttemptsOrSetDefault();
                // A zero count means a lockout is due or running; Attempts then stores the expiry,
                // shows the wait, or restores 6 if the expiry has passed.
                if (_attempts == 0)
                {
                    await Attempts();
                }
                // Re-renders so the count read above appears in the text.
                await InvokeAsync(StateHasChanged);
            }
        }
        /// <summary>
        /// Returns the stored count, or writes "6" and returns 6 when the key is missing; int.Parse
        /// relies on the value having been written by this component.
        /// </summary>
        private async Task<int> GetAttemptsOrSetDefault()
        {
            string attempts = await SecureStorage.GetAsync("attempts");
            if (attempts is not null)
            {
                return int.Parse(attempts);
            }
            await SecureStorage.SetAsync("attempts", "6");
            return 6;
        }
        private async Task LogIn(string password)
        {
            // Example: stored 6 and a wrong password give stored 5, a failure notice, and no
            // match. Stored 3 and the right password first store 2, then the match below writes 6
            // again.
            await Attempts();
            if (_disableLogin)
            {
                return;
            }

            string passDb = await AppState.GetPasswordAsync();
            if (password == passDb)
            {
                #region Login in the app
                // Clearing both keys means the next lockout cycle starts from a full count.
                await SecureStorage.SetAsync("attempts", "6");
                SecureStorage.Remove("attemptsDate");
                await _accountService.LoginAsync();
                #endregion
                // MainLayout empties NavigationUrl whenever the user navigates to a different
                // page.
                if (AppState.NavigationUrl == String.Empty)
                {
                    NavigationManager.NavigateTo("/");
                }
                else
                {
                    NavigationManager.NavigateTo(AppState.NavigationUrl);
                }
            }
        }
        private async Task Attempts()
        {
            var attemptsTime = await SecureStorage.GetAsync("attemptsDate");
            if (attemptsTime is not null)
            {
                var fromDb = DateTime.Parse(attemptsTime);
                var utcnow = DateTime.UtcNow;
                // The expiry was stored as UtcNow plus one hour, so it is compared against UtcNow.
                if (utcnow < fromDb)
                {
                    _disableLogin = true;
                    // Minutes is only the minutes component: 42 min 50 s left shows 42, and under
                    // a minute shows 0.
                    NotificationService.ShowNotification(
                        "Login Failed!",
                        $"You have to wait for next login {(fromDb - utcnow).Minutes}min!",
                        NotificationsTop.NotificationType.Warning,
                        4000);
                }
                else
                {
                    // Expiry passed: the count is back to 6 and login is enabled, so LogIn goes on
                    // to compare the password and this press uses no attempt.
                    SecureStorage.Remove("attemptsDate");
                    await SecureStorage.SetAsync("attempts", "6");
                    _attempts = 6;
                    _disableLogin = false;
                }
            }
            else
            {
                int attempts = await GetAttemptsOrSetDefault();
                if (attempts > 0)
                {
                    attempts = attempts - 1;
                    await SecureStorage.SetAsync("attempts", $"{attempts}");
                    _attempts = attempts;
                    NotificationService.ShowNotification(
                        "Login Failed!",
                        "Something went wrong please try again!",
                        NotificationsTop.NotificationType.Warning,
                        4000);
                }
                // Example: stored 1 becomes 0 here and the expiry is set. A stored 0 with no
                // expiry, as reached from OnAfterRenderAsync, skips the decrement and only sets
                // the expiry.
                if (attempts == 0)
                {
                    // Written as text with the current culture's format and read back by
                    // DateTime.Parse in the branch above.
                    await SecureStorage.SetAsync("attemptsDate", $"{DateTime.UtcNow.AddHours(1)}");
                }
            }
        }
    }
}
