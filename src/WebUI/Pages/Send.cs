/*
 * Renders a Blazor page that pays bitcoin from the wallet held by _walletDataProvider, with its
 * markup built by hand in BuildRenderTree. The amount box writes through TypedValue into
 * AmountToSend, whose setter clamps the amount between zero and the balance, and each render works
 * out the remaining balance and fiat values from it. The address comes from typing, a double-click
 * paste or a QR scan, and FeePerByte comes from three priority buttons. SendBtc validates both
 * inputs, checks the amount and fee against the balance, sends through TxSender and resets the
 * form on success. OnInitialized and Dispose add and remove the subscription that re-renders the
 * page on each wallet refresh.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using SyviTra.Services;
using static SyviTra.WebUI.Shared.NotificationsTop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NBitcoin;
using ZXing.Mobile;

namespace SyviTra.WebUI.Pages
{
    /// <summary>
    /// The page is routed at /send and has no markup template, so every element, attribute and
    /// handler is added in BuildRenderTree.
    /// </summary>
    [Route("/send")]
    public class Send : ComponentBase, IDisposable
    {
        [Inject] private WalletDataProvider _walletDataProvider { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private AppState AppState { get; set; }
        [Inject] private CustomAuthenticationProvider CustomAuthenticationProvider { get; set; }
        [Inject] private IJSRuntime JsRuntime { get; set; }
        /// <summary>
        /// Fee rate in satoshis per byte, shown under the priority buttons and passed to TxSender.
        /// It starts at FeePriority.Mid, so the Mid button is active on the first render, and
        /// SetFee is the only method here that changes it.
        /// </summary>
        public int FeePerByte { get; set; } = (int) FeePriority.Mid;

        /// <summary>
        /// Each member's value is the fee rate itself: SetFee casts it straight into FeePerByte,
        /// and the three FeeActive properties compare FeePerByte with these casts to mark the
        /// chosen button.
        /// </summary>
        public enum FeePriority
        {
            Low = 30,
            Mid = 80,
            High = 180
        }

        /// <summary>
        /// Raw text of the amount box, bound through TypedValue. SendBtc and SelectAllBalance write
        /// this field directly to show a new amount without parsing it again.
        /// </summary>
        private string typedValue;
        /// <summary>
        /// Backing field of AmountToSend, in BTC. It is never below zero or above the balance as
        /// read when it was last set.
        /// </summary>
        private decimal _amountToSend;

        /// <summary>
        /// Builds the page on each render. The sequence numbers are fixed constants that Blazor
        /// uses to match old and new frames, so they must stay stable and unique when the markup is
        /// edited. Every figure comes from balance, price and AmountToSend at render time, so any
        /// state change followed by a render updates every display.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The balance is converted from satoshis to BTC, so 150000 satoshis gives 0.0015. The
            // price is then used below to turn each BTC amount into the default currency.
            var balance = Money.Satoshis(_walletDataProvider.Balance).ToDecimal(MoneyUnit.BTC);
            var price = (decimal) _walletDataProvider.CurrentPrice;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "container");
            builder.AddMarkupContent(2, "\r\n    ");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "section mt-4");
            builder.AddMarkupContent(5, "\r\n        ");

            // Balance card
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "card mb-4 shadow");
            builder.AddMarkupContent(8, "\r\n            ");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "card-body border-bottom");
            builder.AddMarkupContent(11, "\r\n                ");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "row");
            builder.AddMarkupContent(14, "\r\n                    ");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "col");
            builder.AddMarkupContent(17, "\r\n                        ");
            builder.OpenElement(18, "h4");
            builder.AddAttribute(19, "class", "mb-0 font-weight-normal");
            builder.AddMarkupContent(20, "\r\n                            <span class=\"mdi mdi-currency-btc \"></span>");
            // BTC figures use the invariant culture so their dot separator matches the number
            // input, while fiat figures use ToString("N") in the current culture.
            builder.AddContent(21, balance.ToString(CultureInfo.InvariantCulture));
            builder.AddMarkupContent(22, "\r\n                        ");
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n                        ");
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "text-mute p-1");
            builder.AddMarkupContent(26, "\r\n                            ");
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "p-1");
            builder.AddContent(29, _walletDataProvider.DefaultCurrencyNativeSign);
            builder.AddContent(30, " ");
            builder.CloseElement();
            builder.AddContent(31, (balance * price).ToString("N"));
            builder.AddMarkupContent(32, "\r\n                        ");
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(34, "\r\n                    ");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "col-auto");
            builder.AddMarkupContent(37, "\r\n                        ");
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScanQrCode));
            builder.AddAttribute(40, "class", "btn btn-outline-warning btn-rounded-54 shadow");
            builder.AddMarkupContent(41, "\r\n                            <span class=\"mdi mdi-qrcode-scan\" style=\"font-size: 22px;\"></span>\r\n                        ");
            builder.CloseElement();
            builder.AddMarkupContent(42, "\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(44, "\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(45, "\r\n            ");

            // Remaining balance
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "card-footer bg-none");
            builder.AddMarkupContent(48, "\r\n                ");
            builder.AddMarkupContent(49, "<p class=\"text-center text-muted border-right border-left\">Remaining</p>\r\n                ");
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "row");
            builder.AddMarkupContent(52, "\r\n\r\n                    ");
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "col text-left");
            builder.AddMarkupContent(55, "\r\n                        ");
            builder.OpenElement(56, "p");
            builder.AddMarkupContent(57, "\r\n                            ");
            // Remaining balance after the amount being entered. Because AmountToSend was clamped
            // to the balance when it was set, this is negative only if a refresh has lowered the
            // balance since then.
            builder.AddContent(58, (balance - AmountToSend).ToString(CultureInfo.InvariantCulture));
            builder.AddMarkupContent(59, "<br>");
            builder.AddMarkupContent(60, "<small class=\"text-mute\">BTC</small>\r\n                        ");
            builder.CloseElement();
            builder.AddMarkupContent(61, "\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(62, "\r\n                    ");
            builder.AddMarkupContent(63, "<div class=\"col text-center\">\r\n                        <button class=\"btn btn-sm btn-outline-light btn-rounded text-center disabled\">\r\n                            <i class=\"mdi mdi-swap-horizontal\"></i>\r\n                        </button>\r\n                    </div>\r\n                    ");
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "col text-right");
            builder.AddMarkupContent(66, "\r\n                        ");
            builder.OpenElement(67, "p");
            builder.AddMarkupContent(68, "\r\n                            ");
            builder.AddContent(69, ((balance - AmountToSend) * price).ToString("N"));
            builder.AddMarkupContent(70, "<br>");
            builder.OpenElement(71, "small");
            builder.AddAttribute(72, "class", "text-mute");
            builder.AddContent(73, _walletDataProvider.DefaultCurrency);
            builder.CloseElement();
            builder.AddMarkupContent(74, "\r\n                        ");
            builder.CloseElement();
            builder.AddMarkupContent(75, "\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(76, "\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(77, "\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(78, "\r\n        ");
            builder.CloseElement();
            builder.AddMarkupContent(79, "\r\n        ");

            // Address and amount
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "row");
            builder.AddMarkupContent(82, "\r\n\r\n            ");
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "col-12 col-md-12 col-lg-6");
            builder.AddMarkupContent(85, "\r\n                ");
            builder.OpenElement(86, "div");
            // The float-label gets the active class only when Address is non-empty, so the label
            // moves up only once there is an address to show.
            builder.AddAttribute(87, "class", "form-group float-label  " + (string.IsNullOrEmpty(Address) ? "" : "active"));
            builder.AddMarkupContent(88, "\r\n                    ");
            builder.OpenElement(89, "input");
            builder.AddAttribute(90, "tabindex", "0");
            builder.AddAttribute(91, "name", "address");
            builder.AddAttribute(92, "type", "text");
            builder.AddAttribute(93, "class", "form-control text-white");
            // Double click pastes from the clipboard. The value binds on change, so Address
            // updates when the box commits rather than on each keystroke.
            builder.AddAttribute(94, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, PasteAddressDoubleClick));
            builder.AddAttribute(95, "value", BindConverter.FormatValue(Address, null));
            builder.AddAttribute(96, "onchange",
                EventCallback.Factory.CreateBinder(this, (string value) => Address = value, Address, null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(97, "\r\n                    ");
            builder.AddMarkupContent(98, "<label class=\"form-control-label\">Pay to address</label>\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(99, "\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(100, "\r\n            ");
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "col-12 col-md-12 col-lg-6");
            builder.AddMarkupContent(103, "\r\n                ");
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "form-group float-label active");
            builder.AddMarkupContent(106, "\r\n                    ");
            builder.OpenElement(107, "input");
            builder.AddAttribute(108, "tabindex", "1");
            builder.AddAttribute(109, "id", "amount");
            builder.AddAttribute(110, "type", "number");
            builder.AddAttribute(111, "min", "0");
            builder.AddAttribute(112, "step", "0.000001");
            builder.AddAttribute(113, "lang", "en");
            builder.AddAttribute(114, "class", "form-control text-white");
            // Unlike the address box, the amount binds on every input event, so the remaining
            // balance and the fiat badge refresh while the user types. TypedValue may rewrite the
            // text, for example to the clamped balance.
            builder.AddAttribute(115, "value", BindConverter.FormatValue(TypedValue, CultureInfo.InvariantCulture));
            builder.AddAttribute(116, "oninput",
                EventCallback.Factory.CreateBinder(this, (string value) => TypedValue = value, TypedValue,
                    CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(117, "\r\n                    ");
            builder.OpenElement(118, "label");
            builder.AddAttribute(119, "class", "form-control-label ");
            builder.AddMarkupContent(120, "\r\n                        Amount\r\n                        ");
            builder.OpenElement(121, "span");
            builder.AddAttribute(122, "class", "badge badge-dark small mb-1 vm text-white");
            builder.AddMarkupContent(123, "\r\n                            ");
            builder.OpenElement(124, "span");
            builder.AddAttribute(125, "class", true);
            builder.AddContent(126, _walletDataProvider.DefaultCurrencyNativeSign);
            builder.CloseElement();
            builder.AddContent(127, " ");
            builder.AddContent(128, (AmountToSend * price).ToString("N"));
            builder.AddMarkupContent(129, "\r\n                        ");
            builder.CloseElement();
            builder.AddMarkupContent(130, "\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(131, "\r\n\r\n\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(132, "\r\n                ");
            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "col");
            builder.AddMarkupContent(135, "\r\n                    ");
            builder.OpenElement(136, "p");
            // Clicking All fills the amount with the whole balance through SelectAllBalance.
            builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectAllBalance));
            builder.AddAttribute(138, "class", "text-right ");
            builder.AddMarkupContent(139, "All <span class=\"mdi mdi-infinity\"></span>");
            builder.CloseElement();
            builder.AddMarkupContent(140, "\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(141, "\r\n\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(142, "\r\n\r\n\r\n            ");

            // Fee priority
            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "col text-center p-3");
            builder.AddMarkupContent(145, "\r\n                ");
            builder.AddMarkupContent(146, "<p class=\"text-muted\" for=\"form_need\">Network priority</p>\r\n                ");
            builder.OpenElement(147, "div");
            builder.AddAttribute(148, "id", "btnFee");
            builder.AddAttribute(149, "class", "btn-group w-75");
            builder.AddMarkupContent(150, "\r\n                    ");
            builder.OpenElement(151, "a");
            builder.AddAttribute(152, "type", "button");
            // Each fee button adds the active class when FeePerByte equals its priority and sets
            // that priority on click. The click's own render then moves the highlight.
            builder.AddAttribute(153, "class", "col btn btn-sm btn-outline-secondary btn-secondary2  " + LowFeeActive);
            builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFee(FeePriority.Low)));
            builder.AddContent(155, "Low");
            builder.CloseElement();
            builder.AddMarkupContent(156, "\r\n                    ");
            builder.OpenElement(157, "a");
            builder.AddAttribute(158, "type", "button");
            builder.AddAttribute(159, "class", "col btn btn-sm btn-outline-secondary btn-secondary2 " + MidFeeActive);
            builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFee(FeePriority.Mid)));
            builder.AddContent(161, "Mid");
            builder.CloseElement();
            builder.AddMarkupContent(162, "\r\n                    ");
            builder.OpenElement(163, "a");
            builder.AddAttribute(164, "type", "button");
            builder.AddAttribute(165, "class", "col btn btn-sm btn-outline-secondary btn-secondary2 " + HighFeeActive);
            builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFee(FeePriority.High)));
            builder.AddContent(167, "High");
            builder.CloseElement();
            builder.AddMarkupContent(168, "\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(169, "\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(170, "\r\n\r\n\r\n        ");
            builder.CloseElement();
            builder.AddMarkupContent(171, "\r\n\r\n        ");
            builder.OpenElement(172, "div");
            builder.AddAttribute(173, "class", "text-center");
            builder.AddMarkupContent(174, "\r\n            ");
            builder.OpenElement(175, "span");
            builder.AddAttribute(176, "class", "text-muted");
            builder.AddAttribute(177, "for", "form_need");
            builder.AddContent(178, "Network fee: ");
            builder.AddContent(179, FeePerByte);
            builder.AddContent(180, " sat/byte");
            builder.CloseElement();
            builder.AddMarkupContent(181, "\r\n        ");
            builder.CloseElement();
            builder.AddMarkupContent(182, "\r\n\r\n    ");
            builder.CloseElement();
            builder.AddMarkupContent(183, "\r\n\r\n\r\n    ");

            // Send button
            builder.OpenElement(184, "div");
            builder.AddAttribute(185, "class", "col-6 offset-3 text-center p-4");
            builder.AddMarkupContent(186, "\r\n        ");
            builder.OpenElement(187, "button");
            builder.AddAttribute(188, "class", "btn btn-md btn-outline-light btn-rounded btn-block  text-center");
            // SendBtc runs the whole validation and send path, and nothing else on the page starts
            // a payment.
            builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendBtc));
            builder.AddMarkupContent(190, "\r\n            <i class=\"mdi mdi-send\"></i> SEND\r\n        ");
            builder.CloseElement();
            builder.AddMarkupContent(191, "\r\n    ");
            builder.CloseElement();
            builder.AddMarkupContent(192, "\r\n\r\n");
            builder.CloseElement();
        }

        /// <summary>
        /// Stores the text as typed. If it parses, the number goes through the clamping
        /// AmountToSend setter and the text is replaced with the clamped result. With a balance of
        /// 0.5 BTC, typing 2 leaves AmountToSend at 0.5 and the box showing 0.5, and typing -1
        /// gives 0. Text that does not parse, such as a lone minus sign, is kept as typed and
        /// leaves the amount unchanged, while empty text resets the amount to zero.
        /// </summary>
        private string TypedValue
        {
            get => typedValue;
            set
            {
                typedValue = value;

                // The number box always sends a dot decimal separator, whatever the culture.
                if (decimal.TryParse(typedValue, NumberStyles.Number, CultureInfo.InvariantCulture, out var decimalValue))
                {
                    AmountToSend = decimalValue;
                    // Writing the field rather than the property keeps this setter from running
                    // again.
                    this.typedValue = _amountToSend.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    if (string.IsNullOrEmpty(typedValue))
                    {
                        AmountToSend = decimal.Zero;
                    }
                }
            }
        }

        /// <summary>
        /// Destination as typed, pasted or scanned. It is trimmed only where it is validated and
        /// sent, and it stays null until one of those sets it.
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Returns "active" for the Low button only when FeePerByte equals Low exactly, otherwise
        /// an empty class. The Mid and High properties below follow the same rule.
        /// </summary>
        private string LowFeeActive
        {
            get
            {
                if (FeePerByte == (int) FeePriority.Low)
                {
                    return "active";
                }

                return "";
            }
        }

        private string MidFeeActive
        {
            get
            {
                if (FeePerByte == (int) FeePriority.Mid)
                {
                    return "active";
                }

                return "";
            }
        }

        private string HighFeeActive
        {
            get
            {
                if (FeePerByte == (int) FeePriority.High)
                {
                    return "active";
                }

                return "";
            }
        }

        /// <summary>
        /// The setter clamps into the range from 0 to the balance, using the balance read at the
        /// moment of setting. With 30000000 satoshis (0.3 BTC), setting 0.4 stores 0.3, setting
        /// -0.1 stores 0 and setting 0.2 stores 0.2. A value equal to the balance takes the first
        /// branch and stores the balance itself.
        /// </summary>
        private decimal AmountToSend
        {
            get { return _amountToSend; }
            set
            {
                var balanceDecimal = new Money(_walletDataProvider.Balance).ToDecimal(MoneyUnit.BTC);
                if (value >= balanceDecimal)
                {
                    _amountToSend = balanceDecimal;
                }
                else if (value < decimal.Zero)
                {
                    _amountToSend = 0.0m;
                }
                else
                {
                    _amountToSend = value;
                }
            }
        }

        /// <summary>
        /// Checks the address and the amount separately, so both warnings can appear together, and
        /// returns true only if both pass. The address must parse for Network.Main. A null Address
        /// makes Trim throw inside the try, so it is reported the same way as a bad address.
        /// </summary>
        private async Task<bool> ValidateInputs()
        {
            bool validAddress;
            try
            {
                NBitcoin.BitcoinAddress.Create(Address.Trim(), Network.Main);
                validAddress = true;
            }
            catch
            {
                AppState.NotificationService.ShowNotification("Incorrect Address!", "Please check your destination address.",
                    NotificationType.Warning, 4000);
                validAddress = false;
            }

            // Because AmountToSend is clamped, an empty box and a negative entry both arrive here
            // as zero.
            var validAmount = AmountToSend != decimal.Zero;
            if (AmountToSend == decimal.Zero)
            {
                AppState.NotificationService.ShowNotification("Amount Warning!", "Amount can't be 0.", NotificationType.Warning,
                    4000);
            }

            // This task is already complete, so the method finishes without yielding.
            await Task.FromResult(0);

            return validAddress && validAmount;
        }

        /// <summary>
        /// Sends only after ValidateInputs passes and after two balance checks. Each failure shows
        /// a notification and returns before TxSender.Send is called. The fee check uses the same
        /// TxSender, built from the fee rate, amount and trimmed address that would be sent.
        /// </summary>
        private async Task SendBtc()
        {
            if (await ValidateInputs())
            {
                var txs = new TxSender(FeePerByte, AmountToSend, Address.Trim(), _walletDataProvider);
                var balanceDecimal = new Money(_walletDataProvider.Balance).ToDecimal(MoneyUnit.BTC);
                // The setter clamped the amount against the balance at that earlier time. The
                // balance is read again here because a refresh may have changed it since.
                if (AmountToSend > balanceDecimal)
                {
                    AppState.NotificationService.ShowNotification("Amount Warning!",
                        "Your current amount is higher than the size of your balance. Please check your amount to send.",
                        NotificationType.Danger, 4000);
                    return;
                }
                // The fee that TxSender reports for this rate must be strictly below the whole
                // balance in BTC, so a fee equal to the balance is refused.
                if (txs.GetTotalFee(FeePerByte) >= balanceDecimal)
                {
                    AppState.NotificationService.ShowNotification("Fees Warning!",
                        "Your current fee is higher than the size of your balance. Please try to reduce the fee priority.",
                        NotificationType.Danger, 4000);
                    return;
                }

                // When Send returns false, this method shows no notification and the form keeps
                // its values.
                if (txs.Send())
                {
                    AppState.NotificationService.ShowNotification("Transaction Success!",
                        "Your transaction was successfully sent.", NotificationType.Success, 4000);
                    // The amount is cleared through AmountToSend, and then the field is written so
                    // the box shows 0 instead of the old text.
                    Address = "";
                    AmountToSend = decimal.Zero;
                    typedValue = _amountToSend.ToString(CultureInfo.InvariantCulture);
                    await InvokeAsync(StateHasChanged);
                    // The next payment spends the UTXOs this one left, and the new balance shows.
                    await _walletDataProvider.UpdateAll();
                }
            }
        }

        /// <summary>
        /// As async void, its caller cannot see its exceptions, so any failure, such as a clipboard
        /// read that throws, is swallowed here and Address keeps its old value.
        /// </summary>
        private async void PasteAddressDoubleClick()
        {
            try
            {
                Address = await AppState.ReadTextFromClipBoardAsync();
                // The event's own render may come before the read completes, so the pasted address
                // is rendered here, as ScanQrCode does.
                await InvokeAsync(StateHasChanged);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Subscribes to the refresh event so the page redraws when wallet data changes, and
        /// Dispose removes the same handler. Setting zero through the setter stores zero even with
        /// a zero balance, since 0 &gt;= 0 takes the balance branch.
        /// </summary>
        protected override void OnInitialized()
        {
            _walletDataProvider.RefreshDataEventHandler += WalletDataProviderOnRefreshDataEventHandler;
            AmountToSend = 0.0m;
        }

        /// <summary>
        /// Moves focus to the amount box through the JavaScript function setFocus, using the
        /// input's id, then waits for a camera scan. Every "bitcoin:" is removed from the scanned
        /// text, and anything else, such as a query after the address, stays in Address for
        /// ValidateInputs to judge. Any exception, including one from reading Text on a null
        /// result, is swallowed.
        /// </summary>
        private async Task ScanQrCode()
        {
            try
            {
                await JsRuntime.InvokeVoidAsync("setFocus", "amount");
                var scanner = new MobileBarcodeScanner();
                var result = await scanner.Scan();
                
                if (result.Text != null)
                {
                    Address = result.Text.Replace("bitcoin:", "");
                }
                

                await InvokeAsync(StateHasChanged);
            }
            catch 
            {
                // ignored
            }
        }

        /// <summary>
        /// Removes the handler added in OnInitialized. Without this, the provider would keep a
        /// reference to this component and keep asking it to render after disposal.
        /// </summary>
        public void Dispose()
        {
            _walletDataProvider.RefreshDataEventHandler -= WalletDataProviderOnRefreshDataEventHandler;
        }

        /// <summary>
        /// The clicked button's event triggers the render that shows the new highlight and the new
        /// fee text.
        /// </summary>
        private void SetFee(FeePriority feePriority)
        {
            FeePerByte = (int) feePriority;
        }

        /// <summary>
        /// Fills the amount with the full balance. The field is written directly so the number box
        /// shows the balance on the render that follows the click. SendBtc still requires the fee
        /// to be below that balance.
        /// </summary>
        private void SelectAllBalance()
        {
            var balance = new Money(_walletDataProvider.Balance).ToDecimal(MoneyUnit.BTC);
            AmountToSend = balance;
            typedValue = _amountToSend.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The refresh event may be raised outside the renderer's context, so InvokeAsync moves
        /// StateHasChanged onto it.
        /// </summary>
        private async void WalletDataProviderOnRefreshDataEventHandler(object sender, EventArgs e)
        {
            await InvokeAsync(StateHasChanged);
        }

    }
}
