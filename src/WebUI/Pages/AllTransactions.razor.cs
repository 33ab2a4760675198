/*
 * Blazor page at /AllTransactions that shows a wallet's total received and sent in BTC, a chart
 * canvas and one TxListItem per transaction, all read from the injected WalletDataProvider. The
 * render tree is built by hand and shows whatever the fields hold at that moment. After the first
 * render, SetAllData converts the provider's satoshi totals to BTC, hands them to a JavaScript
 * chart function and asks for a rerender. Later updates arrive through the provider's refresh
 * event. OnInitializedAsync subscribes to that event and Dispose unsubscribes, so both must stay
 * paired.
 */
using System;
using System.Threading.Tasks;
using SyviTra.Models;
using SyviTra.Services;
using SyviTra.WebUI.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using NBitcoin;

namespace SyviTra.WebUI.Pages
{
    [Route("/AllTransactions")]
    public class AllTransactions : ComponentBase, IDisposable
    {
        /// <summary>
        /// Price cast from the provider, passed unchanged to every TxListItem so each row can value
        /// its own amount.
        /// </summary>
        private decimal _currentPrice;
     
        /// <summary>
        /// Received plus sent, used only as the third chart value and never rendered as text.
        /// </summary>
        private decimal _sum;
        private decimal _totalIn;
        private decimal _totalOut;

        [Inject] private WalletDataProvider _walletDataProvider { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private AppState AppState { get; set; }
        [Inject] private CustomAuthenticationProvider CustomAuthenticationProvider { get; set; }
        [Inject] private IJSRuntime JsRuntime { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed per source position so Blazor's diff can match frames
            // between renders. When editing, keep them constant and increasing rather than
            // computing them.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "container");
            builder.AddMarkupContent(2, "\r\n    <br>\r\n");

            // A null TxModels makes this comparison false, so the totals block, not the empty
            // message, renders while data is missing.
            if (_walletDataProvider.TxModels?.Count == 0)
            {
                builder.AddContent(3, "        ");
                builder.AddMarkupContent(4, "<p class=\"text-center card-body \">No Recent Transactions...</p>\r\n");
            }
            else
            {
                builder.AddContent(5, "        ");
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "row");
                builder.AddMarkupContent(8, "\r\n\r\n\r\n            <canvas id=\"myChart\"></canvas>\r\n            ");

                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "col-12 col-sm-8 col-md-6 col-lg-5 col-xl-4 mx-auto text-center");
                builder.AddMarkupContent(11, "\r\n\r\n\r\n                <br>\r\n                ");

                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "row");
                builder.AddMarkupContent(14, "\r\n                    ");

                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "col-6");
                builder.AddMarkupContent(17, "\r\n                        ");
                builder.AddMarkupContent(18, "<span class=\"font-weight-light\">Total IN</span>\r\n                        <br>\r\n                        ");
                builder.OpenElement(19, "span");
                builder.AddContent(20, " ");
                // Shows 0 on the first render, because SetAllData only runs after that render has
                // finished.
                builder.AddContent(21, _totalIn);
                builder.AddContent(22, " BTC");
                builder.CloseElement();
                builder.AddMarkupContent(23, "\r\n\r\n\r\n\r\n                    ");
                builder.CloseElement();

