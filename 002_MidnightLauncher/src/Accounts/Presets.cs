using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Midnight.Launcher.Services;

namespace Midnight.Launcher.Accounts;

/// <summary>
///     A remembered dress, the cosmetics and the skin together, waiting to be put on
///     again in one breath instead of forty clicks.
/// </summary>
public sealed class Preset
{
    /// <summary>The preset's id, which names its skin file. Lowercase hex.</summary>
    public string Id { get; set; } = "";

    /// <summary>What the preset is called.</summary>
    public string Name { get; set; } = "";

    /// <summary>The banner colour, always as <c>#RRGGBB</c>.</summary>
    public string Color { get; set; } = PresetLibrary.Colors[0].Hex;

    /// <summary>The banner's glyph, always a member of <see cref="PresetLibrary.Icons"/>.</summary>
    public string Icon { get; set; } = PresetLibrary.Icons[0];

    /// <summary>When it was remembered, for the order the library lists it in.</summary>
    public DateTime MadeAt { get; set; }

    /// <summary>The cosmetics this preset kept, or null when it carried none.</summary>
    public Equipped Cosmetics { get; set; }

    /// <summary>The Minecraft cape kept with the cosmetics, or null.</summary>
    public string MinecraftCape { get; set; }

    /// <summary>Whether a skin was kept. It is read through <see cref="PresetLibrary.Skin"/>.</summary>
    public bool HasSkin { get; set; }

    /// <summary>The arm width the skin was stored with.</summary>
    public bool Slim { get; set; }

    /// <summary>The kept skin's fingerprint, for telling whether it is the one being worn.</summary>
    public string SkinHash { get; set; }
}

/// <summary>
///     One change to make the equipped set read what a preset remembered: a cosmetic
///     slot, a model, or a model's lift.
/// </summary>
public sealed record PresetStep(string Kind, string Slot, string Id, double Lift = 0d);

/// <summary>
///     The presets the player kept, stored on disk.
/// </summary>
public sealed class PresetLibrary(MidnightPaths paths)
{
    /// <summary>The most presets that may be kept, so the library stays a list worth reading.</summary>
    public const int Most = 60;

    /// <summary>The longest a name may be, once trimmed.</summary>
    public const int NameLength = 32;

    /// <summary>The nine banner colours a preset may be listed under.</summary>
    public static readonly (string Name, string Hex)[] Colors =
    [
        ("Pink", "#FF75D9"), ("Violet", "#B57BFF"), ("Blue", "#6FA8FF"), ("Cyan", "#5CE2FC"),
        ("Green", "#7BE8A8"), ("Yellow", "#FFD86B"), ("Orange", "#FF9A5C"), ("Red", "#FF6B7B"),
        ("Rose", "#FF7BD0")
    ];

    /// <summary>The glyphs a preset's banner may wear.</summary>
    public static readonly string[] Icons =
        ["🌈", "✦", "✿", "❄", "☀", "☾", "♥", "Shield", "🔥", "Cape", "🍄", "🐾", "🎀", "⭐", "🌙", "🍬"];

    private readonly string Dir = Path.Combine(paths.Root, "presets");
    private readonly object Lock = new();
    private string IndexPath => Path.Combine(Dir, "presets.json");
    private string SkinPath(string id) => Path.Combine(Dir, id + ".png");

    /// <summary>Every preset whose skin, if it kept one, is still on disk.</summary>
    public List<Preset> List()
    {
        lock (Lock)
        {
            // Presets that kept a skin whose file is gone are hidden here but stay in the index.
            // They still count toward Most and are still found by Restyle, Update and Remove.
            return (Json.Read<List<Preset>>(IndexPath) ?? [])
                .Where(p => !p.HasSkin || File.Exists(SkinPath(p.Id)))
                .OrderBy(p => p.MadeAt)
                .ToList();
        }
    }

