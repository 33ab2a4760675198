/*
 * Renders each page of the web interface inside the main layout through bUnit and checks what it
 * shows, what it stores in SecureStorage and where it navigates. Every test builds its own context
 * from the shared fixture, so all pages use the fixture's one provider and ledger server. Tests
 * that depend on wallet data first switch the provider with UseWallet. Most tests clear the
 * storage keys they check before starting, because storage persists across the collection.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using SyviTra.Services;
using SyviTra.WebUI.Pages;
using SyviTra.WebUI.Shared;
using Xamarin.Essentials;
using Xunit;

namespace SyviTra.Tests
{
    [Collection("app")]
    public class PageTests
    {
        private readonly AppFixture _app;

        public PageTests(AppFixture app) => _app = app;

        /// <summary>
        /// Single throws when no button, or more than one, contains the text, so the label must be
        /// unique on the page.
        /// </summary>
        private static void Click(IRenderedComponent<MainLayout> cut, string text) =>
            cut.FindAll("button").Single(b => b.TextContent.Contains(text)).Click();

        [Fact]
        public async Task SetupPassword_StoresOnlyTwoEqualNonEmptyPasswords()
        {
            // Starts with no stored password, so the first checks see none saved.
            SecureStorage.Remove("Password");
            using var context = _app.Context();
            var appState = context.Services.GetRequiredService<AppState>();
            var cut = context.Render<SetupPassword>();

            cut.Find("button").Click();
            Assert.Contains("can't be empty", cut.Markup);
            // The two inputs must match; changing only the second to "one" below is what makes
            // them equal.
            cut.FindAll("input")[0].Change("one");
            cut.FindAll("input")[1].Change("two");
            cut.Find("button").Click();
            Assert.Contains("don't match", cut.Markup);
            Assert.Null(await appState.GetPasswordAsync());

            cut.FindAll("input")[1].Change("one");
            cut.Find("button").Click();
            Assert.Equal("one", await appState.GetPasswordAsync());
            var navigation = context.Services.GetRequiredService<BunitNavigationManager>();
            // The latest navigation forces a full page load after the password is set.
            Assert.True(navigation.History.First().Options.ForceLoad);
        }

        [Fact]
        public async Task Login_LocksOutAfterSixFailuresAndSignsInWithTheRightPassword()
        {
            // Clearing both keys resets the counter to its start of 6 attempts and removes any
            // lock.
            SecureStorage.Remove("attempts");
            SecureStorage.Remove("attemptsDate");
            using var context = _app.Context();
            var appState = context.Services.GetRequiredService<AppState>();
            await appState.SetPasswordAsync("right");
            var navigation = context.Services.GetRequiredService<BunitNavigationManager>();
            var cut = AppFixture.RenderPage<Home>(context, signedIn: false);
            void Try(string password)
            {
                cut.Find("input[type=password]").Change(password);
                Click(cut, "Login");
            }

            Try("wrong");
            // The counter counts down: one failure leaves 5 of 6.
            Assert.Equal("5", await SecureStorage.GetAsync("attempts"));
            Assert.Contains("Something went wrong", cut.Markup);
            for (var i = 0; i < 5; i++) Try("wrong");
            var lockedUntil = DateTime.Parse(await SecureStorage.GetAsync("attemptsDate"));
            // The sixth failure locks login for about an hour; a minute of margin on either side
            // absorbs the time the test takes.
            Assert.InRange(lockedUntil, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));

            Try("right");
            Assert.Contains("You have to wait", cut.Markup);
            // While locked, even the right password only shows the wait message, and Home is not
            // rendered.
            Assert.Empty(cut.FindComponents<Home>());

            // A lock end one minute in the past ends the lockout; the new render then reports the
            // full 6 attempts.
            await SecureStorage.SetAsync("attemptsDate", $"{DateTime.UtcNow.AddMinutes(-1)}");
            cut = AppFixture.RenderPage<Home>(context, signedIn: false);
            cut.WaitForAssertion(() => Assert.Contains("Remember you have 6 attempts.", cut.Markup));
            Try("right");
            cut.WaitForAssertion(() => Assert.Single(cut.FindComponents<Home>()));
            Assert.Equal("/", navigation.History.First().Uri);
            // A successful login restores the counter to 6.
            Assert.Equal("6", await SecureStorage.GetAsync("attempts"));

            // With NavigationUrl set, the next login goes to that page instead of "/". LogoutAsync
            // runs on the renderer's dispatcher through InvokeAsync.
            appState.NavigationUrl = "backup";
            await cut.InvokeAsync(() => context.Services.GetRequiredService<IAccountService>().LogoutAsync());
            Try("right");
            cut.WaitForAssertion(() => Assert.Equal("backup", navigation.History.First().Uri));
        }

        [Fact]
        public async Task Home_ShowsBalanceFiatValueAndReceiveAddress()
        {
            await _app.UseWallet(_app.Main);
            using var context = _app.Context();
            var cut = AppFixture.RenderPage<Home>(context);

            // The balance is 3,190,000 sat: 2,000,000 + 500,000 from the second funding plus the
            // 690,000 sat change of the fixture's spend.
            Assert.Contains("0.0319 BTC", cut.Markup);
            // The fiat value uses the current USD price of 60,000, formatted with "N" in the
            // current culture.
            Assert.Contains((0.0319m * 60_000m).ToString("N"), cut.Markup);
            // The receive address is index 2, since indexes 0 and 1 already have transactions.
            Assert.Contains(AppFixture.Address(_app.Main, 0, 2), cut.Markup);
        }

        [Fact]
        public async Task AllTransactions_ShowsTotalsAndOneItemPerTransaction()
        {
            await _app.UseWallet(_app.Main);
            using var context = _app.Context();
            var cut = AppFixture.RenderPage<AllTransactions>(context);

            // The first total matches 1,000,000 + 2,500,000 received plus 690,000 change, or
            // 4,190,000 sat. The second, 0.01 BTC, matches the 1,000,000 sat coin spent.
            cut.WaitForAssertion(() => Assert.Contains($"{0.0419m} BTC", cut.Markup));
            Assert.Contains($"{0.01m} BTC", cut.Markup);
            context.JSInterop.VerifyInvoke("initAllTransactionCharts");
            var items = cut.FindComponents<TxListItem>();
            // There are two fundings and one spend; the spend appears once, as outgoing 0.003 BTC
            // (300,000 sat).
            Assert.Equal(3, items.Count);
            Assert.Single(items, item => !item.Instance.Incoming && item.Instance.Amount == 0.003m);

            // Left, the page no longer answers the provider's refreshes.
            await context.DisposeComponentsAsync();
            // The chart-call count before the refresh is the baseline the next assertion compares
            // with.
            var charts = context.JSInterop.Invocations["initAllTransactionCharts"].Count;
            await _app.Provider.UpdateAll();
            Assert.Equal(charts, context.JSInterop.Invocations["initAllTransactionCharts"].Count);

            // Before the wallet's data has loaded, or while the server can't be reached, the totals are 0.
            _app.Provider.XpubDetails = null;
            try
            {
                cut = AppFixture.RenderPage<AllTransactions>(context);
                // Both totals appear as spans that read exactly "0 BTC".
                cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("span").Count(span => span.TextContent.Trim() == "0 BTC")));
            }
            finally
            {
                // Reloads the wallet data so later tests find XpubDetails set again.
                await _app.Provider.UpdateAll();
            }
        }

        [Fact]
        public async Task Send_WarnsOnEmptyInputsFillsAllAndSendsTwoPaymentsInARow()
        {
            await _app.UseWallet(_app.Sender);
            // The number box sends a dot whatever the culture; a comma culture reads it the same.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            using var context = _app.Context();
            var cut = AppFixture.RenderPage<Send>(context);

            Click(cut, "SEND");
            Assert.Contains("Amount can't be 0.", cut.Markup);
            Assert.Contains("Incorrect Address!", cut.Markup);

            // The paragraph starting with "All" fills in the whole balance, 1,500,000 sat, with no
            // fee taken off in the box.
            cut.FindAll("p").Single(p => p.TextContent.StartsWith("All")).Click();
            Assert.Equal("0.015", cut.Find("#amount").GetAttribute("value"));

            cut.Find("input[name=address]").Change(AppFixture.Outsider);
            cut.Find("#amount").Input("0.001");
            Assert.Equal("0.001", cut.Find("#amount").GetAttribute("value"));
            // ClickAsync waits for the send handler to finish, so success and the cleared fields
            // are checked after the send.
            await cut.FindAll("button").Single(b => b.TextContent.Contains("SEND")).ClickAsync(new MouseEventArgs());
            Assert.Contains("Transaction Success!", cut.Markup);
            Assert.Equal("", cut.Find("input[name=address]").GetAttribute("value"));
            Assert.Equal("0", cut.Find("#amount").GetAttribute("value"));

            // The second payment, at once, spends what the first left.
            cut.Find("input[name=address]").Change(AppFixture.Outsider);
            cut.Find("#amount").Input("0.002");
            // Both payments must then show as outgoing after the refresh below.
            Click(cut, "SEND");
            await _app.Provider.UpdateAll();
            Assert.Single(_app.Provider.TxModels, tx => !tx.Incoming && tx.Value == 0.001m);
            Assert.Single(_app.Provider.TxModels, tx => !tx.Incoming && tx.Value == 0.002m);
        }

        [Fact]
        public async Task Backup_WarnsAtTheFirstEmptyOrWrongWordAndMarksTheWalletBackedUp()
        {
            await _app.UseWallet(_app.Main);
            SecureStorage.Remove("WalletBackedUp");
            using var context = _app.Context();
            // With NavigationUrl at "backup" the page shows the words at once; after navigating to
            // "/" below, it asks for the password instead.
            context.Services.GetRequiredService<AppState>().NavigationUrl = "backup";
            var cut = AppFixture.RenderPage<Backup>(context);
            var words = _app.Main.Split(' ');
            cut.WaitForAssertion(() => Assert.Contains($"24. {words[23]}", cut.Markup));

            Click(cut, "Verify Backup");
            // Positions count from 1, and the check stops at the first problem.
            Assert.Contains("Word at position 1 is empty.", cut.Markup);
            // Words are entered in upper case, so the comparison ignores case; only position 5
            // (index 4) is wrong.
            for (var i = 0; i < 24; i++) cut.FindAll("input[type=text]")[i].Change(i == 4 ? "wrong" : words[i].ToUpperInvariant());
            Click(cut, "Verify Backup");
            Assert.Contains("Check your word at position 5", cut.Markup);
            // A failed check stores nothing.
            Assert.Null(await SecureStorage.GetAsync("WalletBackedUp"));

            cut.FindAll("input[type=text]")[4].Change(words[4]);
            Click(cut, "Verify Backup");
            Assert.Contains("Your wallet is backed up!", cut.Markup);
            Assert.Equal("true", await SecureStorage.GetAsync("WalletBackedUp"));

            // Left for Home and opened again, Backup asks for the password again.
            context.Services.GetRequiredService<BunitNavigationManager>().NavigateTo("/");
            cut = AppFixture.RenderPage<Backup>(context);
            cut.WaitForAssertion(() => Assert.NotNull(cut.Find("input[type=password]")));
        }

        [Fact]
        public async Task Restore_RefusesANonMnemonicAndSwitchesToAGoodOne()
        {
            await _app.UseWallet(_app.Main);
            using var context = _app.Context();
            var cut = AppFixture.RenderPage<Restore>(context);
            void Enter(string words)
            {
                var list = words.Split(' ');
                for (var i = 0; i < 24; i++) cut.FindAll("input[type=text]")[i].Change(list[i]);
            }

            // Every "abandon" is a list word, but 24 of them fail the BIP39 checksum, so this is
            // not a mnemonic.
            Enter(string.Join(" ", Enumerable.Repeat("abandon", 24)));
            Click(cut, "Restore Backup");
            Assert.Contains("please check your words!", cut.Markup);
            // A refused restore keeps the current wallet.
            Assert.Equal(_app.Main, _app.Provider.WalletService.UserWallet.Mnemonic);

            var words = AppFixture.NewWords();
            Enter(words);
            // A key store that can't be written fails the restore, and the loader goes away again.
            var storage = Environment.GetEnvironmentVariable("SECURE_STORAGE_DIR");
            Environment.SetEnvironmentVariable("SECURE_STORAGE_DIR", Path.Combine(storage, "secure-storage.json"));
            try
            {
                await cut.FindAll("button").Single(b => b.TextContent.Contains("Restore Backup")).ClickAsync(new MouseEventArgs());
            }
            finally
            {
                // Restored in finally so the next restore and later tests use the working store.
                Environment.SetEnvironmentVariable("SECURE_STORAGE_DIR", storage);
            }
            Assert.Empty(cut.FindAll(".loader-overlay"));
            Assert.Equal(_app.Main, _app.Provider.WalletService.UserWallet.Mnemonic);

            // Started without awaiting, so the loader overlay can be seen while the restore runs.
            var restoring = cut.FindAll("button").Single(b => b.TextContent.Contains("Restore Backup")).ClickAsync(new MouseEventArgs());
            cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".loader-overlay")));
            await restoring;
            Assert.Empty(cut.FindAll(".loader-overlay"));
            Assert.Contains("successfully recovered", cut.Markup);
            Assert.Equal(words, _app.Provider.WalletService.UserWallet.Mnemonic);
            // Both the service's wallet and the provider's copy switch; the provider stays on
            // these words until another test calls UseWallet.
            Assert.Equal(words, _app.Provider.LocalWallet.Mnemonic);
        }
    }
}
