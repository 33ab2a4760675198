// Stand-in server for the Blockbook v2 API and the CoinGecko v3 API, answering from a Ledger that
// starts from a JSON data file (setting CHAIN_DATA, data.json beside the program by default).
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace ChainServer
{
    public static class Program
    {
        public const string DefaultUrl = "http://127.0.0.1:5080";

        public static void Main(string[] args)
        {
            var dataFile = Environment.GetEnvironmentVariable("CHAIN_DATA") ?? Path.Combine(AppContext.BaseDirectory, "data.json");
            Create(dataFile, args).Run();
        }

        public static WebApplication Create(string dataFile, string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            {
                builder.WebHost.UseUrls(DefaultUrl);
            }
            var app = builder.Build();
            var ledger = new Ledger(dataFile);

            // The xpub route ignores Blockbook's query options such as details, tokens and page.
            // No estimatefee route is mapped, so Blockbook's /api/v2/estimatefee call gets a 404
            // here.
            app.MapGet("/api/v2/xpub/{xpub}", (string xpub) => Answer(() => ledger.Xpub(xpub)));
            app.MapGet("/api/v2/utxo/{xpub}", (string xpub) => Answer(() => ledger.Utxos(xpub)));
            app.MapPost("/api/v2/sendtx/", async (HttpRequest request) =>
            {
                var hex = await new StreamReader(request.Body).ReadToEndAsync();
                return Answer(() => new { result = ledger.Send(hex) });
            });
            app.MapGet("/api/v3/coins/{id}/market_chart", (string id, string vs_currency, string days) =>
                id == "bitcoin" && ledger.MarketChart(vs_currency, days) is object chart
                    ? Results.Json(chart)
                    : Results.NotFound(new { error = "coin or currency not found" }));
            app.MapGet("/api/v3/simple/supported_vs_currencies", () => ledger.SupportedCurrencies);
            return app;
        }

        private static IResult Answer(Func<object> answer)
        {
            try
            {
                return Results.Json(answer());
            }
            catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is ArgumentException)
            {
                return Results.BadRequest(new { error = e.Message });
            }
        }
    }
}
