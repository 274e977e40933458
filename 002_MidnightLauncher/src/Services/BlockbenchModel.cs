/*
 * Converts a Blockbench free-form JSON model into a wearable import document in two stages. Read
 * checks the single embedded PNG texture and walks the outliner. It bakes each exported cube or
 * mesh into a Box that holds its combined rotation and translation, in a space where x and y are
 * flipped around the neck at height 24. It then guesses an equipment slot and each group's motion
 * and glow. Build runs afterwards: it places every Box relative to its slot anchor, merges boxes
 * that share slot, motion, glow, pivot and rotation into one bone, and enforces the size and
 * bounds limits.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Midnight.Launcher.Services;

/// <summary>
/// A single-texture Blockbench <b>free-form</b> model, baked to a wearable import document.
/// Cubes and meshes are grouped into bones by slot, motion, glow, pivot and rotation.
/// </summary>
public sealed class BlockbenchModel
{
    /// <summary>
    /// Largest texture width and height in pixels, checked in Read against the PNG header.
    /// </summary>
    private const int TextureLimit = 512;
    /// <summary>
    /// Read at the end of Build: bones after merging, cubes only (BoxCount excludes meshes), and
    /// total mesh quads.
    /// </summary>
    private const int BoneLimit = 256;
    private const int BoxLimit = 2048;
    private const int MeshQuadLimit = 6144;
    /// <summary>
    /// Largest UTF-8 size of the serialised document, which the error message reports as 768 KB.
    /// </summary>
    private const int DocumentByteLimit = 786432;
    /// <summary>
    /// Largest absolute coordinate allowed for any output cube corner, bone idle position or mesh
    /// vertex, in anchor-relative units.
    /// </summary>
    private const double VanillaBoundary = 48.0;

    /// <summary>Display name (the model's name, or the file stem).</summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>Equipment slot: head/hat/body/arms/legs.</summary>
    public string Slot { get; set; } = "hat";

    /// <summary>Outliner groups, in discovery order.</summary>
    public List<Group> Groups { get; } = [];

    /// <summary>The model's single texture (PNG bytes).</summary>
    public byte[] Png { get; private set; } = [];
    /// <summary>
    /// Read from the PNG header; after a successful Read both lie between 1 and TextureLimit.
    /// </summary>
    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>
    /// Cubes have Quads set to null and meshes do not, so FaceCount totals mesh quads and counts no
    /// cube faces.
    /// </summary>
    public int BoxCount => boxes.Count(static g => g.Quads == null);
    public int MeshCount => boxes.Count(static g => g.Quads != null);
    public int FaceCount => boxes.Sum(static g => g.Quads?.Count ?? 0);

    /// <summary>Elements left out: unsupported element types and mesh faces with more than four corners.</summary>
    public int LeftOut { get; private set; }

    /// <summary>One Blockbench outliner group.</summary>
    public sealed class Group
    {
        /// <summary>
        /// Passed through Title, so it is capitalised and at most 32 characters long; Guessed
        /// lowercases it for keyword tests.
        /// </summary>
        public string Name { get; init; } = string.Empty;

        /// <summary>
        /// After Read this holds a value from Guessed; Build copies whatever value is set into
        /// every bone the group owns.
        /// </summary>
        public string Motion { get; set; } = "none";

        /// <summary>
        /// Set in Read from keywords in the group name; Build ORs it with the box's own Glow.
        /// </summary>
        public bool Glow { get; set; }
    }

    /// <summary>A cube — or a mesh as a list of quads — in model space.</summary>
    private sealed class Box
    {
        /// <summary>
        /// Index into Groups of the innermost enclosing group, or -1 for an element outside every
        /// group.
        /// </summary>
        public int Owner;
        /// <summary>
        /// A model point v is placed at R·v + P (see Place); for meshes both are reset to identity
        /// and zero, because the quads already hold placed coordinates.
        /// </summary>
        public double[,] R = Identity();
        public double[] P = new double[3];
        /// <summary>
        /// Rotation origin of the owning group, or of the element itself, in the flipped space;
        /// Build turns it into the bone's idle_position.
        /// </summary>
        public double[] Pivot = new double[3];
        /// <summary>
        /// Unrotated cube extent in the flipped space; for a mesh, the axis-aligned bounds of its
        /// quad vertices.
        /// </summary>
        public double[] Min = new double[3];
        public double[] Max = new double[3];
        /// <summary>
        /// Each quad is 20 doubles: four vertices of x, y, z, u, v, already in the flipped space
        /// and in texture pixels.
        /// </summary>
        public List<double[]>? Quads;
        public double Inflate;
        /// <summary>
        /// Lowercased names of the enclosing groups from outer to inner, then the element name,
        /// separated by spaces; Guess and On search it by substring.
        /// </summary>
        public string Tag = string.Empty;
        /// <summary>
        /// Maps each output face name to [u1, v1, u2, v2] in pixels, plus an optional rotation.
        /// </summary>
        public JsonObject Faces = new();
        public bool Glow;
    }

    // ---- reading --------------------------------------------------------

    /// <summary>Parse a Blockbench model from its JSON text.</summary>
    public static BlockbenchModel Read(string text, string fileName = "")
    {
        JsonObject root;
        try
        {
            // MaxDepth bounds nesting; valid JSON that is not an object fails the cast and becomes
            // a FormatException.
            root = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { MaxDepth = 64 }) as JsonObject
                   ?? throw new FormatException("Not a Blockbench model (no JSON object).");
        }
        catch (JsonException)
        {
            // Only JsonException is converted here, and the parser's details are not carried into
            // the message.
            throw new FormatException("Not a Blockbench model: ");
        }

        if (root["elements"] is not JsonArray elements || root["outliner"] is not JsonArray outliner)
            throw new FormatException("Not a Blockbench model (missing elements and outliner). Upload a free-form .bbmodel.");

        var model = new BlockbenchModel();
        // The model's own name wins; otherwise the file stem is used, which is empty when fileName
        // is empty.
        string raw = Str(root["name"]) ?? Path.GetFileNameWithoutExtension(fileName);
        model.Name = Title(raw);
        JsonArray textures = root["textures"] as JsonArray ?? new JsonArray();

        // The one texture every used element must share.
        var used = new HashSet<int>();
        // Scans the faces of every element, including ones later skipped for export or type, so a
        // second texture on any element fails the single-texture check.
        foreach (JsonObject e in elements.OfType<JsonObject>())
        {
            if (e["faces"] is not JsonObject faces) continue;
            foreach (var (_, f) in faces)
                if (TexRef(f?["texture"], textures) is { } u)
                    used.Add(u);
        }
        if (used.Count == 0) throw new FormatException("The model has no texturable face.");
        if (used.Count > 1) throw new FormatException("Put every element on one texture, then upload again.");
        // TexRef only returns indices below textures.Count, so this lookup is in range; an entry
        // that is not an object is rejected.
        JsonObject tex = textures[used.First()] as JsonObject
                         ?? throw new FormatException("The model's texture is unusable.");

        // The texture must be an embedded PNG data URI.
        string src = Str(tex["source"]) ?? "";
        // The payload after the first comma is decoded as base64; the prefix test and the comma
        // test must both pass.
        int comma = src.IndexOf(',');
        if (!src.StartsWith("data:image/png", StringComparison.Ordinal) || comma < 0)
            throw new FormatException("The texture must be embedded — re-save the model with the texture included.");
        byte[] png;
        try { png = Convert.FromBase64String(src[(comma + 1)..]); }
        catch (FormatException) { throw new FormatException("The texture must be embedded — re-save the model with the texture included."); }
        // At least 24 bytes are needed to reach the dimensions, and the first four bytes must
        // match the start of the PNG signature.
        if (png.Length < 24 || png[0] != 137 || png[1] != 80 || png[2] != 78 || png[3] != 71)
            throw new FormatException("The embedded texture is not a PNG.");
        // Width and height are big-endian 32-bit integers at offsets 16–19 and 20–23, where PNG's
        // header chunk stores them; a set top bit gives a negative value, which the range check
        // rejects.
        int width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
        int height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
        if (width < 1 || height < 1 || width > TextureLimit || height > TextureLimit)
            throw new FormatException($"The texture is {width}x{height} — the limit is {TextureLimit}x{TextureLimit}.");
        model.Png = png;
        model.Width = width;
        model.Height = height;

        // Texel units to texture pixels.
        double scaleX = width / Math.Max(1.0, Num(tex["uv_width"]) ?? Num(root["resolution"]?["width"]) ?? width);
        double scaleY = height / Math.Max(1.0, Num(tex["uv_height"]) ?? Num(root["resolution"]?["height"]) ?? height);

        // Entries of the animations array keyed by uuid; Visit replaces any outliner group whose
        // uuid matches one of them.
        var sources = new Dictionary<string, JsonObject>();
        if (root["animations"] is JsonArray anims)
            foreach (JsonObject a in anims.OfType<JsonObject>())
                if (Str(a["uuid"]) is { } id)
                    sources[id] = a;

        // ToDictionary throws ArgumentException when two elements share a uuid; elements without a
        // uuid cannot be reached from the outliner.
        Dictionary<string, JsonObject> authored = elements.OfType<JsonObject>()
            .Where(static e => Str(e["uuid"]) != null)
            .ToDictionary(static e => Str(e["uuid"])!, static e => e);
        // Uuids already baked or deliberately dropped, so each element is baked at most once even
        // when referenced twice.
        var placed = new HashSet<string>();

        // The outliner goes first so grouped elements receive their group chain; the rest, either
        // unreferenced or lacking a uuid, are then baked with an empty chain, which means no owner
        // and no group rotation.
        foreach (JsonNode? item in outliner) Visit(item, []);
        foreach (JsonObject e in elements.OfType<JsonObject>())
            if (Str(e["uuid"]) is not { } eid || !placed.Contains(eid))
                Bake(e, []);
        // LeftOut counts unsupported element types and mesh faces with more than four corners, so
        // the message depends on whether anything was dropped.
        if (model.boxes.Count == 0)
            throw new FormatException(model.LeftOut > 0
                ? "Every cube sits on the canonical arm rig — draw the wearer's own parts."
                : "The model has no cubes.");

        // Each moving group's motion is guessed from its name.
        HashSet<int> motion = [.. model.boxes.Select(static b => b.Owner)];
        // Guess runs after baking because it reads box tags and positions; boxes is known to be
        // non-empty here.
        model.Slot = model.Guess();
        for (int i = 0; i < model.Groups.Count; i++)
        {
            model.Groups[i].Motion = motion.Contains(i) ? model.Guessed(i) : "none";
            string low = model.Groups[i].Name.ToLowerInvariant();
            // Substring tests on the lowercased name, so a name such as "Glowing" also counts.
            model.Groups[i].Glow = low.Contains("glow") || low.Contains("emissive") || low.Contains("emits") || low.Contains("lightens");
        }
        return model;

        // The chain lists (group node, group index) from outermost to the current parent; each
        // level builds a new list, so siblings never share entries.
        void Visit(JsonNode? node, List<(JsonObject Node, int Index)> chain)
        {
            // A string leaf is an element uuid; unknown or already placed uuids are ignored.
            if (node is JsonValue value && value.TryGetValue(out string? uuid))
            {
                if (authored.TryGetValue(uuid, out JsonObject? element) && placed.Add(uuid))
                    Bake(element, chain);
                return;
            }
            if (node is not JsonObject group) return;

            // The clone keeps this group's children, but from here on its name, rotation, origin
            // and export fields come from the animations entry.
            if (Str(group["uuid"]) is { } key && sources.TryGetValue(key, out JsonObject? shared))
            {
                var merged = (JsonObject)shared.DeepClone();
                merged["children"] = group["children"]?.DeepClone();
                group = merged;
            }
            // Only an explicit false skips the group; a missing or non-boolean export counts as
            // exported, and a dropped group gets no Groups entry.
            if (group["export"] is JsonValue export && export.TryGetValue(out bool exported) && !exported)
            {
                Drop(group);
                return;
            }

            // The index is taken before the children are visited, so Groups is in preorder and
            // nested groups get later indices.
            int index = model.Groups.Count;
            model.Groups.Add(new Group { Name = Title(Str(group["name"]) ?? "group") });
            List<(JsonObject Node, int Index)> inner = [.. chain, (group, index)];
            if (group["children"] is JsonArray children)
                foreach (JsonNode? child in children)
                    Visit(child, inner);
        }

        // Marks every element under an unexported group as placed, so it is never baked.
        void Drop(JsonNode? node)
        {
            if (node is JsonValue leaf && leaf.TryGetValue(out string? uuid)) placed.Add(uuid);
            else if (node is JsonObject g && g["children"] is JsonArray children)
                foreach (JsonNode? child in children) Drop(child);
        }

        // Builds the Box transform from the element's own rotation, then each enclosing group's
        // rotation from innermost to outermost, each about its own origin.
        void Bake(JsonObject e, List<(JsonObject Node, int Index)> chain)
        {
            string type = Str(e["type"]) ?? "cube";
            // Unexported elements are skipped without adding to LeftOut.
            if (e["export"] is JsonValue export && export.TryGetValue(out bool exported) && !exported) return;
            if (type != "cube" && type != "mesh")
            {
                model.LeftOut++;
                return;
            }

            var box = new Box { Owner = chain.Count == 0 ? -1 : chain[^1].Index };
            double[] from = Vec(e["from"]);
            double[] to = Vec(e["to"]);
            (double[] rotation, double[] origin) = ReadRotation(e);
            // Turn rotates about an origin: R becomes m·R and P becomes m·P + origin − m·origin.
            // Because the element's own rotation is applied first, the loop then runs from the
            // last chain entry (innermost) down to index 0.
            Turn(box, rotation, origin);
            for (int x = chain.Count - 1; x >= 0; x--)
                Turn(box, Vec(chain[x].Node["rotation"]), Vec(chain[x].Node["origin"]));

            // An ungrouped element uses its own origin; otherwise the innermost group's origin is
            // used, moved only by the groups above it, because a group's own rotation leaves its
            // origin fixed.
            double[] pivot = chain.Count == 0 ? origin : Vec(chain[^1].Node["origin"]);
            var parent = new Box();
            for (int y = chain.Count - 2; y >= 0; y--)
                Turn(parent, Vec(chain[y].Node["rotation"]), Vec(chain[y].Node["origin"]));
            pivot = Place(parent, pivot);

            string name = (Str(e["name"]) ?? "").ToLowerInvariant();
            // Example: chain "Head" then "Ears", element "LeftEar" gives "head ears leftear".
            box.Tag = string.Join(' ', chain.Select(static c => (Str(c.Node["name"]) ?? "").ToLowerInvariant())) + " " + name;
            // Element glow keywords are "glow" and "neon", unlike the group keywords.
            box.Glow = name.Contains("glow") || name.Contains("neon");

            if (type == "mesh")
            {
                // Place reads box.R and box.P, which still hold the combined transform here, so
                // this call must come before the reset below.
                box.Quads = ReadMesh(e, origin, p => Place(box, p), textures, scaleX, scaleY, width, height, () => model.LeftOut++);
                // A mesh with no usable face is dropped; only faces with more than four corners
                // add to LeftOut, through the callback.
                if (box.Quads.Count == 0) return;
                box.R = Identity();
                box.P = new double[3];
                // The y flip 24 − y maps height 24 to 0 and makes y grow downward; x is negated.
                box.Pivot = [-pivot[0], 24 - pivot[1], pivot[2]];
                // Bounds start at the extremes so the first vertex sets them; a triangle's
                // repeated corner leaves them unchanged.
                box.Min = [double.MaxValue, double.MaxValue, double.MaxValue];
                box.Max = [double.MinValue, double.MinValue, double.MinValue];
                foreach (double[] q in box.Quads)
                    for (int v = 0; v < 4; v++)
                        for (int k = 0; k < 3; k++)
                        {
                            box.Min[k] = Math.Min(box.Min[k], q[v * 5 + k]);
                            box.Max[k] = Math.Max(box.Max[k], q[v * 5 + k]);
                        }
                model.boxes.Add(box);
                return;
            }

            // Conjugating by S = diag(−1, −1, 1) keeps z rotations and negates x and y rotation
            // angles.
            box.R = Mirror(box.R);
            box.P = [-box.P[0], -box.P[1], box.P[2]];
            double[] neck = [0, 24, 0];
            double[] turned = Transform(box.R, neck);
            // With flipped points v' = S·v + neck, the box maps v' to R'·v' + S·P + neck −
            // R'·neck, so these lines store that translation and Place then works directly on
            // flipped corners.
            for (int i = 0; i < 3; i++) box.P[i] += neck[i] - turned[i];
            box.Pivot = [-pivot[0], 24 - pivot[1], pivot[2]];
            // Negation reverses order, so from and to swap for x and y: from x 1 to 3 gives Min −3
            // and Max −1.
            box.Min = [-to[0], 24 - to[1], from[2]];
            box.Max = [-from[0], 24 - from[1], to[2]];
            // Kept as read here; Build drops values that are not positive and caps the rest at 4.
            box.Inflate = Num(e["inflate"]) ?? 0;

            if (e["faces"] is JsonObject faces)
            {
                foreach (var (side, node) in faces)
                {
                    // A face is skipped when it has no valid texture reference or its uv does not
                    // have exactly four entries.
                    if (node is not JsonObject face || TexRef(face["texture"], textures) is null
                        || face["uv"] is not JsonArray { Count: 4 } uv)
                        continue;
                    double u1 = Num(uv[0])!.Value * scaleX;
                    double v1 = Num(uv[1])!.Value * scaleY;
                    double u2 = Num(uv[2])!.Value * scaleX;
                    double v2 = Num(uv[3])!.Value * scaleY;
                    // Flipping x swaps east and west, and flipping y swaps up and down; north and
                    // south keep their names.
                    string? target = side switch
                    {
                        "north" => "north",
                        "south" => "south",
                        "east" => "west",
                        "west" => "east",
                        "up" => "down",
                        "down" => "up",
                        _ => null,
                    };
                    if (target == null) continue;
                    // Up and down faces swap both uv corners, which reverses the image in u and v:
                    // [0, 0, 8, 8] becomes [8, 8, 0, 0].
                    if (side == "up" || side == "down") (u1, v1, u2, v2) = (u2, v2, u1, v1);
                    // Only 90, 180 or 270 is kept, as a fifth entry; 0 or any other value
                    // truncated to int writes no rotation.
                    int turn = (int)(Num(face["rotation"]) ?? 0);
                    var uvs = new JsonArray(Num2(u1), Num2(v1), Num2(u2), Num2(v2));
                    if (turn == 90 || turn == 180 || turn == 270) uvs.Add(turn);
                    box.Faces[target] = uvs;
                }
            }
            // A cube with no kept face adds nothing and is not counted.
            if (box.Faces.Count == 0) return;
            model.boxes.Add(box);
        }
    }

    /// <summary>
    /// Returns quads already in the flipped space. place maps Blockbench model coordinates through
    /// the element's transform, and skipped is invoked once for each face with more than four
    /// corners.
    /// </summary>
    private static List<double[]> ReadMesh(JsonObject e, double[] origin, Func<double[], double[]> place, JsonArray textures,
        double scaleX, double scaleY, int width, int height, Action skipped)
    {
        var quads = new List<double[]>();
        if (e["vertices"] is not JsonObject vertices || e["faces"] is not JsonObject faces) return quads;

        var points = new Dictionary<string, double[]>();
        foreach (var (key, node) in vertices)
        {
            // Entries that are not arrays are ignored, and faces that use them then fail the key
            // check.
            if (node is not JsonArray) continue;
            double[] local = Vec(node);
            // Vertex coordinates are relative to the element origin, so the origin is added before
            // the transform.
            double[] at = place([origin[0] + local[0], origin[1] + local[1], origin[2] + local[2]]);
            points[key] = [-at[0], 24 - at[1], at[2]];
        }

        foreach (var (_, node) in faces)
        {
            if (node is not JsonObject face || TexRef(face["texture"], textures) is null
                || face["vertices"] is not JsonArray ids || face["uv"] is not JsonObject uv)
                continue;
            // Keeps ids that resolve to a point and have a uv of at least two entries; the count
            // comparison below drops the face if any id failed.
            List<string> keys = ids.Select(Str)
                .Where(k => k != null && points.ContainsKey(k) && uv[k] is JsonArray { Count: >= 2 })
                .Select(static k => k!)
                .ToList();
            // Faces with fewer than three valid corners are dropped without being counted.
            if (keys.Count != ids.Count || keys.Count < 3) continue;
            if (keys.Count > 4)
            {
                skipped();
                continue;
            }
            // A triangle repeats its third corner to form a degenerate quad, so every entry has
            // four vertices.
            keys = keys.Count == 4 ? OrderQuad(keys, points) : [keys[0], keys[1], keys[2], keys[2]];

            var quad = new double[20];
            for (int v = 0; v < 4; v++)
            {
                double[] p = points[keys[v]];
                var t = (JsonArray)uv[keys[v]]!;
                quad[v * 5] = p[0];
                quad[v * 5 + 1] = p[1];
                quad[v * 5 + 2] = p[2];
                // UV is turned into pixels and clamped to [0, width] and [0, height]; missing
                // numbers become 0.
                quad[v * 5 + 3] = Math.Clamp((Num(t[0]) ?? 0) * scaleX, 0, width);
                quad[v * 5 + 4] = Math.Clamp((Num(t[1]) ?? 0) * scaleY, 0, height);
            }
            quads.Add(quad);
        }
        return quads;
    }

    /// <summary>Orders four corners so that they run around the quad.</summary>
    private static List<string> OrderQuad(List<string> keys, Dictionary<string, double[]> points)
    {
        // Picks the diagonal. If a and d lie on opposite sides of line b–c, then b–c is a diagonal
        // and c, a, b, d runs around the quad. If c and d straddle a–b, then a, c, b, d is used.
        // Otherwise a–c is taken as the diagonal and the order is kept.
        double[] a = points[keys[0]];
        double[] b = points[keys[1]];
        double[] c = points[keys[2]];
        double[] d = points[keys[3]];
        if (Across(b, c, a, d)) return [keys[2], keys[0], keys[1], keys[3]];
        if (Across(a, b, c, d)) return [keys[0], keys[2], keys[1], keys[3]];
        return keys;

        // Whether p and q lie on opposite sides of the line through from and to.
        static bool Across(double[] from, double[] to, double[] p, double[] q)
        {
            // n runs from p to its foot on the line; since to lies on the line, n·(q − to) is
            // positive only when q is beyond the line as seen from p. A zero-length line uses from
            // as the foot, and a q exactly on the line gives false.
            double[] dir = [to[0] - from[0], to[1] - from[1], to[2] - from[2]];
            double len = dir[0] * dir[0] + dir[1] * dir[1] + dir[2] * dir[2];
            double t = len < 1e-12 ? 0 : ((p[0] - from[0]) * dir[0] + (p[1] - from[1]) * dir[1] + (p[2] - from[2]) * dir[2]) / len;
            double[] n = [from[0] + dir[0] * t - p[0], from[1] + dir[1] * t - p[1], from[2] + dir[2] * t - p[2]];
            return n[0] * (q[0] - to[0]) + n[1] * (q[1] - to[1]) + n[2] * (q[2] - to[2]) > 0;
        }
    }

    /// <summary>The groups that own at least one baked cube or mesh, in order.</summary>
    public IEnumerable<Group> MovingGroups() =>
        boxes.Select(static b => b.Owner).Where(static g => g >= 0).Distinct().Order().Select(g => Groups[g]);

    // ---- slot and motion ------------------------------------------------

    private static readonly (string Slot, string[] Hints)[] Profiles =
    [
        ("head", ["head"]),
        ("hat", ["hat", "helmet", "crown", "beanie", "ear", "horn", "halo", "hood", "antler", "visor"]),
        ("arms", ["arm", "hand", "glove", "sleeve", "wrist"]),
        ("legs", ["leg", "foot", "boot", "shoe", "knee"]),
        ("body", ["body", "torso", "chest", "jacket", "wing", "back", "belt", "cape", "tail"]),
    ];

    /// <summary>
    /// Each box votes for the first profile, in array order, that has a hint contained in its Tag,
    /// so "head" is checked before the hat hints and "ear" also matches inside longer words; the
    /// slot with the most votes wins.
    /// </summary>
    private string Guess()
    {
        var tally = new Dictionary<string, int>();
        foreach (Box b in boxes)
            foreach ((string slot, string[] hints) in Profiles)
                if (hints.Any(h => b.Tag.Contains(h)))
                {
                    tally[slot] = tally.GetValueOrDefault(slot) + 1;
                    break;
                }
        // On a tie, MaxBy returns the first maximal entry in dictionary enumeration order.
        if (tally.Count > 0) return tally.MaxBy(kv => kv.Value).Key;

        // No hints: by height (y grows downward from the neck).
        double at = boxes.Average(static b => (Place(b, b.Min)[1] + Place(b, b.Max)[1]) / 2);
        return at < 0 ? "hat"
             : at > 18 ? "legs"
             : "body";
    }

    /// <summary>
    /// Keywords are tested in order, so a name containing both "wing" and "ear" flaps; any name
    /// without a keyword gets "none".
    /// </summary>
    private string Guessed(int group)
    {
        string low = Groups[group].Name.ToLowerInvariant();
        if (low.Contains("wing"))
        {
            if (low.Contains("left")) return "flap_left";
            if (low.Contains("right")) return "flap_right";
            // A non-negative average x counts as left, matching the left anchors at positive x in
            // Build; the set is non-empty because Read only calls this for owning groups.
            double side = boxes.Where(b => b.Owner == group).Average(static b => (Place(b, b.Min)[0] + Place(b, b.Max)[0]) / 2);
            return side >= 0 ? "flap_left" : "flap_right";
        }
        if (low.Contains("ear")) return "sway";
        if (low.Contains("bob") || low.Contains("antenna") || low.Contains("ahoge")) return "bob";
        if (low.Contains("cape")) return "swing";
        return "none";
    }

    /// <summary>
    /// "left" is tested before "right", so a tag holding both counts as left; a centre at exactly x
    /// = 0 also counts as left.
    /// </summary>
    private bool On(Box b)
    {
        if (b.Tag.Contains("left")) return true;
        if (b.Tag.Contains("right")) return false;
        return (Place(b, b.Min)[0] + Place(b, b.Max)[0]) / 2 >= 0;
    }

    // ---- baking ---------------------------------------------------------

    /// <summary>The wearable import document.</summary>
    public JsonObject Build()
    {
        // Slot is settable after Read and must appear in Wearables.Slots.
        if (Array.IndexOf(Wearables.Slots, Slot) < 0)
            throw new FormatException("Pick an equipment slot.");

        // A head is centred on its anchor; a hat drawn below the neck is lifted onto the head.
        var pivot = new double[3];
        // Bounds over all eight placed corners of every box; for a mesh these are the corners of
        // its bounding box.
        var lo = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        var hi = new[] { double.MinValue, double.MinValue, double.MinValue };
        foreach (Box b in boxes)
            foreach (double[] p in Corners(b))
                for (int i = 0; i < 3; i++) { lo[i] = Math.Min(lo[i], p[i]); hi[i] = Math.Max(hi[i], p[i]); }
        // A head is shifted so its x/z centre sits on the anchor and its bottom, the largest y,
        // lands at 0. A hat is lifted only when it lies wholly at or below the neck, and its
        // bottom then goes to −8: a hat spanning y 2..10 gets pivot y 18, so 10 becomes −8 and 2
        // becomes −16. Other slots keep a zero shift.
        if (Slot == "head" || (Slot == "hat" && lo[1] >= 0))
            pivot = [(lo[0] + hi[0]) / 2, hi[1] + (Slot == "hat" ? 8 : 0), (lo[2] + hi[2]) / 2];

        var bones = new List<(string Key, JsonObject Bone, JsonArray Cubes)>();
        int meshQuads = 0;
        foreach (Box b in boxes)
        {
            string slot = Slot switch
            {
                "arms" => On(b) ? "left_arm" : "right_arm",
                "legs" => On(b) ? "left_leg" : "right_leg",
                _ => Slot,
            };
            double[] anchor = Ball(slot);
            var local = new double[3];
            var limb = new double[3];
            for (int i = 0; i < 3; i++)
            {
                // local is the box translation and limb the box pivot, both relative to the limb
                // anchor and the shift.
                local[i] = b.P[i] - anchor[i] - pivot[i];
                limb[i] = b.Pivot[i] - anchor[i] - pivot[i];
            }
            // idle is chosen so that rotating the unrotated cube, Min+idle to Max+idle, by R about
            // limb reproduces its placement: R·(v + idle − limb) + limb = R·v + local, because
            // idle − limb = Rᵀ·(local − limb). Meshes have R = identity, so idle = local and p is
            // zero.
            var corner = new[] { local[0] - limb[0], local[1] - limb[1], local[2] - limb[2] };
            double[] idle = Quarter(b.R, corner);
            for (int i = 0; i < 3; i++) idle[i] += limb[i];

            // Euler angles in degrees, in the same x, y, z order that Rotation uses.
            double[] p = Quarter(b.R);
            string motion = b.Owner >= 0 ? Groups[b.Owner].Motion : "none";
            bool glow = b.Glow || (b.Owner >= 0 && Groups[b.Owner].Glow);
            // Boxes whose keys match exactly share one bone, so pivots and rotations equal to
            // three decimals merge; the default tuple from the lookup has a null Bone.
            string key = string.Join(',',
                new[] { slot, motion, glow ? "glow" : "" }
                .Concat(limb.Concat(p).Select(static v => Num2(v).ToString(CultureInfo.InvariantCulture))));
            (string Key, JsonObject Bone, JsonArray Cubes) bone = bones.FirstOrDefault(kv => kv.Key == key);
            if (bone.Bone is null)
            {
                var list = new JsonArray();
                var node = new JsonObject { ["slot"] = slot, ["idle_position"] = Arr(limb), ["rotation"] = Arr(p), ["motion"] = motion, ["textures"] = list };
                if (glow) node["glow"] = true;
                bone = (key, node, list);
                bones.Add(bone);
            }

            if (b.Quads is { } mesh)
            {
                // The quads array is created lazily, so a bone holding only cubes has no "quads"
                // entry.
                if (bone.Bone["quads"] is not JsonArray quads)
                {
                    quads = new JsonArray();
                    bone.Bone["quads"] = quads;
                }
                foreach (double[] q in mesh)
                {
                    var quad = new JsonArray();
                    for (int v = 0; v < 4; v++)
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            // Each vertex is offset by idle, which equals local for meshes, and
                            // each x, y and z is checked against the boundary; u and v are written
                            // as stored.
                            double coord = q[v * 5 + k] + idle[k];
                            if (Math.Abs(coord) > VanillaBoundary) throw new FormatException("A model cube is outside the wearable space — move the model inside the body's reach.");
                            quad.Add(Num2(coord));
                        }
                        quad.Add(Num2(q[v * 5 + 3]));
                        quad.Add(Num2(q[v * 5 + 4]));
                    }
                    quads.Add(quad);
                    meshQuads++;
                }
                continue;
            }

            var from = new double[3];
            var to = new double[3];
            for (int i = 0; i < 3; i++) { from[i] = b.Min[i] + idle[i]; to[i] = b.Max[i] + idle[i]; }
            // Both cube corners and the bone's idle position must stay within the boundary.
            if (from.Concat(to).Concat(limb).Any(static v => Math.Abs(v) > VanillaBoundary))
                throw new FormatException("A model cube is outside the wearable space — move the model inside the body's reach.");
            var cube = new JsonObject { ["from"] = Arr(from), ["to"] = Arr(to) };
            // Only a positive inflate is written, capped at 4.
            if (b.Inflate > 0) cube["inflate"] = Num2(Math.Min(4, b.Inflate));
            // A JsonNode can have only one parent, so the box's Faces object is cloned before
            // being attached to the output.
            cube["faces"] = b.Faces.DeepClone();
            bone.Cubes.Add(cube);
        }
        // The limits are checked only after every box is converted; BoxCount counts cubes
        // regardless of merging.
        if (bones.Count > BoneLimit) throw new FormatException($"{bones.Count} bones — a wearable takes {BoneLimit} at most.");
        if (BoxCount > BoxLimit) throw new FormatException($"{BoxCount} boxes — a wearable takes {BoxLimit} at most.");
        if (meshQuads > MeshQuadLimit) throw new FormatException($"{meshQuads} quads — a wearable takes {MeshQuadLimit} at most.");

        var document = new JsonObject { ["slot"] = Slot, ["texture"] = new JsonArray(Width, Height), ["bones"] = new JsonArray(bones.Select(static kv => (JsonNode)kv.Bone).ToArray()) };
        // Measured on the compact serialisation; the KB figures in the message use integer
        // division.
        int bytes = Encoding.UTF8.GetByteCount(document.ToJsonString());
        if (bytes > DocumentByteLimit) throw new FormatException($"The converted model is {bytes / 1024} KB of JSON — the upload takes {DocumentByteLimit / 1024} KB at most.");
        return document;

        // Anchors in the flipped space: arms at x ±5, legs at x ±1.9, left at positive x as On
        // expects; other slots anchor at the origin.
        static double[] Ball(string slot) => slot switch
        {
            "right_arm" => [-5, 2, 0],
            "left_arm" => [5, 2, 0],
            "right_leg" => [-1.9, 12, 0],
            "left_leg" => [1.9, 12, 0],
            _ => new double[3],
        };
    }

    // ---- geometry -------------------------------------------------------

    private static double[,] Identity() => new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };

    /// <summary>Rotation matrix from Euler angles in degrees (x, then y, then z).</summary>
    private static double[,] Rotation(double[] degrees)
    {
        // The matrix is Rz·Ry·Rx, so a vector is turned about x first, then y, then z.
        double x = degrees[0] * Math.PI / 180;
        double y = degrees[1] * Math.PI / 180;
        double z = degrees[2] * Math.PI / 180;
        double cx = Math.Cos(x), sx = Math.Sin(x);
        double cy = Math.Cos(y), sy = Math.Sin(y);
        double cz = Math.Cos(z), sz = Math.Sin(z);
        return new double[,]
        {
            { cy * cz, cz * sy * sx - cx * sz, cx * cz * sy + sx * sz },
            { cy * sz, cx * cz + sx * sy * sz, -cz * sx + cx * sy * sz },
            { -sy, cy * sx, cy * cx },
        };
    }

    /// <summary>Euler angles in degrees of a rotation matrix.</summary>
    private static double[] Quarter(double[,] m)
    {
        // Inverts Rotation, where m[2,0] = −sin y. When |sin y| is at least 0.99999, x and z
        // cannot be separated, so x is set to 0 and the whole twist goes into z.
        double s = Math.Clamp(-m[2, 0], -1, 1);
        double y = Math.Asin(s);
        double x, z;
        if (Math.Abs(s) < 0.99999)
        {
            x = Math.Atan2(m[2, 1], m[2, 2]);
            z = Math.Atan2(m[1, 0], m[0, 0]);
        }
        else
        {
            x = 0;
            z = Math.Atan2(-m[0, 1], m[1, 1]);
        }
        return [Degrees(x), Degrees(y), Degrees(z)];

        static double Degrees(double radians)
        {
            // Near-zero angles snap to 0 so tiny noise does not reach the bone keys and output.
            double d = radians * 180 / Math.PI;
            return Math.Abs(d) < 1e-6 ? 0 : d;
        }
    }

    /// <summary>
    /// Standard product a·b; Turn calls it as m·R, so each new rotation applies after the existing
    /// ones.
    /// </summary>
    private static double[,] Multiply(double[,] a, double[,] b)
    {
        var m = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int k = 0; k < 3; k++)
                m[i, k] = a[i, 0] * b[0, k] + a[i, 1] * b[1, k] + a[i, 2] * b[2, k];
        return m;
    }

    private static double[] Transform(double[,] m, double[] v) =>
    [
        m[0, 0] * v[0] + m[0, 1] * v[1] + m[0, 2] * v[2],
        m[1, 0] * v[0] + m[1, 1] * v[1] + m[1, 2] * v[2],
        m[2, 0] * v[0] + m[2, 1] * v[1] + m[2, 2] * v[2],
    ];

    /// <summary>Multiplies by the transposed (inverse) rotation.</summary>
    private static double[] Quarter(double[,] m, double[] v) =>
    [
        m[0, 0] * v[0] + m[1, 0] * v[1] + m[2, 0] * v[2],
        m[0, 1] * v[0] + m[1, 1] * v[1] + m[2, 1] * v[2],
        m[0, 2] * v[0] + m[1, 2] * v[1] + m[2, 2] * v[2],
    ];

    /// <summary>Flips a rotation into the mirrored x/y model space.</summary>
    private static double[,] Mirror(double[,] m)
    {
        // Computes S·m·S with S = diag(−1, −1, 1). Entries mixing z with x or y change sign, which
        // negates x and y rotation angles and keeps z rotations.
        double[] sign = [-1, -1, 1];
        var r = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int k = 0; k < 3; k++)
                r[i, k] = sign[i] * m[i, k] * sign[k];
        return r;
    }

    private static void Turn(Box box, double[] rotation, double[] origin)
    {
        // An all-zero rotation, including one from a missing array, leaves the box unchanged and
        // ignores origin.
        if (rotation.All(static v => v == 0)) return;
        double[,] m = Rotation(rotation);
        box.R = Multiply(m, box.R);
        double[] p = Transform(m, box.P);
        double[] o = Transform(m, origin);
        for (int i = 0; i < 3; i++) box.P[i] = p[i] + origin[i] - o[i];
    }

    private static double[] Place(Box box, double[] v)
    {
        double[] r = Transform(box.R, v);
        return [r[0] + box.P[0], r[1] + box.P[1], r[2] + box.P[2]];
    }

    private static IEnumerable<double[]> Corners(Box b)
    {
        // Bits 0, 1 and 2 of c choose Max over Min for x, y and z: c = 5 gives (Max x, Min y, Max
        // z).
        for (int c = 0; c < 8; c++)
            yield return Place(b, [
                (c & 1) == 0 ? b.Min[0] : b.Max[0],
                (c & 2) == 0 ? b.Min[1] : b.Max[1],
                (c & 4) == 0 ? b.Min[2] : b.Max[2],
            ]);
    }

    // ---- shared ---------------------------------------------------------

    private static (double[] Rotation, double[] Origin) ReadRotation(JsonObject e)
    {
        // Two forms are accepted: an object with angle, axis and an optional origin, which rotates
        // about one axis, or an array of three Euler degrees using the element origin.
        double[] origin = Vec(e["origin"]);
        if (e["rotation"] is JsonObject legacy)
        {
            double angle = Num(legacy["angle"]) ?? 0;
            string axis = Str(legacy["axis"]) ?? "y";
            var rotation = new double[3];
            // Any axis other than "x" or "z", including a missing one, rotates about y.
            rotation[axis == "x" ? 0 : axis == "z" ? 2 : 1] = angle;
            return (rotation, legacy["origin"] is JsonArray ? Vec(legacy["origin"]) : origin);
        }
        return (Vec(e["rotation"]), origin);
    }

    private static int? TexRef(JsonNode? node, JsonArray textures)
    {
        if (node is not JsonValue value) return null;
        // An integer index must be in range; a fractional number in range is truncated; a string
        // is matched against each texture's uuid; anything else gives null.
        if (value.TryGetValue(out int index))
            return index >= 0 && index < textures.Count ? index : null;
        if (value.TryGetValue(out double real))
            return real >= 0 && real < textures.Count ? (int)real : null;
        if (value.TryGetValue(out string? id))
            for (int i = 0; i < textures.Count; i++)
                if (Str(textures[i]?["uuid"]) == id)
                    return i;
        return null;
    }

    private static double[] Vec(JsonNode? node)
    {
        var v = new double[3];
        // Missing or non-numeric components become 0, and extra components are ignored; a
        // non-array gives the zero vector.
        if (node is JsonArray array)
            for (int i = 0; i < 3 && i < array.Count; i++)
                v[i] = Num(array[i]) ?? 0;
        return v;
    }

    private static double? Num(JsonNode? node)
    {
        if (node is not JsonValue value) return null;
        // Non-finite numbers are rejected; numeric strings are parsed with the invariant culture.
        if (value.TryGetValue(out double d) && double.IsFinite(d)) return d;
        if (value.TryGetValue(out string? s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
        return null;
    }

    private static string? Str(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out string? s) ? s : null;

    private static double Num2(double v)
    {
        // Rounds to three places; because −0.0 != 0 is false, a negative zero returns the literal
        // 0, keeping "-0" out of keys and JSON.
        double r = Math.Round(v, 3);
        return r != 0 ? r : 0;
    }

    private static JsonArray Arr(double[] v) => new(Num2(v[0]), Num2(v[1]), Num2(v[2]));

    /// <summary>Splits a name into capitalised words, at most 32 characters.</summary>
    public static string Title(string name)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        foreach (char c in name)
        {
            // Spaces, hyphens, dots and underscores end a word, and a capital after a lowercase
            // letter starts one: "myCoolHat_v2" becomes "My Cool Hat V2". Only each word's first
            // letter is raised; the result is cut to 32 characters and then trailing spaces are
            // trimmed.
            if (c == ' ' || c == '-' || c == '.' || c == '_')
            {
                if (word.Length > 0) words.Add(word.ToString());
                word.Clear();
            }
            else
            {
                if (char.IsUpper(c) && word.Length > 0 && char.IsLower(word[word.Length - 1]))
                {
                    words.Add(word.ToString());
                    word.Clear();
                }
                word.Append(c);
            }
        }
        if (word.Length > 0) words.Add(word.ToString());
        string title = string.Join(' ', words.Select(static w => char.ToUpperInvariant(w[0]) + w[1..]));
        return title.Length <= 32 ? title : title[..32].TrimEnd();
    }

    /// <summary>
    /// Baked cubes and meshes in bake order; filled only by Read, and read by the counters, Guess,
    /// Guessed, On and Build.
    /// </summary>
    private readonly List<Box> boxes = [];
}
