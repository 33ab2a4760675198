/*
 * Holds the wallet's on-chain and market data in public fields and keeps them fresh for the views.
 * Wallet data comes from the block explorer API for the stored wallet's xpub, and price history
 * and supported currencies come from CoinGecko. Each wallet or market refresh ends by raising
 * RefreshDataEventHandler with a null sender. The constructor starts the first loads without
 * awaiting them and then starts repeating timers, so fields may be null or stale until a refresh
 * completes. The default currency and the PIN live in platform secure storage.
 */
using CoinGecko.Clients;
using SyviTra.Models;
using NBitcoin;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using SyviTra.BlockBookApi.Models;

namespace SyviTra.Services
{
    public class WalletDataProvider
    {
        public WalletService WalletService = new WalletService();
        public event EventHandler RefreshDataEventHandler;
        public event EventHandler WalletDataEventHandler;

        /// <summary>
        /// Each read creates a new Api instance; none is kept between calls.
        /// </summary>
        public BlockBookApi.Api Api => new BlockBookApi.Api();
        
        public BlockBookApi.Models.XpubDetails XpubDetails;
        public BlockBookApi.Models.XpubTransactions XpubTransactions;
        public UserWallet LocalWallet;
        public List<Utxo> UtxoList;
        public List<BitcoinSecret> UtxoBitcoinSecrets;
        public string Pin { get; set; }

        public long Balance;
        public string UnusedAddress;
        public string UnusedChangeAddress;
        
        public List<decimal?[]> ChartPrice24H;
        public double CurrentPrice;
        public double PriceChange24H;

        public ObservableCollection<TransactionModel> TxModels { get; set; }


        // Currency data
        public List<string> SupportedCurrencies;
        public string DefaultCurrency = "USD";
        public string DefaultCurrencyNativeSign = "$";


        private CoinGeckoClient _coinsClient;

        public WalletDataProvider()
        {
            SetGeckoClient();

            // SetGeckoClient has to run first because GetMarketDataAsync uses _coinsClient; the
            // three tasks run concurrently in no fixed order, and the constructor returns before
            // they finish.
            Task.WhenAll(new[] { UpdateAll(), SetDefaults(), GetMarketDataAsync() });

            StartBackgroundDataService();
        }

        async Task SetDefaults()
        {
            // A missing key yields null, which is the first-run case that seeds USD and $ before
            // re-reading both values.
            this.DefaultCurrency = await SecureStorage.GetAsync("DefaultCurrency");
            if (this.DefaultCurrency == null)
            {
                await SecureStorage.SetAsync("DefaultCurrency", "USD");
                await SecureStorage.SetAsync("DefaultCurrencyNativeSign", "$");
                
                this.DefaultCurrency = await SecureStorage.GetAsync("DefaultCurrency");
                this.DefaultCurrencyNativeSign = await SecureStorage.GetAsync("DefaultCurrencyNativeSign");
            }
            else
            {
                this.DefaultCurrency = await SecureStorage.GetAsync("DefaultCurrency");
                this.DefaultCurrencyNativeSign = await SecureStorage.GetAsync("DefaultCurrencyNativeSign");
            }
        }

        public async Task UpdateAll()
        {
            await Task.WhenAll(new[] { GetWalletDataAsync() });
        }

        /// <summary>
        /// Sets the Pin
        /// </summary>
        /// <param name="pin"></param>
        public static async void SetPin(string pin)
        {
            // The method is async void, so callers cannot wait for the write or observe its
            // failure.
            await SecureStorage.SetAsync("Pin", pin);
        }

        /// <summary>
        /// Gets stored pin
        /// </summary>
        /// <returns>Stored PIN stored in decrypted format.</returns>
        public static async Task<string> GetPin()
        {
            return await SecureStorage.GetAsync("Pin");
        }

