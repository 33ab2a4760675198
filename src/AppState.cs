using System;
using System.Threading.Tasks;
using SyviTra.WebUI.Shared;
using Xamarin.Essentials;

namespace SyviTra
{
    /// <summary>State of one app session (scoped), and the settings kept in SecureStorage.</summary>
    public class AppState
    {
        private const string PasswordKey = "Password";
        private const string WalletBackedUpKey = "WalletBackedUp";

        /// <summary>Where Login goes after signing in; empty for "/".</summary>
        public string NavigationUrl { get; set; } = String.Empty;

        public NotificationsTop NotificationService { get; set; }

        public Loader LoaderService { get; set; }

        /// <summary>The stored password, or null when none is stored yet.</summary>
        public Task<string> GetPasswordAsync() => SecureStorage.GetAsync(PasswordKey);

        public Task SetPasswordAsync(string password) => SecureStorage.SetAsync(PasswordKey, password);

        public static Task SetWalletBackedUpAsync() => SecureStorage.SetAsync(WalletBackedUpKey, "true");

        public Task<string> ReadTextFromClipBoardAsync() => Clipboard.GetTextAsync();
    }
}
