/*
 * A Blazor page at /Restore collects a 24-word recovery phrase in two tabbed steps and restores a
 * wallet from it. BuildRenderTree lays out the page and calls BuildWordRow twice, for slots 0–11
 * and 12–23. Each input writes into the shared _recoveryWords array through a change binder. The
 * Restore Backup button runs RestoreWallet, which joins the words and checks them by building an
 * NBitcoin Mnemonic and deriving a key. It then hands the same text to the wallet service, with
 * loader and notification calls through AppState around each outcome.
 */
using SyviTra.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NBitcoin;
using System;
using System.Threading.Tasks;

namespace SyviTra.WebUI.Pages
{
    [Route("/Restore")]
    public class Restore : ComponentBase
    {
        [Inject]
        private WalletDataProvider _walletDataProvider { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject]
        private AppState AppState { get; set; }

        [Inject]
        private CustomAuthenticationProvider CustomAuthenticationProvider { get; set; }

        [Inject]
        private IJSRuntime JsRuntime { get; set; }

        /// <summary>
        /// Holds one entry per phrase position. Entries stay null until their input changes, and
        /// string.Join turns null into an empty string, so a skipped field leaves a gap in the
        /// phrase rather than a word.
        /// </summary>
        private readonly string[] _recoveryWords = new string[24];