        /// <summary>
        /// Gets and sets latest wallet data.
        /// </summary>
        private async Task GetWalletDataAsync()
        {
            // The fetch runs on the thread pool and any exception is swallowed, so a failed step
            // leaves the later fields at their previous values while DataRefreshed below still
            // fires.
            await Task.Run(() =>
            {
                try
                {
                    LocalWallet = this.WalletService.UserWallet;

                    UtxoList = Api.GetUtxo(LocalWallet.XPub);
                    UtxoBitcoinSecrets = this.WalletService.GetUnspentSecrets(this.UtxoList);

                    XpubTransactions = Api.GetTransactionsFromXpub(LocalWallet.XPub);
                    XpubDetails = Api.GetXpubDetails(LocalWallet.XPub);
                    // Balance counts unconfirmed funds together with confirmed ones.
                    Balance = XpubDetails.Balance + XpubDetails.UnconfirmedBalance;

                    UnusedAddress = this.WalletService.GetUnusedAddress(XpubDetails);
                    UnusedChangeAddress = this.WalletService.GetUnusedChangeAddress(XpubDetails);

                    // Rows are priced with whatever CurrentPrice holds now, which is zero until
                    // the market data has loaded once.
                    TxModels = GetTxForModelView(this.XpubTransactions, (decimal)CurrentPrice);
                }
                catch
                {

                }
                

            });
            DataRefreshed();
        }

        /// <summary>
        /// Get estimated fee per KB
        /// </summary>
        /// <returns>fee</returns>
        private decimal GetFee()
        {
            // Divides the explorer's estimate for a 5-block target by 3.5 and rounds the result to
            // a whole number; if that rounds to zero or below, the unrounded 8-decimal value is
            // returned, e.g. 0.0007 becomes 0.0002 rather than 0, while 35 becomes 10.
            decimal feeRate = Api.GetEstimateFee(5) / 3.5m;
            var stringFee = feeRate.ToString("F8");
            var roundFee = Decimal.Round(decimal.Parse(stringFee));
            if (roundFee <= 0)
            {
                return decimal.Parse(stringFee);
            }
            return roundFee;
        }
        
        //Market data
        private async Task GetMarketDataAsync()
        {
            try
            {
                //One day chart info
                CoinGecko.Entities.Response.Coins.MarketChartById marketDataFor24H =
                    await _coinsClient.CoinsClient.GetMarketChartsByCoinId("bitcoin", DefaultCurrency.ToLower(), "1");

                ChartPrice24H = marketDataFor24H.Prices.ToList();

                // The current price is the last element of the last chart point; with no points,
                // the null taken from the empty array fails the cast and the catch keeps the old
                // values.
                CurrentPrice = (double)(marketDataFor24H.Prices.LastOrDefault() ?? Array.Empty<decimal?>()).LastOrDefault();

                //supported currencies
                SupportedCurrencies = await _coinsClient.SimpleClient.GetSupportedVsCurrencies();

            }catch{}

            DataRefreshed();
        }

        private async Task UpdateDefaultCurrency()
        {
            this.DefaultCurrency = await SecureStorage.GetAsync("DefaultCurrency");
            this.DefaultCurrencyNativeSign = await SecureStorage.GetAsync("DefaultCurrencyNativeSign");
        }

