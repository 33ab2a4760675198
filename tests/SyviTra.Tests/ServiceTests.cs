/*
 * Calls the wallet services directly against the fixture's ledger server and checks the amounts,
 * addresses, stored values and events they produce. The two wallet tests switch the shared
 * provider with UseWallet. The currency test sets the stored currency back to USD when it ends.
 * The wallet-service test points SecureStorage at a folder of its own while it runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using NBitcoin;
using SyviTra.Services;
using Xamarin.Essentials;
using Xunit;

namespace SyviTra.Tests
{
    [Collection("app")]
    public class ServiceTests
    {
        private readonly AppFixture _app;

        public ServiceTests(AppFixture app) => _app = app;

        [Fact]
        public async Task Refresh_LoadsBalanceUtxosAddressesAndTransactionsWithTheirDirection()
        {
            await _app.UseWallet(_app.Main);
            var provider = _app.Provider;

            // The balance is 2,000,000 + 500,000 + 690,000 change; the spent 1,000,000 sat coin no
            // longer counts.
            Assert.Equal(3_190_000, provider.Balance);
            // Each unspent output's private key sits at the same position in UtxoBitcoinSecrets.
            Assert.Equal(provider.UtxoList.Select(u => u.Address),
                provider.UtxoBitcoinSecrets.Select(s => s.GetAddress(ScriptPubKeyType.Legacy).ToString()));
            Assert.Equal(AppFixture.Address(_app.Main, 0, 2), provider.UnusedAddress);
            Assert.Equal(AppFixture.Address(_app.Main, 1, 2), provider.UnusedChangeAddress);
            // In this order: the 300,000 sat spend, then the two-output funding of 2,500,000 sat,
            // then the 1,000,000 sat funding.
            Assert.Equal(new[] { (false, 0.003m), (true, 0.025m), (true, 0.01m) },
                provider.TxModels.Select(tx => (tx.Incoming, tx.Value)).ToArray());
            Assert.Equal(AppFixture.MainFee, provider.TxModels[0].Fee);
        }

        [Fact]
        public async Task TxSender_PaysDestinationChangeAndFeeRateAndTakesTheFeeOutOfAFullBalance()
        {
            await _app.UseWallet(_app.Spender);
            var provider = _app.Provider;
            var change = provider.UnusedChangeAddress;
            // Pays 0.004 BTC (400,000 sat) to Outsider from Spender's 1,500,000 sat, held in two
            // coins. The fee is read for the same 80 passed to the constructor.
            var sender = new TxSender(80, 0.004m, AppFixture.Outsider, provider);
            var fee = Money.Coins(sender.GetTotalFee(80)).Satoshi;
            // The fee grows with that number.
            Assert.True(sender.GetTotalFee(30) < sender.GetTotalFee(180));

            Assert.True(sender.Send());
            await provider.UpdateAll();
            var tx = provider.XpubTransactions.Transactions[0];
            Assert.Equal(fee, tx.Fees);
            Assert.Contains(tx.Vout, o => o.Addresses.Contains(AppFixture.Outsider) && o.Value == 400_000);
            // Change goes to the change address that was unused before the send.
            Assert.Contains(tx.Vout, o => o.Addresses.Contains(change));

            var balance = provider.Balance;
            // This asks for the whole balance, which now includes the first send's change. The
            // sender then takes the fee out of the amount.
            var all = new TxSender(80, Money.Satoshis(balance).ToDecimal(MoneyUnit.BTC), AppFixture.Outsider, provider);
            var allFee = Money.Coins(all.GetTotalFee(80)).Satoshi;
            Assert.True(all.Send());
            await provider.UpdateAll();
            tx = provider.XpubTransactions.Transactions[0];
            Assert.Equal(0, provider.Balance);
            // No change output: the payee gets the balance less the fee.
            Assert.Equal(balance - allFee, Assert.Single(tx.Vout).Value);
        }

        [Fact]
        public async Task WalletService_MakesAWalletRestoresAndRefusesANonMnemonic()
        {
            var shared = Environment.GetEnvironmentVariable("SECURE_STORAGE_DIR");
            // An empty storage folder makes WalletService start with no stored wallet.
            var folder = Directory.CreateTempSubdirectory("syvitra-tests").FullName;
            Environment.SetEnvironmentVariable("SECURE_STORAGE_DIR", folder);
            try
            {
                var service = new WalletService();
                Assert.Equal(24, service.UserWallet.Mnemonic.Split(' ').Length);
                Assert.StartsWith("xpub", service.UserWallet.XPub);
                // A second instance reads the wallet the first one created and stored.
                Assert.Equal(service.UserWallet.Mnemonic, new WalletService().UserWallet.Mnemonic);

                Assert.True(await service.RestoreNewWallet(_app.Sender));
                Assert.Equal(_app.Sender, new WalletService().UserWallet.Mnemonic);
                Assert.False(await service.RestoreNewWallet("not a mnemonic"));
                // A refused restore returns false and leaves the wallet as it was.
                Assert.Equal(_app.Sender, service.UserWallet.Mnemonic);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SECURE_STORAGE_DIR", shared);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public async Task WalletDataRefreshed_ReadsTheStoredCurrencyAndItsPrice()
        {
            var provider = _app.Provider;
            async Task RefreshWith(string currency, string sign)
            {
                await SecureStorage.SetAsync("DefaultCurrency", currency);
                await SecureStorage.SetAsync("DefaultCurrencyNativeSign", sign);
                var raised = new TaskCompletionSource();
                // Uses TrySetResult because the event can be raised more than once before the
                // handler is removed.
                EventHandler handler = (_, _) => raised.TrySetResult();
                provider.WalletDataEventHandler += handler;
                provider.WalletDataRefreshed();
                // WaitAsync throws a TimeoutException if the event has not arrived within 10
                // seconds.
                await raised.Task.WaitAsync(TimeSpan.FromSeconds(10));
                provider.WalletDataEventHandler -= handler;
            }

            try
            {
                await RefreshWith("EUR", "€");
                Assert.Equal("EUR", provider.DefaultCurrency);
                Assert.Equal("€", provider.DefaultCurrencyNativeSign);
                // This is the current EUR price in the fixture's ledger file.
                Assert.Equal(55_000d, provider.CurrentPrice);
            }
            finally
            {
                // Other tests expect USD at 60,000, so the currency is put back even if the
                // asserts fail.
                await RefreshWith("USD", "$");
            }
        }

        [Fact]
        public void StringCipher_RoundTripsAndAWrongPassphraseThrows()
        {
            // Forty repeats make a text far longer than one cipher block.
            var text = string.Concat(Enumerable.Repeat("The quick brown fox jumps over the lazy dog. ", 40));
            Assert.Equal(text, StringCipher.Decrypt(StringCipher.Encrypt(text, "passphrase"), "passphrase"));

            // "secret text" under "passphrase"; a fixed salt and IV keep the wrong key's padding check certain.
            const string cipher = "goPEXXjd3UvhlP9RU5MwbH/LsI8jlsqFyPVDN3k2yretWpn26v1iZyacLNfE7o6A";
            Assert.Equal("secret text", StringCipher.Decrypt(cipher, "passphrase"));
            Assert.Throws<CryptographicException>(() => StringCipher.Decrypt(cipher, "other passphrase"));
        }

        [Fact]
        public async Task Pin_IsStoredAndReadBack()
        {
            WalletDataProvider.SetPin("2580");
            Assert.Equal("2580", await WalletDataProvider.GetPin());
        }
    }
}
