using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyviTra.BlockBookApi.Models;

namespace SyviTra.BlockBookApi
{
    /// <summary>
    /// Blockbook v2 REST client for the server in setting BLOCKBOOK_URL. Its calls are synchronous;
    /// callers run them inside Task.Run.
    /// </summary>
    public class Api
    {
        private static readonly HttpClient Client = new HttpClient();
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            // Blockbook sends amounts as strings of satoshis.
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };

        private readonly string _baseUrl;

        public Api()
        {
            _baseUrl = (Environment.GetEnvironmentVariable("BLOCKBOOK_URL") ?? "http://127.0.0.1:5080").TrimEnd('/');
        }

        public List<Utxo> GetUtxo(string xpub) => Get<List<Utxo>>($"utxo/{xpub}");

        public XpubTransactions GetTransactionsFromXpub(string xpub) => Get<XpubTransactions>($"xpub/{xpub}?details=txs&tokens=used");

        public XpubDetails GetXpubDetails(string xpub) => Get<XpubDetails>($"xpub/{xpub}?details=txs&tokens=used");

        /// <summary>Fee per kB in BTC for confirmation within the given number of blocks.</summary>
        public decimal GetEstimateFee(int blocks) =>
            decimal.Parse(Get<Dictionary<string, string>>($"estimatefee/{blocks}")["result"], CultureInfo.InvariantCulture);

        /// <summary>Sends a signed transaction; returns its id, or throws with the server's error.</summary>
        public string BroadcastTx(string hex)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/v2/sendtx/")
            {
                Content = new StringContent(hex, Encoding.ASCII, "text/plain")
            };
            return Send<Dictionary<string, string>>(request)["result"];
        }

        private T Get<T>(string path) => Send<T>(new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/api/v2/{path}"));

        private static T Send<T>(HttpRequestMessage request)
        {
            using var response = Client.Send(request);
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Blockbook {request.RequestUri.AbsolutePath}: {(int)response.StatusCode} {body}");
            }
            return JsonSerializer.Deserialize<T>(body, JsonOptions);
        }
    }
}