        private void StartBackgroundDataService()
        {
            //Content Data async call (10 sec)
            Device.StartTimer(TimeSpan.FromSeconds(10), () =>
            {
                // Each tick starts the refresh without awaiting it, so a slow refresh can overlap
                // the next tick; returning true keeps the timer repeating.
                _ = Task.Run(async () =>
                {
                    await UpdateAll();
                });

                return true;
            });

            //Marked data async call (30 sec)
            Device.StartTimer(TimeSpan.FromSeconds(30), () =>
            {
                Console.WriteLine($"BG time {DateTime.Now}");
                _ = Task.Run(async () =>
                {
                    await GetMarketDataAsync();
                });

                return true;
            });
        }
        private void DataRefreshed()
        {
            RefreshDataEventHandler?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Re-reads the stored currency before fetching market data so the chart uses the new
        /// currency; RefreshDataEventHandler fires once inside GetMarketDataAsync and again here,
        /// then WalletDataEventHandler fires.
        /// </summary>
        public async void WalletDataRefreshed()
        {
            await UpdateDefaultCurrency();
            await GetMarketDataAsync();
            DataRefreshed();
            WalletDataEventHandler?.Invoke(null, EventArgs.Empty);
        }

        private ObservableCollection<TransactionModel> GetTxForModelView(BlockBookApi.Models.XpubTransactions xpubTransactions, decimal currentPrice)
        {
            // Wallet ownership is judged by the names of the xpub's tokens, so XpubDetails must
            // have been loaded before this runs.
            var tokensNames = XpubDetails.Tokens.Select(_ => _.Name).ToList();
            var txList = new ObservableCollection<TransactionModel>();

            if (xpubTransactions.Transactions == null) return txList;

            foreach (var transaction in xpubTransactions.Transactions)
            {
                var confirmations = transaction.Confirmations;
                if (transaction.Confirmations >=6) confirmations = 6;
                long value = 0;
                TransactionModel txModel;
                bool incoming = false;

                foreach (var vin in transaction.Vin)
                {
                    value += vin.Value;
                    // The flag tells whether any input belonged to the wallet, which makes the
                    // transaction outgoing.
                    incoming |= vin.Addresses.Any(tokensNames.Contains);
                }

                // For outgoing transactions the value becomes the inputs minus the fee minus the
                // outputs returning to the wallet, e.g. inputs of 100000, a fee of 1000 and change
                // of 40000 leave 59000 satoshis sent.
                value -= transaction.Fees;

                if (incoming == true)
                {
                    foreach (var vout in transaction.Vout)
                    {
                        // Here the flag is reused for each output to mark the outputs paid back to
                        // the wallet.
                        incoming = vout.Addresses.Any(tokensNames.Contains);
                        if (incoming == true)
                        {
                            value -= vout.Value;
                        }
                    }

                    txModel = new TransactionModel
                    {
                        Time = UnixTimeToDateTime(transaction.BlockTime),
                        Value = new Money(value).ToUnit(MoneyUnit.BTC),
                        Confirmations = confirmations,
                        Price = (new Money(value).ToUnit(MoneyUnit.BTC)) * currentPrice,
                        Incoming = false,
                        TxId = transaction.Txid,
                        Fee = transaction.Fees,
                        SourceAddressList = transaction.Vin.SelectMany(vin => vin.Addresses).ToArray(),
                        DestinationAddressList = transaction.Vout.SelectMany(vout => vout.Addresses).ToArray()
                    };
                }
                else
                {
                    // With no wallet input, the value is rebuilt from the outputs alone, as the
                    // sum paid to wallet addresses.
                    value = 0;
                    foreach (var vout in transaction.Vout)
                        if (vout.Addresses.Any(tokensNames.Contains))
                            value += vout.Value;

                    txModel = new TransactionModel
                    {
                        Time = UnixTimeToDateTime(transaction.BlockTime),
                        Value = new Money(value).ToUnit(MoneyUnit.BTC),
                        Confirmations = confirmations,
                        Price = (new Money(value).ToUnit(MoneyUnit.BTC)) * currentPrice,
                        Incoming = true,
                        TxId = transaction.Txid,
                        Fee = transaction.Fees,
                        SourceAddressList = transaction.Vin.SelectMany(vin => vin.Addresses).ToArray(),
                        DestinationAddressList = transaction.Vout.SelectMany(vout => vout.Addresses).ToArray()
                    };
                }
                txList.Add(txModel);
            }

            return txList;
        }

        private void SetGeckoClient()
        {
            //Setting custom client
            var clienthandler = new HttpClientHandler()
            {
                ClientCertificateOptions = ClientCertificateOption.Manual
            };

            // Manual means the handler attaches no client certificate by itself.
            var client = new HttpClient(clienthandler);

            _coinsClient = new CoinGeckoClient(client);
        }

        private DateTime UnixTimeToDateTime(long unixtime)
        {
            // Block times are seconds since the Unix epoch in UTC and are converted to device
            // local time, e.g. 3600 is one hour after the epoch.
            var dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var toTs = TimeSpan.FromSeconds(unixtime);
            return dt.Add(toTs).ToLocalTime();
        }
    }
}
