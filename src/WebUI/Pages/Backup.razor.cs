/*
 * Blazor page at /backup that shows the local wallet's mnemonic and checks the user's retyped
 * words against it. On first render it logs the user out unless NavigationUrl is already "backup",
 * then splits the mnemonic on spaces and re-renders. VerifyBackup compares the 24 entered slots
 * with the mnemonic in order and stops at the first empty or wrong word. It marks the wallet
 * backed up only when every word matches.
 */
using SyviTra.Services;
using SyviTra.WebUI.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System;
using System.Threading.Tasks;

namespace SyviTra.WebUI.Pages
{
    [Route("/backup")]
    public partial class Backup
    {
        [Inject] private Services.IAccountService _accountService { get; set; }
        [Inject] private Services.WalletDataProvider _walletDataProvider { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private AppState AppState { get; set; }
        [Inject] private CustomAuthenticationProvider CustomAuthenticationProvider { get; set; }
        [Inject] private IJSRuntime JsRuntime { get; set; }

        /// <summary>
        /// The verify loop reads _words at the same index as each slot, so the mnemonic needs at
        /// least 24 words.
        /// </summary>
        private readonly string[] _wordsCheck = new string[24];
        private string[] _words;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                if (AppState.NavigationUrl != "backup")
                {
                    _accountService.LogoutAsync();
                }

                AppState.NavigationUrl = "backup";
                _words = _walletDataProvider.LocalWallet.Mnemonic.Split(" ");
                // _words is set after the first render, so without this re-render the words would
                // not appear until something else triggered one.
                _ = this.InvokeAsync(this.StateHasChanged);
            }

            await base.OnAfterRenderAsync(firstRender);
        }

        private async Task VerifyBackup()
        {
            bool success = false;
            for (int i = 0; i < _wordsCheck.Length; i++)
            {
                string currentWord = _wordsCheck[i];
                var correctWord = _words[i];

                // A null slot was never filled; positions are reported 1-based, so index 0 shows
                // as position 1.
                if (currentWord == null)
                {
                    success = false;
                    AppState.NotificationService.ShowNotification("Backup Error", $"Word at position {i+1} is empty.",  NotificationsTop.NotificationType.Warning, 4000);
                    break;
                }

                // The comparison ignores case under the current culture, so "Apple" matches
                // "apple".
                if (currentWord.Equals(correctWord, StringComparison.CurrentCultureIgnoreCase) == false)
                {
                    success = false;
                    AppState.NotificationService.ShowNotification("Backup Error", $"Check your word at position {i+1} .",  NotificationsTop.NotificationType.Warning, 4000);
                    break;
                }
                else
                {
                    success = true;
                }
            }

            // Any failure breaks out with success false, so success is true only after all 24
            // words have matched.
            if (success)
            {
                AppState.NotificationService.ShowNotification("Backup Verified", $"Well done! Your wallet is backed up!",  NotificationsTop.NotificationType.Success, 4000);
                await AppState.SetWalletBackedUpAsync();
            }
        }
    }
}
