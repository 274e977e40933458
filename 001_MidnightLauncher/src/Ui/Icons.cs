/*
 * Builds the launcher's vector icons from named path data on a 24×24 canvas. Each icon name is
 * looked up in IconPaths for its path string and a flag that picks filled or stroked drawing, and
 * names not in the table fall back to one fixed entry. Geometry parses each name's path once and
 * caches it. Make wraps a Path in a Canvas inside a Viewbox scaled to the requested size. Styled
 * and Themed build on Make and then replace its brush, so every variant returns the same Viewbox →
 * Canvas → Path tree.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Resources;
using System.Collections.Generic;
using System.IO;

namespace MidnightLauncher.Ui;

// Vector icon paths on a 24×24 canvas, drawn stroked unless marked as filled.
public static class Icons
{
    /// <summary>
    /// A full circle of radius 10 centred at (12,12): it moves to the top point (12,2) and draws
    /// two half arcs, down to (12,22) and back, because a single arc command cannot end where it
    /// started.
    /// </summary>
    private const string CirclePath = "M12 2a10 10 0 1 0 0 20a10 10 0 1 0 0-20z"; // circle

    // Readable names for entries of the table below, whose own names are hidden: each points at the
    // entry the app uses for that job elsewhere (Check, Warning, Info: the toast's success, error and
    // plain marks; Close: remove; Play: start and join; Gift: the giveaway; Cape, Feather, Shield,
    // Sparkle, Profiles: the studio's cape, elytra, shield, trim and wearable buttons; Home: the
    // go-home action; Zoom/Out: zoom in and out; ...). Where no use shows one, the closest entry
    // stands in, and glyphs nothing shows take the table's fallback entry.
    public static string Check => StringTable.H();
    public static string Close => StringTable.Er();
    public static string Add => StringTable.l();
    public static string Open => StringTable.jE();
    public static string Folder => StringTable.dH();
    public static string Edit => StringTable.Jr();
    public static string Play => StringTable.Fj();
    /// <summary>
    /// Same key as Play, so both names draw the identical glyph.
    /// </summary>
    public static string PlayLine => StringTable.Fj();
    public static string Warning => StringTable.dv();
    /// <summary>
    /// Warning, Warn and AlertTriangle all resolve to one key and draw the same icon.
    /// </summary>
    public static string Warn => StringTable.dv();
    public static string AlertTriangle => StringTable.dv();
    public static string Info => StringTable.cU();
    public static string Help => StringTable.cU();
    public static string Lock => StringTable.ao();
    /// <summary>
    /// Lock, Brand and Sun share one key; Bucket and Pipette further down reuse it too.
    /// </summary>
    public static string Brand => StringTable.ao();
    public static string Sun => StringTable.ao();
    public static string Redo => StringTable.bz();
    public static string Zoom => StringTable.jz();
    public static string Out => StringTable.Ka();
    public static string Filter => StringTable.iU();
    public static string Home => StringTable.Gl();
    /// <summary>
    /// Home, Chevron and ToOpponent share a key, so changing that entry changes all three.
    /// </summary>
    public static string Chevron => StringTable.Gl();
    public static string ToOpponent => StringTable.Gl();
    public static string Expand => StringTable.eA();
    public static string Gift => StringTable.aV();
    public static string Clock => StringTable.cV();
    /// <summary>
    /// Clock, Timer and Calendar share one key.
    /// </summary>
    public static string Timer => StringTable.cV();
    public static string Calendar => StringTable.cV();
    public static string Box => StringTable.BF();
    public static string Wallet => StringTable.cQ();
    /// <summary>
    /// Wallet, Crystal, Gem and every rarity name share one key, so rarities are not told apart by
    /// glyph here.
    /// </summary>
    public static string Crystal => StringTable.cQ();
    public static string Gem => StringTable.cQ();
    public static string Common => StringTable.cQ();
    public static string Uncommon => StringTable.cQ();
    public static string Epic => StringTable.cQ();
    public static string Legendary => StringTable.cQ();
    public static string Bolt => StringTable.fP();
    public static string Trophy => StringTable.y();
    public static string Cape => StringTable.ek();
    public static string Feather => StringTable.iP();
    public static string Sparkle => StringTable.Hv();
    public static string Profiles => StringTable.Fa();
    public static string Sparks => StringTable.Cb();
    public static string Skin => StringTable.Cb();
    /// <summary>
    /// Shares its key with Edit, as Eraser below shares Close's key.
    /// </summary>
    public static string Brush => StringTable.Jr();
    public static string Eraser => StringTable.Er();
    public static string Bucket => StringTable.ao();
    public static string Pipette => StringTable.ao();

    /// <summary>Glyphs of the cosmetics tiles and lift buttons.</summary>
    public static class Glyph
    {
        /// <summary>
        /// Same key as Icons.Add; Minus matches Icons.Close and Palette matches Icons.Cape.
        /// </summary>
        public static string Plus => StringTable.l();
        public static string Minus => StringTable.Er();
        public static string Shield => StringTable.Be();
        public static string Palette => StringTable.ek();
    }

    /// <summary>The theme brush each of those glyphs is drawn with.</summary>
    public static class GlyphKey
    {
        /// <summary>
        /// Shield and Palette return the same value, so both glyphs are drawn with one brush.
        /// </summary>
        public static string Shield => StringTable.fx();
        public static string Palette => StringTable.fx();
    }

    // name -> (path data, filled instead of stroked).
    private static readonly Dictionary<string, (string P, bool Fill)> IconPaths = new Dictionary<string, (string P, bool Fill)>
    {
        // Keys use the default ordinal, case-sensitive string comparer. Only five entries set the
        // flag to true; for those, Make fills the path instead of stroking it, uses the other
        // style class and sets the stroke thickness to 0. Path strings are parsed only when a name
        // is first requested, not when this table is built.
        [StringTable.Em()] = (StringTable.ir(), false),
        [StringTable.cX()] = (StringTable.iS(), false),
        [StringTable.ci()] = (StringTable.@is(), false),
        [StringTable.iT()] = (StringTable.it(), false),
        [StringTable.iU()] = (StringTable.iu(), false),
        [StringTable.ek()] = (StringTable.iV(), false),
        [StringTable.iv()] = (StringTable.iW(), false),
        [StringTable.cL()] = (StringTable.iw(), false),
        [StringTable.Cb()] = (StringTable.iX(), false),
        [StringTable.l()] = (StringTable.ix(), false),
        [StringTable.eo()] = (StringTable.iY(), false),
        [StringTable.Bv()] = (StringTable.iy(), false),
        [StringTable.iZ()] = (StringTable.iz(), false),
        [StringTable.Fj()] = (StringTable.JA(), true),
        [StringTable.Ja()] = (StringTable.JB(), true),
        [StringTable.dH()] = (StringTable.Jb(), false),
        [StringTable.ej()] = (StringTable.JC(), false),
        [StringTable.Eq()] = (StringTable.Jc(), true),
        [StringTable.Cv()] = (StringTable.JD(), false),
        [StringTable.Bc()] = (StringTable.Jd(), false),
        [StringTable.f()] = (StringTable.JE(), false),
        [StringTable.H()] = (StringTable.Je(), false),
        [StringTable.JF()] = (StringTable.Jf(), false),
        [StringTable.Er()] = (StringTable.JG(), false),
        [StringTable.bz()] = (StringTable.Jg(), false),
        [StringTable.EQ()] = (StringTable.JH(), false),
        [StringTable.gg()] = (StringTable.Jh(), false),
        [StringTable.GK()] = (StringTable.JI(), false),
        [StringTable.Gl()] = (StringTable.Ji(), false),
        [StringTable.eA()] = (StringTable.JJ(), false),
        [StringTable.Jj()] = (StringTable.JK(), false),
        [StringTable.BG()] = (StringTable.Jk(), false),
        [StringTable.JL()] = (StringTable.Jl(), false),
        [StringTable.cU()] = (StringTable.JM(), false),
        [StringTable.Jm()] = (StringTable.JN(), false),
        [StringTable.iL()] = (StringTable.Jn(), false),
        [StringTable.dG()] = (StringTable.JO(), false),
        [StringTable.Jo()] = (StringTable.JP(), false),
        [StringTable.Jp()] = (StringTable.JQ(), false),
        [StringTable.Jq()] = (StringTable.JR(), false),
        [StringTable.Jr()] = (StringTable.JS(), false),
        [StringTable.dX()] = (StringTable.Js(), false),
        [StringTable.BF()] = (StringTable.JT(), false),
        [StringTable.gf()] = (StringTable.Jt(), false),
        [StringTable.gJ()] = (StringTable.JU(), false),
        [StringTable.gI()] = (StringTable.Ju(), false),
        [StringTable.JV()] = (StringTable.Jv(), false),
        [StringTable.Ib()] = (StringTable.JW(), false),
        [StringTable.cN()] = (StringTable.Jw(), false),
        [StringTable.JX()] = (StringTable.Jx(), false),
        [StringTable.Ec()] = (StringTable.JY(), false),
        [StringTable.EB()] = (StringTable.Jy(), false),
        [StringTable.y()] = (StringTable.JZ(), false),
        [StringTable.cg()] = (StringTable.Jz(), false),
        [StringTable.bw()] = (StringTable.jA(), false),
        [StringTable.cj()] = (StringTable.ja(), false),
        [StringTable.Fa()] = (StringTable.jB(), false),
        [StringTable.Be()] = (StringTable.jb(), false),
        [StringTable.Hv()] = (StringTable.jC(), false),
        [StringTable.HY()] = (StringTable.jc(), false),
        [StringTable.iP()] = (StringTable.jD(), false),
        [StringTable.cV()] = (StringTable.jd(), false),
        [StringTable.jE()] = (StringTable.je(), false),
        [StringTable.BB()] = (StringTable.jF(), false),
        [StringTable.Dn()] = (StringTable.jf(), false),
        [StringTable.hP()] = (StringTable.jG(), false),
        [StringTable.ge()] = (StringTable.jg(), true),
        [StringTable.dv()] = (StringTable.jH(), false),
        [StringTable.ao()] = (StringTable.jh(), false),
        [StringTable.dY()] = (StringTable.jI(), false),
        [StringTable.ji()] = (StringTable.jJ(), false),
        [StringTable.jj()] = (StringTable.jK(), false),
        [StringTable.jk()] = (StringTable.jL(), false),
        [StringTable.jl()] = (StringTable.jM(), false),
        [StringTable.jm()] = (StringTable.jN(), false),
        [StringTable.cy()] = (StringTable.jn(), false),
        [StringTable.jO()] = (StringTable.jo(), false),
        [StringTable.jP()] = (StringTable.jp(), false),
        [StringTable.jQ()] = (StringTable.jq(), false),
        [StringTable.jR()] = (StringTable.jr(), false),
        [StringTable.fV()] = (StringTable.jS(), false),
        [StringTable.cQ()] = (StringTable.js(), false),
        [StringTable.fr()] = (StringTable.jT(), false),
        [StringTable.Cn()] = (StringTable.jt(), false),
        [StringTable.aV()] = (StringTable.jU(), false),
        [StringTable.co()] = (StringTable.ju(), false),
        [StringTable.jV()] = (StringTable.jv(), false),
        [StringTable.en()] = (StringTable.jW(), false),
        [StringTable.jw()] = (StringTable.jX(), false),
        [StringTable.jx()] = (StringTable.jY(), true),
        [StringTable.jy()] = (StringTable.jZ(), false),
        [StringTable.jz()] = (StringTable.KA(), false),
        [StringTable.Ka()] = (StringTable.KB(), false),
        [StringTable.Ho()] = (StringTable.Kb(), false),
        [StringTable.KC()] = (StringTable.Kc(), false),
        [StringTable.fP()] = (StringTable.KD(), false),
        [StringTable.Kd()] = (StringTable.KE(), false),
        [StringTable.Ke()] = (StringTable.KF(), false)
    };

    // name -> detail path.
    private static readonly Dictionary<string, string> DetailPaths = new Dictionary<string, string>
    {
        [StringTable.Em()] = StringTable.Kf(),
        [StringTable.ci()] = StringTable.KG(),
        [StringTable.BF()] = StringTable.Kg(),
        [StringTable.ek()] = StringTable.KH(),
        [StringTable.ej()] = StringTable.Kh(),
        [StringTable.cL()] = StringTable.KI(),
        [StringTable.Cb()] = StringTable.Ki(),
        [StringTable.eo()] = StringTable.KJ(),
        [StringTable.EQ()] = StringTable.Kj(),
        [StringTable.gg()] = StringTable.KK(),
        [StringTable.JX()] = StringTable.Kk(),
        [StringTable.gf()] = StringTable.KL(),
        [StringTable.Ib()] = StringTable.Kl(),
        [StringTable.cU()] = StringTable.KM(),
        [StringTable.Be()] = StringTable.Km(),
        [StringTable.Hv()] = StringTable.KN(),
        [StringTable.cV()] = StringTable.Kn(),
        [StringTable.iU()] = StringTable.KO(),
        [StringTable.dH()] = StringTable.Ko(),
        [StringTable.y()] = StringTable.KP(),
        [StringTable.jR()] = StringTable.Kp(),
        [StringTable.jP()] = StringTable.KQ(),
        [StringTable.jQ()] = StringTable.Kq(),
        [StringTable.Fa()] = StringTable.KR(),
        [StringTable.Bv()] = StringTable.Kr(),
        [StringTable.hP()] = StringTable.KS(),
        [StringTable.fV()] = StringTable.Ks(),
        [StringTable.cN()] = StringTable.KT(),
        [StringTable.cX()] = StringTable.Kt(),
        [StringTable.jk()] = StringTable.KU(),
        [StringTable.en()] = StringTable.Ku(),
        [StringTable.dX()] = StringTable.KV(),
        [StringTable.jj()] = StringTable.Kv(),
        [StringTable.jm()] = StringTable.KW()
    };

    /// <summary>
    /// Holds one parsed Geometry per requested name. Entries are never removed, and unknown names
    /// get their own entry holding the fallback shape. Every Path made for a name shares the cached
    /// instance.
    /// </summary>
    private static readonly Dictionary<string, Geometry> GeometryCache = new Dictionary<string, Geometry>();

    /// <summary>
    /// Returns the parsed shape for a name. The first call parses and stores it; later calls return
    /// the same object.
    /// </summary>
    public static Geometry Geometry(string name)
    {
        if (!GeometryCache.TryGetValue(name, out var g))
        {
            // An unknown name takes the path data of the entry keyed by StringTable.ao(), so
            // callers always get a drawable shape rather than a lookup failure. The fill flag is
            // discarded here because only the shape is cached.
            var (data, _) = IconPaths.TryGetValue(name, out var t) ? t : IconPaths[StringTable.ao()];
            g = Avalonia.Media.Geometry.Parse(data);
            // Cached under the requested name rather than the fallback key, so the next call for
            // the same unknown name hits the cache directly.
            GeometryCache[name] = g;
        }
        return g;
    }

    // Build a 24dp vector glyph. If brush is null, binds to a theme brush resource
    // so the icon tracks theme switches.
    public static Control Make(string name, double size = 16, IBrush brush = null, double stroke = 2)
    {
        // An unknown name yields false, so fallback icons are always stroked, whatever the
        // fallback entry's own flag says.
        bool fillPref = IconPaths.TryGetValue(name, out var t) && t.Fill;
        // The path keeps its natural 24×24 size with Stretch.None. Scaling happens only in the
        // Viewbox, so the stroke scales with the icon: at size 16 the factor is 16/24, and a
        // stroke of 2 renders about 1.33 units wide.
        var path = new Avalonia.Controls.Shapes.Path
        {
            Classes = { fillPref ? StringTable.iR() : StringTable.iq() },
            Data = Geometry(name),
            StrokeThickness = fillPref ? 0 : stroke,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 24,
            Height = 24,
            Stretch = Stretch.None
        };
        // A filled icon gets only its Fill set and a stroked icon only its Stroke. The other
        // property is left unset, so a stroked icon stays hollow.
        if (brush != null)
        {
            if (fillPref)
            {
                path.Fill = brush;
            }
            else
            {
                path.Stroke = brush;
            }
        }
        else
        {
            // With no brush given, the matching property is bound to the theme resource keyed by
            // StringTable.EJ(). The binding follows that resource as it changes, which a fixed
            // brush would not.
            path.Bind(fillPref ? Avalonia.Controls.Shapes.Shape.FillProperty : Avalonia.Controls.Shapes.Shape.StrokeProperty, path.GetResourceObservable(StringTable.EJ()));
        }
        // Canvas gives the path fixed 24×24 coordinates for the Viewbox to scale uniformly to size
        // × size. With hit testing off, pointer input passes through to the control hosting the
        // icon.
        var vb = new Viewbox
        {
            Width = size,
            Height = size,
            Child = new Canvas { Width = 24, Height = 24, Children = { path } },
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Styled and Themed cast this result back to Viewbox and read Canvas.Children[0] as the
        // Path, so this nesting and single child must stay as built.
        return vb;
    }

    // Same as Themed(), with the brush resource as an optional argument.
    public static Control Duo(string name, double size = 16, string resource = "Text", double stroke = 2)
    {
        // Only reorders arguments, with the resource name defaulting to "Text" and the size and
        // stroke becoming optional before it.
        return Themed(name, resource, size, stroke);
    }

    // Icon with its stroke and fill brushes cleared so styles can set them.
    public static Control Styled(string name, double size = 16, double stroke = 2)
    {
        // Passing Transparent instead of null keeps Make from binding to the default theme
        // resource, which would otherwise have to be undone.
        var vb = (Viewbox)Make(name, size, Brushes.Transparent, stroke);
        var path = (Avalonia.Controls.Shapes.Path)((Canvas)vb.Child).Children[0];
        // Clearing the local values is what lets style setters apply, since a local value outranks
        // a style. Both properties are cleared, so a style can set either one.
        path.ClearValue(Avalonia.Controls.Shapes.Shape.StrokeProperty);
        path.ClearValue(Avalonia.Controls.Shapes.Shape.FillProperty);
        return vb;
    }

    // True if an icon has a named detail (fill / inner) path.
    public static bool HasDetail(string name) => DetailPaths.ContainsKey(name);

    // Make in one fixed colour.
    public static Control Themed(string name, Color color, double size = 16, double stroke = 2) => Make(name, size, new SolidColorBrush(color), stroke);

    // Themed Make: the path's stroke (or fill, for filled icons) tracks the `resource` brush.
    // Returns the same Viewbox as Make() so callers can swap them freely.
    public static Control Themed(string name, string resource, double size = 16, double stroke = 2)
    {
        // Transparent stops Make from adding its own binding to the default resource. The binding
        // below then replaces this placeholder.
        var vb = (Viewbox)Make(name, size, Brushes.Transparent, stroke);
        var path = (Avalonia.Controls.Shapes.Path)((Canvas)vb.Child).Children[0];
        // The fill check is repeated here because Make does not return the flag. Without it, a
        // filled icon would have its stroke bound while its fill stayed transparent.
        bool fillPref = IconPaths.TryGetValue(name, out var t) && t.Fill;
        // Binds to the caller's resource key instead of the default one, so the icon follows that
        // brush when the theme changes.
        path.Bind(fillPref ? Avalonia.Controls.Shapes.Shape.FillProperty : Avalonia.Controls.Shapes.Shape.StrokeProperty, path.GetResourceObservable(resource));
        // Returns the same tree shape as Make, so the caller can reach the Path the same way.
        return vb;
    }
}