                builder.AddMarkupContent(24, "\r\n                    ");

                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "col-6");
                builder.AddMarkupContent(27, "\r\n                        ");
                builder.AddMarkupContent(28, "<span class=\"font-weight-light\">Total OUT</span>\r\n                        <br>\r\n                        ");
                builder.OpenElement(29, "span");
                builder.AddContent(30, _totalOut);
                builder.AddContent(31, " BTC");
                builder.CloseElement();
                builder.AddMarkupContent(32, "\r\n                    ");
                builder.CloseElement();

                builder.AddMarkupContent(33, "\r\n\r\n\r\n                ");
                builder.CloseElement();

                builder.AddMarkupContent(34, "\r\n                <hr class=\"border-bottom\">\r\n\r\n                <br>\r\n\r\n\r\n            ");
                builder.CloseElement();

                builder.AddMarkupContent(35, "\r\n\r\n        ");
                builder.CloseElement();
                builder.AddMarkupContent(36, "\r\n");
            }

            builder.AddMarkupContent(37, "\r\n");

            // Null compares false here too, so no rows are rendered until the provider has a list.
            if (_walletDataProvider.TxModels?.Count > 0)
            {
                try
                {
                    foreach (TransactionModel tx in _walletDataProvider.TxModels)
                    {
                        builder.AddContent(38, "                ");
                        // Every row reuses sequence numbers 38 to 46 and has no key, so rows are
                        // matched to earlier ones by position.
                        builder.OpenComponent<TxListItem>(39);
                        builder.AddAttribute(40, "Time", tx.Time);
                        builder.AddAttribute(41, "CurrentPrice", _currentPrice);
                        builder.AddAttribute(42, "Incoming", tx.Incoming);
                        builder.AddAttribute(43, "Amount", tx.Value);
                        builder.AddAttribute(44, "Confirmations", tx.Confirmations);
                        builder.AddAttribute(45, "TransactionId", tx.TxId);
                        builder.CloseComponent();
                        builder.AddMarkupContent(46, "\r\n");
                    }
                }
                catch
                {
                }
            }

            builder.AddMarkupContent(47, "\r\n");
            builder.CloseElement();
        }

        protected override Task OnInitializedAsync()
        {
            // Unsubscribed in Dispose. Without that, the provider would keep calling back into
            // this page after it is left.
            _walletDataProvider.RefreshDataEventHandler += WalletDataProviderOnRefreshDataEventHandler;
            return base.OnInitializedAsync();
        }

        /// <summary>
        /// Removes the subscription made in OnInitializedAsync, so the provider stops calling back
        /// into a page that has been left.
        /// </summary>
        public void Dispose()
        {
            _walletDataProvider.RefreshDataEventHandler -= WalletDataProviderOnRefreshDataEventHandler;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // SetAllData itself triggers a rerender, and that later render arrives with
            // firstRender false, so this guard stops a render loop. Later refreshes come only from
            // the provider's event.
            if (!firstRender) return;
            await SetAllData();
        }


        /// <summary>
        /// Uses async void because it must match the event's signature. Any exception from the
        /// awaited work is caught and logged, since nothing awaits this method.
        /// </summary>
        private async void WalletDataProviderOnRefreshDataEventHandler(object sender, EventArgs e)
        {
            try
            {
                await SetAllData();

                if (_walletDataProvider.TxModels is not null)
                    foreach (TransactionModel txm in _walletDataProvider.TxModels)
                    {
                        // Runs after SetAllData has already requested a render, so only the render
                        // at the end of this method is sure to show the converted times.
                        txm.Time = txm.Time.ToLocalTime();
                    }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
            }

            // InvokeAsync runs StateHasChanged on the component's dispatcher, because the event
            // may be raised outside it.
            await InvokeAsync(StateHasChanged);
        }

        private async Task SetAllData()
        {
            // Read again on every refresh, so rows get the newest price at the next render.
            _currentPrice = (decimal) _walletDataProvider.CurrentPrice;
            // Values are in satoshis. For example, 150,000,000 satoshis becomes 1.5 BTC. Until the
            // wallet's data has loaded (or while the server can't be reached) both are 0.
            _totalIn = Money.Satoshis(_walletDataProvider.XpubDetails?.TotalReceived ?? 0).ToDecimal(MoneyUnit.BTC);
            _totalOut = Money.Satoshis(_walletDataProvider.XpubDetails?.TotalSent ?? 0).ToDecimal(MoneyUnit.BTC);
            // Total moved in both directions, not a balance. For example, 1.5 BTC in plus 0.4 BTC
            // out gives 1.9.
            _sum = _totalOut + _totalIn;

            // Sent as a single array argument in the order in, out, sum, which the script receives
            // positionally.
            decimal[] chartValues = {_totalIn, _totalOut, _sum};
            try
            {
                // JS interop is called here, after a render, where the browser runtime is
                // reachable. A failure is logged and the method still goes on to rerender the
                // totals.
                await JsRuntime.InvokeVoidAsync("initAllTransactionCharts", chartValues);
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
            }

            // Requests the render that shows the new totals, since the field updates above do not
            // trigger one by themselves.
            await InvokeAsync(StateHasChanged);
        }
    }
}
