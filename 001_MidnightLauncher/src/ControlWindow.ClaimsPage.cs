/*
 * Builds a page from one owner request. It reads three arrays from the response and turns them
 * into a grant row, a list of item chips, a scrollable box of trophy buttons and a list of claim
 * cards. The same seven key-label pairs drive the type picker, the label on each item chip and the
 * terms gathered for each trophy. Each button captures values from its own node and hands them to
 * SaveAsync, PostOwnerAsync, ShowResult or DeleteAsync. The cards go in the grid's first row, and
 * the claim list gets its own scroll viewer in the second.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Midnight.Launcher.Services;
using MidnightLauncher.Ui;
using S = Resources.StringTable;

namespace MidnightLauncher {
    public sealed partial class ControlWindow : Window {
        async Task<Control> BuildPageAsync() {
            var data = await Client.OwnerGetAsync(S.WN());
            // A missing or non-array value falls back to an empty array, so the loops below simply
            // add nothing.
            var entries = data[S.BJ()] as JsonArray ?? new();
            var items = data[S.aL()] as JsonArray ?? new();

            // Item1 is the key that is matched against item ids and offered in the picker, and
            // Item2 is the label shown for that key.
            var types = new[] { (S.Wn(), S.WO()), (S.Wo(), S.WP()), (S.Wp(), S.WQ()), (S.Wq(), S.WR()), (S.RX(), S.Wr()), (S.WS(), S.Ws()), (S.WT(), S.Wt()) };
            var source = new ComboBox { ItemsSource = types.Select(x => x.Item1).ToList(), SelectedIndex = 0, Width = 130 };
            var fileBox = new TextBox { Watermark = S.Cx(), Width = 260 };
            // The save callback reads the picker and text box when it is clicked, not when the
            // page is built.
            var grant = Ui.Ui.BtnAsync(S.WU(), S.Cv(), () => SaveAsync(types, source, fileBox), S.bF());
            var admins = Ui.Ui.Row(8, source, fileBox, grant);

            var rows = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
            foreach (JsonNode node in items) {
                var id = ReadString(node, S.al());
                var name = ReadString(node, S.Wu());
                // When no pair's key matches, FirstOrDefault yields a default tuple whose Item2 is
                // null, so the chip shows the raw id instead.
                var type = types.FirstOrDefault(x => x.Item1 == id).Item2 ?? id;
                var give = Ui.Ui.IconBtnAsync(S.f(), S.WV(), () => PostOwnerAsync(id, name), S.F());
                rows.Children.Add(Ui.Ui.Classes(new Border {
                    Child = Ui.Ui.Row(6, CreateTag(type, S.O()), Ui.Ui.Text(name, S.F()), give),
                    Padding = new Thickness(8, 3, 4, 3)
                }, S.bU()));
            }

            var tropheyWrap = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
            foreach (JsonNode node in data[S.Wv()] as JsonArray ?? new()) {
                // A fresh list per trophy means each button's ShowResult sees only that trophy's
                // terms.
                List<string> terms = [];
                // Only five of the seven pairs are gathered here; the picker's fifth and sixth
                // pairs are not passed.
                AppendArray(terms, node, S.Wn(), S.WO());
                AppendArray(terms, node, S.Wo(), S.WP());
                AppendArray(terms, node, S.Wp(), S.WQ());
                AppendArray(terms, node, S.Wq(), S.WR());
                AppendArray(terms, node, S.WT(), S.Wt());

                var trophyName = ReadString(node, S.WW());
                var give = Ui.Ui.Tip(Ui.Ui.Btn(trophyName, S.Be(), () => ShowResult(trophyName, terms), S.F()), trophyName);
                tropheyWrap.Children.Add(give);
            }

            // The height cap makes a long trophy list scroll inside its box instead of growing the
            // page.
            var deposit = new ScrollViewer {
                Content = tropheyWrap,
                MaxHeight = 102,
                Padding = new Thickness(0, 0, 14, 0)
            };
            Border depositBorder = new() { Child = deposit, Padding = new Thickness(10), BorderThickness = new Thickness(1) };
            // Binding to resource observables lets the border brush and corner radius follow later
            // resource changes instead of being read once.
            depositBorder.Bind(Border.BorderBrushProperty, depositBorder.GetResourceObservable(S.EM()));
            depositBorder.Bind(Border.CornerRadiusProperty, depositBorder.GetResourceObservable(S.hD()));

            var claims = Ui.Ui.Col(10);
            foreach (JsonNode node in entries) {
                var path = ReadString(node, S.r());
                // Plain == is ordinal and case-sensitive, so any value other than an exact match
                // counts as not unique.
                var unique = ReadString(node, S.Ww()) == S.WX();
                // string.Join treats null elements as empty, so a null array entry leaves an empty
                // slot between separators.
                var terms = (node[S.Wn()] as JsonArray ?? new()).Select(x => x?.ToString());
                var subtitle = string.Join(S.kK(), terms);

                var row = Ui.Ui.Cols(S.Bi(),
                    Avatars.Head(ReadString(node, S.aK()), 30, 6),
                    Ui.Ui.Col(1,
                        Ui.Ui.Text(ReadString(node, S.aN()), S.b()),
                        Ui.Ui.Text((unique ? S.WY() : S.Wx()) + S.bG() + Ui.Ui.Ago(ReadDate(node, S.bT())), S.K(), S.F())),
                    Ui.Ui.Row(6, CreateTag(ReadString(node, S.Wy()) == S.WZ() ? S.Wz() : S.dy(), S.Bl()), Ui.Ui.IconBtnAsync(S.Er(), S.bv(), () => DeleteAsync(path), S.F())));
                row.ColumnSpacing = 10;

                var col = Ui.Ui.Col(8, row, Ui.Ui.Paragraph(subtitle));
                var note = ReadString(node, S.wA());
                // The note block is added only for a non-null, non-empty note.
                if (note is { Length: > 0 })
                    col.Children.Add(Ui.Ui.Classes(new SelectableTextBlock { Text = note, TextWrapping = TextWrapping.Wrap }, S.E(), S.F()));

                claims.Children.Add(Ui.Ui.Card(col, 12, S.BG()));
            }
            // With no claims, an empty-state control stands in for the list.
            if (entries.Count == 0)
                claims.Children.Add(Ui.Ui.State(S.Be(), S.wa(), S.wB(), null, false));

            var cards = Ui.Ui.Col(10,
                CreateHeaderRow(S.ck(), S.wb(), null),
                Ui.Ui.Col(6, Ui.Ui.Text(S.wC(), S.E(), S.F()), depositBorder),
                Ui.Ui.Col(6,
                    Ui.Ui.Text(S.wc(), S.E(), S.F()),
                    admins,
                    items.Count > 0 ? rows : (Control)Ui.Ui.Text(S.wD(), S.E(), S.F())));

            var rootTable = new Grid {
                RowDefinitions = RowDefinitions.Parse(S.BH()),
                RowSpacing = 12
            };
            var claimScroll = new ScrollViewer { Content = claims };
            // Only the claim scroller is placed in row 1, and the cards stay in row 0 by default,
            // so claims scroll apart from the header section.
            Grid.SetRow(claimScroll, 1);
            rootTable.Children.Add(cards);
            rootTable.Children.Add(claimScroll);
            return rootTable;
        }
    }
}
