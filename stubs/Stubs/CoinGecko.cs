// Stand-in for the CoinGecko API client package, which is not served: the members the wallet calls,
// making the CoinGecko v3 HTTP calls against the base URL in the setting COINGECKO_URL.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CoinGecko.Entities.Response.Coins;

namespace CoinGecko.Entities.Response.Coins
{
    public class MarketChartById
    {
        /// <summary>
        /// Only prices is read. CoinGecko's market_chart answer also carries market_caps and
        /// total_volumes, which this class drops.
        /// </summary>
        [JsonPropertyName("prices")]
        public decimal?[][] Prices { get; set; }
    }
}

namespace CoinGecko.Clients
{
    public class CoinGeckoClient
    {
        public CoinGeckoClient(HttpClient httpClient)
        {
            var baseUrl = (Environment.GetEnvironmentVariable("COINGECKO_URL") ?? "https://api.coingecko.com/api/v3").TrimEnd('/');
            CoinsClient = new CoinsClient(httpClient, baseUrl);
            SimpleClient = new SimpleClient(httpClient, baseUrl);
        }

        public CoinsClient CoinsClient { get; }
        public SimpleClient SimpleClient { get; }
    }

    public abstract class GeckoApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        protected GeckoApiClient(HttpClient httpClient, string baseUrl)
        {
            _httpClient = httpClient;
            _baseUrl = baseUrl;
        }

        protected async Task<T> GetAsync<T>(string path)
        {
            using var response = await _httpClient.GetAsync($"{_baseUrl}/{path}");
            response.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync());
        }
    }

    public class CoinsClient : GeckoApiClient
    {
        internal CoinsClient(HttpClient httpClient, string baseUrl) : base(httpClient, baseUrl) { }

        public Task<MarketChartById> GetMarketChartsByCoinId(string id, string vsCurrency, string days) =>
            GetAsync<MarketChartById>($"coins/{Uri.EscapeDataString(id)}/market_chart?vs_currency={Uri.EscapeDataString(vsCurrency)}&days={Uri.EscapeDataString(days)}");
    }

    public class SimpleClient : GeckoApiClient
    {
        internal SimpleClient(HttpClient httpClient, string baseUrl) : base(httpClient, baseUrl) { }

        public Task<List<string>> GetSupportedVsCurrencies() => GetAsync<List<string>>("simple/supported_vs_currencies");
    }
}
