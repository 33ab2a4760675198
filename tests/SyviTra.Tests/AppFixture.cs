/*
 * Runs one local ledger server for the whole test collection and points the wallet code at it
 * through environment variables. The constructor writes a ledger file that funds three fresh
 * wallets and sets prices, starts the server, and makes one spend from the main wallet. Only then
 * does it install the platform services, restore the main wallet and build the shared provider.
 * Tests switch that provider between wallets with UseWallet and build bUnit contexts with Context
 * and RenderPage; Dispose stops the server and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using NBitcoin;
using SyviTra.Services;
using SyviTra.WebUI.Shared;
using Xamarin.Forms;
using Xunit;

namespace SyviTra.Tests
{
    /// <summary>
    /// Test classes in the "app" collection share one AppFixture, and xUnit runs them one after
    /// another. The shared provider, storage folder and environment variables depend on that.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    /// <summary>
    /// The stand-in server with this suite's own ledger, SecureStorage in a temporary folder, and
    /// one WalletDataProvider, as Program sets them up. Each funded wallet serves its own tests.
    /// </summary>
    public class AppFixture : IDisposable
    {
        /// <summary>
        /// Main's spend sends 300,000 sat to Outsider with a 10,000 sat fee out of a 1,000,000 sat
        /// coin.
        /// </summary>
        public const long MainSpent = 300_000, MainFee = 10_000;
        /// <summary>
        /// A fresh key each run; it funds every wallet and receives every payment the tests make.
        /// </summary>
        public static readonly string Outsider = new NBitcoin.Key().PubKey.GetAddress(ScriptPubKeyType.Legacy, Network.Main).ToString();

        /// <summary>
        /// Main keeps only the spend made here; Sender and Spender are spent by the send tests.
        /// </summary>
        public readonly string Main = NewWords(), Sender = NewWords(), Spender = NewWords();
        public readonly WebApplication Server;
        private readonly string _folder;
        public readonly WalletDataProvider Provider;

        public AppFixture()
        {
            _folder = Directory.CreateTempSubdirectory("syvitra-tests").FullName;
            // Set before anything touches SecureStorage, so all keys land in this run's folder.
            Environment.SetEnvironmentVariable("SECURE_STORAGE_DIR", _folder);
            var data = Path.Combine(_folder, "chain.json");
            File.WriteAllText(data, JsonSerializer.Serialize(new
            {
                funding = new object[]
                {
                    Funding(1_000_000, Address(Main, 0, 0)),
                    Funding(2_000_000, Address(Main, 0, 1), 500_000, Address(Main, 1, 0)),
                    Funding(1_500_000, Address(Sender, 0, 0)),
                    Funding(800_000, Address(Spender, 0, 0), 700_000, Address(Spender, 0, 1)),
                },
                prices = new
                {
                    usd = new[] { new[] { 7200m, 50_000m }, new[] { 60m, 60_000m } },
                    eur = new[] { new[] { 7200m, 45_000m }, new[] { 60m, 55_000m } },
                },
            }));
            // Port 0 lets the system pick a free port; Server.Urls then gives the one in use.
            Server = ChainServer.Program.Create(data, new[] { "--urls", "http://127.0.0.1:0" });
            Server.StartAsync().GetAwaiter().GetResult();
            var url = Server.Urls.First();
            Environment.SetEnvironmentVariable("BLOCKBOOK_URL", url);
            Environment.SetEnvironmentVariable("COINGECKO_URL", url + "/api/v3");
            // Runs before the wallet and provider are made, so the ledger already holds the spend
            // when they first load.
            SpendFromMain();

            // Installed before WalletService and WalletDataProvider are created.
            Device.PlatformServices = new Stubs.ServerPlatformServices();
            new WalletService().RestoreNewWallet(Main).GetAwaiter().GetResult();
            Provider = new WalletDataProvider();
            // Polls every 50 ms for up to 20 seconds for the provider's first price; on timeout
            // the constructor goes on with a price of 0.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (Provider.CurrentPrice == 0 && DateTime.UtcNow < deadline) Task.Delay(50).Wait();
        }

        public static string NewWords() => new Mnemonic(Wordlist.English, WordCount.TwentyFour).ToString();

        /// <summary>
        /// The BIP44 account m/44'/0'/0'. Address derives chain, then index, under it; chain 1 is
        /// the change chain the tests expect.
        /// </summary>
        private static ExtKey Account(string words) => new Mnemonic(words).DeriveExtKey().Derive(new KeyPath("44'/0'/0'"));

        public static string Address(string words, uint chain, uint index) =>
            Account(words).Derive(chain).Derive(index).GetPublicKey().GetAddress(ScriptPubKeyType.Legacy, Network.Main).ToString();

        /// <summary>
        /// Each funding pays one or two outputs; the second is dropped when its address is null.
        /// </summary>
        private static object Funding(long value, string address, long value2 = 0, string address2 = null) => new
        {
            time = 1_790_000_000,
            from = Outsider,
            fee = 1_000,
            outputs = new[] { new { address, value }, new { address = address2, value = value2 } }.Where(o => o.address != null),
        };

        /// <summary>The main wallet pays MainSpent to an outsider, with change to its second change address.</summary>
        private void SpendFromMain()
        {
            var api = new BlockBookApi.Api();
            // Single requires exactly one unspent output at Main's first receive address, found
            // through the account's extended public key.
            var utxo = api.GetUtxo(Account(Main).Neuter().ToString(Network.Main)).Single(u => u.Address == Address(Main, 0, 0));
            var key = Account(Main).Derive(0).Derive(0).PrivateKey;
            var coin = new Coin(new uint256(utxo.Txid), (uint)utxo.Vout, Money.Satoshis(utxo.Value), key.GetScriptPubKey(ScriptPubKeyType.Legacy));
            // Signed with a fixed fee, so the change to Main's second change address is 1,000,000
            // − 300,000 − 10,000 = 690,000 sat.
            var tx = Network.Main.CreateTransactionBuilder().AddCoins(coin).AddKeys(key)
                .Send(BitcoinAddress.Create(Outsider, Network.Main), Money.Satoshis(MainSpent))
                .SetChange(BitcoinAddress.Create(Address(Main, 1, 1), Network.Main))
                .SendFees(Money.Satoshis(MainFee)).BuildTransaction(true);
            api.BroadcastTx(tx.ToHex());
        }

        /// <summary>Makes the provider's wallet the one of these words, with its data loaded.</summary>
        public async Task UseWallet(string words)
        {
            // The provider is shared by every test, so each test selects its wallet and reloads
            // its data first.
            await Provider.WalletService.RestoreNewWallet(words);
            await Provider.UpdateAll();
        }

        /// <summary>A bUnit context with the services registered as Program registers them.</summary>
        public BunitContext Context()
        {
            var context = new BunitContext();
            // Loose mode answers JavaScript calls no test has set up, such as the chart calls,
            // with default values.
            context.JSInterop.Mode = JSRuntimeMode.Loose;
            // bUnit's own stand-in for authorization gives way to the real one, as Program has it.
            context.Services.RemoveAll<IAuthorizationService>();
            context.Services.AddWallet();
            context.Services.AddSingleton(Provider);
            return context;
        }

        /// <summary>Renders the layout with the page as its body, signed in or not.</summary>
        public static IRenderedComponent<MainLayout> RenderPage<TPage>(BunitContext context, bool signedIn = true) where TPage : IComponent
        {
            // Marks the user as authenticated before rendering, so the layout shows the page
            // instead of the login.
            if (signedIn) context.Services.GetRequiredService<CustomAuthenticationProvider>().LoginNotify();
            return context.Render<MainLayout>(parameters => parameters.Add(layout => layout.Body, builder =>
            {
                builder.OpenComponent<TPage>(0);
                builder.CloseComponent();
            }));
        }

        public void Dispose()
        {
            Server.StopAsync().GetAwaiter().GetResult();
            Directory.Delete(_folder, true);
        }
    }
}