        /// <summary>
        /// Sequence numbers are fixed constants so the renderer's diff sees the same structure on
        /// every render. Each word row takes a single outer slot, 20 and 27, because BuildWordRow
        /// wraps its output in a region.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "container");
            builder.AddMarkupContent(2, "<div class=\"row\">\r\n    <figure class=\"avatar avatar-120 rounded-circle mt-0 border-white\">\r\n        <span class=\"mdi mdi-cloud-check  mdi-48px\"></span>\r\n    </figure>\r\n</div>\r\n");
            builder.AddMarkupContent(3, "<h5 class=\"subtitle\">Restore process</h5>\r\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "row");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "col-sm-12 ");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "card shadow-sm border-0 mb-3 wizard");
            // Switching tabs relies on the data-toggle attributes, not on component state. Both
            // panes therefore stay in the render tree, and the first row's values survive while
            // the second is shown.
            builder.AddMarkupContent(10, "<div class=\"card-header\">\r\n    <ul class=\"nav nav-pills nav-pills-sm nav-justified\" role=\"tablist\">\r\n        <li role=\"presentation\" class=\"nav-item\">\r\n            <a href=\"#step1\" class=\"nav-link show active\" data-toggle=\"tab\" aria-controls=\"step1\" role=\"tab\" title=\"Step 1\" aria-selected=\"true\">Step 1</a>\r\n        </li>\r\n        <li role=\"presentation\" class=\"nav-item\">\r\n            <a href=\"#step2\" class=\"nav-link\" data-toggle=\"tab\" aria-controls=\"step2\" role=\"tab\" title=\"Step 2\" aria-selected=\"false\">Step 2</a>\r\n        </li>\r\n    </ul>\r\n</div>\r\n");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "card-body");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "tab-content");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "tab-pane active");
            builder.AddAttribute(17, "role", "tabpanel");
            builder.AddAttribute(18, "id", "step1");
            builder.AddMarkupContent(19, "\r\n            Enter words from 1-12.\r\n            <br>\r\n            <br>\r\n            ");
            BuildWordRow(builder, 20, 0);
            builder.AddMarkupContent(21, "\r\n            <br>\r\n        ");
            builder.CloseElement();

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "tab-pane");
            builder.AddAttribute(24, "role", "tabpanel");
            builder.AddAttribute(25, "id", "step2");
            builder.AddMarkupContent(26, "\r\n            Enter words from 12-24.\r\n            <br>\r\n            <br>\r\n            ");
            // With firstWord 12 this row fills indices 12–23, labelled 13 to 24.
            BuildWordRow(builder, 27, 12);
            builder.AddMarkupContent(28, "\r\n            <br>\r\n            ");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "col text-center");
            builder.OpenElement(31, "button");
            // The callback targets this component, so the page re-renders once RestoreWallet's
            // task completes.
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestoreWallet));
            builder.AddAttribute(33, "class", "btn btn-outline-light btn-rounded btn-sm");
            builder.AddContent(34, " Restore Backup");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(35, "\r\n        <div class=\"clearfix\"></div>\r\n        <hr class=\"bg-white\">\r\n\r\n        ");
            builder.AddMarkupContent(36, "<p class=\"mb-0 text-mute font-italic\">\r\n            Your recovery phrase consists of 24 words.\r\n            It is used to restore your wallet or funds in the event you lose your device or forget your password.\r\n            Enter your words in exact order in empty fields.\r\n            You should never send or share your recovery phrase with anyone.\r\n        </p>\r\n        <br>\r\n    ");
            // The six closes unwind tab-content, card-body, card, column, row and container in
            // that order. The hint paragraph above therefore sits inside tab-content, after both
            // panes.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders twelve inputs starting at firstWord. The region gives the contents their own
        /// sequence space, so the inner numbers 0–12 can repeat across loop iterations and across
        /// both calls without clashing with the outer numbers.
        /// </summary>
        private void BuildWordRow(RenderTreeBuilder builder, int sequence, int firstWord)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            for (var i = firstWord; i < firstWord + 12; i++)
            {
                // The closure below runs long after the loop ends. Without this per-iteration
                // copy, every binder would capture the shared i and write to index firstWord + 12,
                // which for the second row is 24 and out of range.
                var index = i;
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "col-4");
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "form-group float-label active");
                builder.OpenElement(6, "input");
                builder.AddAttribute(7, "type", "text");
                builder.AddAttribute(8, "class", "form-control form-control-sm text-center border-secondary text-white text-uppercase");
                builder.AddAttribute(9, "required", "");
                builder.AddAttribute(10, "value", BindConverter.FormatValue(_recoveryWords[index]));
                // The binder stores the input's raw text into its slot on the change event, not on
                // each keystroke. The text-uppercase class only alters display, so the stored text
                // keeps whatever case was typed.
                builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, new Action<string>(value => _recoveryWords[index] = value), _recoveryWords[index]));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                // Shows the 1-based position, so index 0 is labelled 1.
                builder.AddMarkupContent(12, $"<label class=\"form-control-label\">{index + 1}</label>");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        async Task RestoreWallet()
        {
            // Lower-casing lets words typed in capitals match the lower-case wordlist entries.
            // Null slots appear as empty strings between separators.
            var seed = string.Join(" ", _recoveryWords).ToLower();

            // The loader goes up before validation, so every exit path below has to hide it again.
            await AppState.LoaderService.ShowLoader(true);

            try
            {
                // Text the library can't parse as a mnemonic throws, and the catch turns that into
                // the warning. A phrase that parses with another word count reaches the explicit
                // check for 24.
                var mnemo = new Mnemonic(seed);
                if (mnemo.Words.Length != 24)
                {
                    await AppState.LoaderService.ShowLoader(false);
                    AppState.NotificationService.ShowNotification("Backup Warning!", $"Something went wrong, please check your words and try again!",
                            Shared.NotificationsTop.NotificationType.Warning, 4000);
                    return;
                }

                // The derived key is discarded; the call only serves as a further check whose
                // exception leads to the catch.
                mnemo.DeriveExtKey();
            }
            catch
            {
                await AppState.LoaderService.ShowLoader(false);
                AppState.NotificationService.ShowNotification("Backup Warning!", $"Something went wrong, please check your words and try again!",
                        Shared.NotificationsTop.NotificationType.Warning, 4000);
                return;
            }



            // The joined, lower-cased string is passed on rather than the Mnemonic object, so the
            // service receives the same text that was validated. A service that throws (e.g. the key
            // store can't be written) takes the failure path, which hides the loader.
            bool result;
            try
            {
                result = await _walletDataProvider.WalletService.RestoreNewWallet(seed);
            }
            catch
            {
                result = false;
            }
            
            if (result)
            {
                // Only the success path waits, and the loader stays visible through the two-second
                // delay.
                await Task.Delay(2000);
                await AppState.LoaderService.ShowLoader(false);
                AppState.NotificationService.ShowNotification("Backup Restored!", $"Your wallet has been successfully recovered!",
                                Shared.NotificationsTop.NotificationType.Success, 4000);
                // Setting the backed-up flag and refreshing wallet data run after the success
                // notice and outside any try. A failure in either escapes this handler instead of
                // showing a warning.
                await SyviTra.AppState.SetWalletBackedUpAsync();
                await _walletDataProvider.UpdateAll();
            }
            else
            {
                // Reached both for a false result and for a service exception. The loader is
                // hidden before the warning is shown.
                await AppState.LoaderService.ShowLoader(false);
                AppState.NotificationService.ShowNotification("Backup Warning!", "Something went wrong, please check your words!",
                                    Shared.NotificationsTop.NotificationType.Warning, 4000);
            }
        }
    }
}
