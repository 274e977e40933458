using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Midnight.Bedrock;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher;

public sealed partial class ControlWindow : Window
{
    private static async Task<Control> BuildHistorySectionAsync()
    {
        var data = await Client.OwnerGetAsync(StringTable.cu(), default);
        var list = Ui.Ui.Col(4);
        var events = data[StringTable.XO()] as JsonArray ?? new JsonArray();
        foreach (var entry in events)
        {
            // The subject is read from a nested object, while detail, type and the time fields are
            // read straight off the entry.
            string subject = ReadString(entry[StringTable.bM()], StringTable.aN());
            string detail = ReadString(entry, StringTable.wA());
            // Substring(6) assumes the prefix returned by StringTable.Xo() is exactly six
            // characters long; if that prefix changes length, the parse reads from the wrong
            // offset and TryParse fails, leaving detail unchanged rather than throwing.
            if (detail.StartsWith(StringTable.Xo())
                && DateTime.TryParse(detail.Substring(6), null, DateTimeStyles.RoundtripKind, out var when))
                detail = StringTable.Xo() + FormatDate(when, StringTable.bk());

            string type = ReadString(entry, StringTable.XP());
            // Each case is tested in order and the first match wins, so a type value equal to two
            // table entries takes the earlier arm. An unknown type falls through to the final arm
            // and shows its own name, passed through Ui.Title, with the fallback icon.
            var (icon, text) = type switch
            {
                _ when type == StringTable.ac() => (StringTable.cQ(), PrefixSignedValue(detail, subject)),
                _ when type == StringTable.XQ() => (StringTable.aV(), StringTable.CK() + detail + StringTable.Cl() + subject),
                _ when type == StringTable.XR() => (StringTable.f(), StringTable.Xw() + detail + StringTable.XX() + subject),
                _ when type == StringTable.bQ() => (StringTable.bw(), StringTable.vp() + subject + StringTable.S() + detail),
                _ when type == StringTable.Xr() => (StringTable.H(), StringTable.Xx() + subject),
                _ when type == StringTable.bw() => (StringTable.bw(), StringTable.XY() + subject + StringTable.S() + detail),
                _ when type == StringTable.Xq() => (StringTable.H(), StringTable.Xy() + subject),
                _ when type == StringTable.Xs() => (StringTable.Cn(), $"{StringTable.CK()}{subject}{StringTable.XZ()}{detail}{StringTable.Xz()}"),
                _ when type == StringTable.XT() => (StringTable.Cn(), StringTable.Xw() + subject + StringTable.xA()),
                _ when type == StringTable.Xp() => (StringTable.Cn(), StringTable.xa() + detail + StringTable.Xz()),
                _ when type == StringTable.Xt() => (StringTable.Er(), StringTable.xB() + detail + StringTable.Xz()),
                _ when type == StringTable.XS() => (StringTable.co(), StringTable.xb() + detail),
                _ when type == StringTable.Xu() => (StringTable.Er(), StringTable.xC()),
                _ when type == StringTable.ct() => (StringTable.cU(), StringTable.xc() + detail + StringTable.Du()),
                _ when type == StringTable.XV() => (StringTable.cj(), StringTable.xD() + subject),
                _ when type == StringTable.Xv() => (StringTable.cj(), StringTable.xd() + subject),
                _ when type == StringTable.XU() => (StringTable.cj(), StringTable.xE() + subject),
                _ when type == StringTable.XW() => (StringTable.y(), StringTable.xe() + detail),
                _ => (StringTable.cV(), Ui.Ui.Title(type)),
            };

            var row = Ui.Ui.Cols(StringTable.Bi(),
                Ui.Icons.Themed(icon, StringTable.BW(), 14, 2),
                Ui.Ui.Text(text),
                Ui.Ui.Text(ReadString(entry, StringTable.xF()) + StringTable.bG() + Ui.Ui.Ago(ReadDate(entry, StringTable.bT())),
                    StringTable.E(), StringTable.F()));
            row.ColumnSpacing = 10;
            row.Margin = new Thickness(10, 6);
            list.Children.Add(row);
        }
        // With no events, or a missing or non-array events field, the card shows a placeholder
        // paragraph instead of an empty list.
        if (list.Children.Count == 0)
            list.Children.Add(Ui.Ui.Paragraph(StringTable.xf(), StringTable.K()));

        return new ScrollViewer
        {
            Content = Ui.Ui.Col(14,
                CreateHeaderRow(StringTable.cv(), StringTable.xG(), null),
                Ui.Ui.Card(list, 6, StringTable.BG()))
        };
    }

