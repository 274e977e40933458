/*
 * Builds the redeem-code section: a card for generating a code and a list of existing codes
 * fetched once with no cancellation. The generate button hands the four text boxes and the picked
 * cosmetic list to CopyStudioCodeAsync, which reads them at click time. The unlimited toggle
 * drives the uses box through a StudioCodeContext on each change. Each existing code becomes a
 * card showing its reward, redemption count, remaining uses and expiry, with copy and delete
 * buttons bound to that code's string. An empty list shows a message instead, and the whole page
 * sits in one scroll viewer.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Midnight.Launcher.Services;
using MidnightLauncher.Ui;
using S = Resources.StringTable;

namespace MidnightLauncher {
    public sealed partial class ControlWindow : Window {
        async Task<Control> RedeemCodesSection() {
            var codes = await Client.StudioCodesAsync(CancellationToken.None);
            var value = CreateTextBox(S.wd(), 190, 32);
            var length = CreateTextBox(S.Mj(), 100, 7);
            var uses = CreateTextBox(S.wE(), 70, 6);
            var days = CreateTextBox(S.s(), 70, 4);
            // PickCosmeticAsync is awaited before the button is built, so poolList already exists
            // when the generate callback captures it.
            var (pool, poolList) = await PickCosmeticAsync(null, S.we(), false);
            var generate = Ui.Ui.BtnAsync(S.wF(), S.Cv(), () => CopyStudioCodeAsync(value, length, uses, days, poolList), S.F(), S.bF());
            // The uses box starts enabled to match the toggle's initial false state. The toggle
            // callback re-enables it whenever unlimited is off.
            uses.IsEnabled = true;

            // Each toggle change builds a new context around the uses box and passes the inverted
            // toggle state to SetBusy.
            var unlimited = Ui.Ui.Toggle(false, it => new StudioCodeContext { StatusBox = uses }.SetBusy(!it));
            var rows = new[] {
                Ui.Ui.Row(8, unlimited, Ui.Ui.Text(S.wf(), S.F()), uses, Ui.Ui.Text(S.cl(), S.K(), S.F())),
                Ui.Ui.Row(8, Ui.Ui.Text(S.wG(), S.F()), days, Ui.Ui.Text(S.s(), S.K(), S.F()))
            };
            // Every child of both option rows is centered vertically so the labels line up with
            // the boxes and the toggle.
            foreach (var row in rows) foreach (var it in row.Children) it.VerticalAlignment = VerticalAlignment.Center;

            var generateCode = WrapInCard(S.wg(), Ui.Ui.Col(10,
                Ui.Ui.Row(8, value, length, pool, poolList),
                Ui.Ui.Row(18, rows[0], rows[1]),
                generate,
                Ui.Ui.Text(S.wH(), S.E(), S.F())));

            var history = Ui.Ui.Col(6);
            foreach (var code in codes) {
                // The null as string gives the conditional a string type. A zero or negative
                // crystal count yields null, which the filter below drops, so a code with 0
                // crystals and a cosmetic shows only the cosmetic name.
                var worth = code.Crystals > 0 ? code.Crystals.ToString(S.BP()) + S.bC() : null as string;
                string[] wears = [worth, code.CosmeticName];
                var terms = string.Join(S.WC(), wears.Where(x => x is { Length: > 0 }));
                // Uses left and expiry are added only when present; otherwise S.O() is appended in
                // their place.
                var exhausted = Ui.Ui.Plural(code.Redeemed, S.wh(), S.wh()) +
                    (code.UsesLeft is { } left ? S.bG() + left.ToString(S.BP()) + S.wI() : S.O()) +
                    (code.ExpiresAt is { } date ? S.wi() + FormatDate(date, S.BZ()) : S.O());

                var text = Ui.Ui.Text(code.Code, S.b());
                text.FontFamily = new FontFamily(S.Fn());
                // The copy and delete callbacks capture this string rather than the code object.
                var codeValue = code.Code;

                var row = Ui.Ui.Cols(S.Br(),
                    Ui.Ui.Col(2, text, Ui.Ui.Text(terms + S.bG() + exhausted, S.K(), S.F())),
                    Ui.Ui.Row(4, Ui.Ui.IconBtnAsync(S.dG(), S.df(), () => CopyCodeAsync(codeValue), S.F(), S.g()), Ui.Ui.IconBtnAsync(S.Er(), S.Nu(), () => DeleteCodeWithConfirmAsync(codeValue), S.F(), S.g())));
                row.ColumnSpacing = 10;
                history.Children.Add(Ui.Ui.Card(row, 10, S.BG()));
            }
            // With no codes, a single paragraph stands in for the history.
            if (codes.Count == 0)
                history.Children.Add(Ui.Ui.Paragraph(S.wJ(), S.K()));

            var page = Ui.Ui.Col(14,
                CreateHeaderRow(S.cP(), S.wj(), null),
                generateCode, history);

            var scroll = new ScrollViewer { Content = page };
            return scroll;
        }
    }
}
