/*
 * Supplies the fixed wearable slot and motion lists, maps their keys to display labels, and counts
 * geometry entries in a JSON model's attachments.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace Midnight.Launcher.Services;

public static class Wearables
{
    public static readonly string[] Slots = ["Hat", "Hair", "Back", "Face", "Neck", "Shirt"];
    public static readonly string[] Motions = ["Standing", "Walking", "Running", "Climbing", "Jumping", "Emote"];

    /// <summary>
    /// Any unlisted key, null included, falls through to the catch-all label.
    /// </summary>
    public static string SlotLabel(string slot) => slot switch
    {
        "Hat" => "Хэт", "Hair" => "Үс", "Back" => "Арын шүргүүр", "Face" => "Царай",
        "Neck" => "Хүзүүвч", "Shirt" => "Цамц", _ => "Бусад",
    };

    /// <summary>
    /// "Standing" has no arm of its own, so it takes the default label, as any unknown motion does.
    /// </summary>
    public static string MotionLabel(string motion) => motion switch
    {
        "Walking" => "Алхаж байх", "Running" => "Гүйж байх",
        "Climbing" => "Авирч байх", "Jumping" => "Үсрэх", "Emote" => "Дурлал илэрхийлэх", _ => "Зогсож байх",
    };

    /// <summary>
    /// A null model, a missing or non-array "attachments", or an attachment without a "boxes" array
    /// adds zero; attachments holding 3 and 2 boxes give 5.
    /// </summary>
    public static int Boxes(JsonObject? model)
        => (model?["attachments"] as JsonArray)?.Sum(n => (n?["boxes"] as JsonArray)?.Count ?? 0) ?? 0;

    /// <summary>
    /// Same summing as Boxes, over each attachment's "quads" array.
    /// </summary>
    public static int Quads(JsonObject? model)
        => (model?["attachments"] as JsonArray)?.Sum(n => (n?["quads"] as JsonArray)?.Count ?? 0) ?? 0;
}