    /// <summary>A preset's skin, or null when it kept none or its file is gone.</summary>
    public byte[] Skin(Preset preset)
    {
        string path = SkinPath(preset.Id);
        return preset.HasSkin && File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    /// <summary>The first "Preset N" that no preset answers to, in any case.</summary>
    public string FreeName()
    {
        // Names are compared ignoring case. If "preset 1" and "Preset 2" are taken, the result is
        // "Preset 3".
        HashSet<string> taken = List().Select(p => p.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        int n = 1;
        while (taken.Contains($"Preset {n}")) n++;
        return $"Preset {n}";
    }

    /// <summary>
    /// Remembers a dress and a skin, or either: <paramref name="cosmetics"/> may be null when
    /// only the skin was worth keeping, <paramref name="skin"/> too, the dress.
    /// </summary>
    /// <exception cref="LauncherException">Nothing at all was asked for, there are too many, or the skin is not one.</exception>
    public Preset Add(string name, string color, string icon, Equipped cosmetics, string minecraftCape, byte[] skin, bool slim)
    {
        // This check runs before the lock and before any file is touched, so nothing on disk
        // changes.
        if (cosmetics == null && skin == null) throw new LauncherException("There is nothing here to keep.");
        lock (Lock)
        {
            List<Preset> index = Json.Read<List<Preset>>(IndexPath) ?? [];
            // The count uses the raw index, including presets that List hides for a missing skin.
            if (index.Count >= Most)
                throw new LauncherException($"There is room for {Most} presets, and all of them are spoken for.");
            Preset preset = new()
            {
                Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(),
                MadeAt = DateTime.UtcNow
            };
            // Store may throw on a bad skin. Because the index is only written after it returns, a
            // rejected preset never reaches the index.
            ApplyBanner(preset, name, color, icon);
            Store(preset, cosmetics, minecraftCape, skin, slim);
            index.Add(preset);
            Json.Write(IndexPath, index);
            return preset;
        }
    }

    /// <summary>Renames a preset and changes the banner it is listed under.</summary>
    public void Restyle(string id, string name, string color, string icon)
    {
        Amend(id, p => ApplyBanner(p, name, color, icon));
    }

    /// <summary>
    /// Rewrites what a preset kept: the dress only if it kept one, the skin only if it kept one.
    /// </summary>
    public void Update(string id, Equipped cosmetics, string minecraftCape, byte[] skin, bool slim)
    {
        // Only the parts the preset already kept are rewritten. A skin-only preset cannot gain a
        // dress here, and a dress-only preset cannot gain a skin.
        Amend(id, p => Store(p, p.Cosmetics != null ? cosmetics : null, p.Cosmetics != null ? minecraftCape : null,
                p.HasSkin ? skin : null, slim));
    }

    /// <summary>Forgets a preset; its skin goes with it.</summary>
    public void Remove(string id)
    {
        lock (Lock)
        {
            List<Preset> index = Json.Read<List<Preset>>(IndexPath) ?? [];
            // An unknown id removes nothing, but the index is still rewritten.
            index.RemoveAll(p => p.Id == id);
            Json.Write(IndexPath, index);
            // A skin file that cannot be deleted is left behind. The preset is already gone from
            // the index by this point.
            try
            {
                File.Delete(SkinPath(id));
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>Sets a preset's name, colour and glyph, falling back to defaults for anything unusable.</summary>
    private static void ApplyBanner(Preset preset, string name, string color, string icon)
    {
        string tag = (name ?? "").Trim();
        // Names are trimmed and cut to 32 characters, so a 40-character name keeps its first 32. A
        // blank name becomes "Preset", which is not checked against names already taken.
        preset.Name = tag.Length == 0 ? "Preset" : tag.Length > NameLength ? tag[..NameLength] : tag;
        // Any six-digit hex colour is accepted, not only the palette, and it is uppercased:
        // "#ff75d9" is stored as "#FF75D9".
        preset.Color = Regex.IsMatch(color ?? "", "^#[0-9a-fA-F]{6}$")
            ? color.ToUpperInvariant() : Colors[0].Hex;
        // An icon outside the list falls back to the first glyph rather than failing.
        preset.Icon = Icons.Contains(icon) ? icon : Icons[0];
    }

    /// <summary>Writes a dress and skin into a preset and its file.</summary>
    private void Store(Preset preset, Equipped cosmetics, string minecraftCape, byte[] skin, bool slim)
    {
        // The dress is copied, so later changes to the caller's set do not reach the stored
        // preset.
        preset.Cosmetics = cosmetics == null ? null : Copy(cosmetics);
        // A Minecraft cape is only kept alongside a dress.
        preset.MinecraftCape = cosmetics == null ? null : minecraftCape;
        if (skin == null)
        {
            // A null skin leaves a kept skin, its file, Slim and SkinHash untouched. Only a preset
            // without a skin has its hash cleared.
            if (preset.HasSkin) return;
            preset.SkinHash = null;
            return;
        }

        string problem = SkinLibrary.Check(skin);
        if (problem != null) throw new LauncherException(problem);
        Directory.CreateDirectory(Dir);
        // The file is written before HasSkin is set. A skin that fails Check leaves no file and no
        // flag.
        Json.WriteAtomically(SkinPath(preset.Id), skin);
        preset.HasSkin = true;
        preset.Slim = slim;
        preset.SkinHash = SkinLibrary.Hash(skin);
    }

    private void Amend(string id, Action<Preset> change)
    {
        lock (Lock)
        {
            List<Preset> index = Json.Read<List<Preset>>(IndexPath) ?? [];
            Preset preset = index.FirstOrDefault(p => p.Id == id);
            // An unknown id is ignored and the index is not rewritten.
            if (preset == null) return;
            change(preset);
            Json.Write(IndexPath, index);
        }
    }

    /// <summary>
    /// The steps that turn <paramref name="now"/> into <paramref name="want"/>: one for each
    /// cosmetic slot that differs, then for each model slot a model step where the model
    /// differs and a lift step where the wanted lift differs.
    /// </summary>
    /// <param name="owned">Whether the account owns a cosmetic. A wanted one it does not own gets no step and is counted in the second value instead.</param>
    public static (List<PresetStep> Steps, int Missing) Steps(
        global::Midnight.Launcher.Services.Equipped now, global::Midnight.Launcher.Services.Equipped want, Func<string, bool> owned)
    {
        List<PresetStep> steps = [];
        int missing = 0;
        void check(string kind, string have, string wanted)
        {
            // When both values are null they are equal, so no step is added.
            if (have == wanted) return;
            // Taking a slot off, where wanted is null, always gets a step and is never counted as
            // missing.
            if (wanted != null && !owned(wanted))
            {
                missing++;
                return;
            }

            // Cosmetic steps carry no slot; the kind alone names what changes.
            steps.Add(new PresetStep(kind, null, wanted));
        }

        check("Cape", now.Cape, want.Cape);
        check("Effect", now.Effect, want.Effect);
        check("Trim", now.Trim, want.Trim);
        check("Elytra", now.Elytra, want.Elytra);
        check("Shield", now.Shield, want.Shield);
        // Slots holding null count as empty on either side. Sorting keeps the step order the same
        // from call to call.
        foreach (string slot in now.Models.Where(m => m.Value != null).Select(m => m.Key)
                     .Union(want.Models.Where(m => m.Value != null).Select(m => m.Key)).Order())
        {
            string have = now.Models.GetValueOrDefault(slot);
            string wanted = want.Models.GetValueOrDefault(slot);
            // An unchanged model still lets its lift be checked below.
            bool sets = have == wanted;
            if (!sets)
            {
                if (wanted != null && !owned(wanted))
                {
                    missing++;
                    continue; // a model the account does not own is skipped, its lift with it
                }

                steps.Add(new PresetStep("Model", slot, wanted));
                // Removing a model never gets a lift step.
                sets = wanted != null;
            }

            // A lift missing from now counts as 0. Differences of 0.001 or less are ignored, so
            // 0.5 against 0.5004 gives no step.
            if (sets && wanted != null && want.Lifts.TryGetValue(slot, out double lift)
                && Math.Abs(now.Lifts.GetValueOrDefault(slot) - lift) > 0.001)
                steps.Add(new PresetStep("Lift", slot, wanted, lift));
        }

        return (steps, missing);
    }

    /// <summary>
    /// Whether the equipped set reads a preset - its dress matches, wholly, and its skin
    /// is the one being worn. A preset that kept no dress does not check the equipped set.
    /// </summary>
    public static bool Wearing(Preset preset, global::Midnight.Launcher.Services.Equipped now, string minecraftCape, string skinHash)
    {
        // Ownership is ignored here, so an unowned item still makes the preset not worn. The cape
        // is only compared when both sides know one.
        if (preset.Cosmetics != null && (now == null || Steps(now, preset.Cosmetics, _ => true).Steps.Count > 0
                || (preset.MinecraftCape != null && minecraftCape != null && preset.MinecraftCape != minecraftCape)))
            return false;
        // A preset without a skin matches whatever skin is worn.
        return !preset.HasSkin || preset.SkinHash == skinHash;
    }

    /// <summary>A copy of a dress, without empty model slots or lifts for them.</summary>
    public static global::Midnight.Launcher.Services.Equipped Copy(global::Midnight.Launcher.Services.Equipped e) => new()
    {
        Cape = e.Cape, Effect = e.Effect, Trim = e.Trim, Elytra = e.Elytra, Shield = e.Shield,
        Models = e.Models.Where(m => m.Value != null).ToDictionary(m => m.Key, m => m.Value),
        Lifts = e.Lifts.Where(l => e.Models.GetValueOrDefault(l.Key) != null)
            .ToDictionary(l => l.Key, l => l.Value)
    };
}