    /// <summary>
    /// This is an instance method, unlike the history builder, because it updates unreadCount and
    /// the navigation as a side effect of loading.
    /// </summary>
    private async Task<Control> BuildOverviewAsync()
    {
        var details = new DetailsGrid { Owner = this };
        var data = await Client.OwnerGetAsync(StringTable.aY(), default);
        // The unread count is stored before the navigation is rebuilt, so the rebuilt navigation
        // can use the value just fetched. The same key also feeds the highlighted stat card
        // further down.
        unreadCount = ReadLong(data, StringTable.CG());
        RebuildNavigation();

        details.StatGrid = new UniformGrid { Columns = 4, ColumnSpacing = 10, RowSpacing = 10 };
        details.AddStatCard(StringTable.cL(), StringTable.cl(), ReadLong(data, StringTable.BL()), StringTable.BL(), false);
        details.AddStatCard(StringTable.l(), StringTable.xg(), ReadLong(data, StringTable.xH()), null, false);
        details.AddStatCard(StringTable.cV(), StringTable.xh(), ReadLong(data, StringTable.xI()), null, false);
        details.AddStatCard(StringTable.JX(), StringTable.xi(), ReadLong(data, StringTable.VQ()), null, false);
        details.AddStatCard(StringTable.cj(), StringTable.xJ(), ReadLong(data, StringTable.CG()), StringTable.BJ(), true);
        details.AddStatCard(StringTable.cj(), StringTable.xj(), ReadLong(data, StringTable.xK()), null, false);
        details.AddStatCard(StringTable.bw(), StringTable.br(), ReadLong(data, StringTable.@as()), null, false);
        details.AddStatCard(StringTable.bw(), StringTable.Cg(), ReadLong(data, StringTable.W()), null, false);
        details.AddStatCard(StringTable.y(), StringTable.xk(), ReadLong(data, StringTable.xL()), null, false);
        details.AddStatCard(StringTable.cQ(), StringTable.xl(), ReadLong(data, StringTable.ac()), StringTable.cM(), false);
        details.AddStatCard(StringTable.ek(), StringTable.CL(), ReadLong(data, StringTable.aG()), null, false);
        details.AddStatCard(StringTable.co(), StringTable.xM(), ReadLong(data, StringTable.cO()), StringTable.cO(), false);
        details.AddStatCard(StringTable.Be(), StringTable.xm(), ReadLong(data, StringTable.xN()), null, false);
        // The grid is created with four columns and then switched to five after all thirteen cards
        // are added, so the final layout is three rows: five cards, five cards and three cards.
        details.StatGrid.Columns = 5;

        // BuildListSection may return null; when it does, the section is left out of the column
        // entirely and no empty slot is reserved for it.
        var listSection = BuildListSection(data[StringTable.xn()]);
        // All three charts share one series array, each reading a different key from it. A missing
        // series field yields empty charts rather than an exception.
        var series = data[StringTable.xO()] as JsonArray ?? new JsonArray();
        var charts = new UniformGrid { Columns = 3, ColumnSpacing = 10 };
        charts.Children.Add(BuildChart(StringTable.xo(), series, StringTable.xP()));
        charts.Children.Add(BuildChart(StringTable.xp(), series, StringTable.iC()));
        charts.Children.Add(BuildChart(StringTable.xQ(), series, StringTable.xq()));

        var footer = Ui.Ui.Text(StringTable.xR() + ReadString(data, StringTable.xr()) + StringTable.xS()
            + FormatDate(ReadDate(data, StringTable.xs()), StringTable.bk()), StringTable.E(), StringTable.F());

        // The order in which children are added sets the page order: header, stats, the optional
        // list section, charts, then the footer.
        var column = Ui.Ui.Col(14, CreateHeaderRow(StringTable.cJ(), StringTable.xT(), null), details.StatGrid);
        if (listSection != null)
            column.Children.Add(listSection);
        column.Children.Add(charts);
        column.Children.Add(footer);
        return new ScrollViewer { Content = column };
    }
}
