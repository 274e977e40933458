// Stand-in for the sign-in services (Microsoft's OAuth pages and token endpoint, Xbox Live user and XSTS tokens,
// the Minecraft services login, profile, skin upload and capes), reached through the MIDNIGHT_OUTSIDE redirect like
// every outside host. It accepts the flow as MicrosoftAuth sends it and answers one profile per code: the sign-in
// page asks for a player name, which becomes the code, and every token after that carries the same player. State
// (codes, tokens, skins, the active cape) is kept in memory and each answer is worked out from it.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Web;

/// <summary>
/// Each issued token is stored against its Player in one table, so each hop (Microsoft token, Xbox
/// user token, XSTS token, game token) is checked only by looking up the token handed in, and the
/// player found is carried into the next token. Tokens are dropped only when a refresh replaces a
/// refresh token, so they never expire whatever expires_in says, unlike on the real services.
/// </summary>
sealed class SignIn(Catalogue catalogue)
{
    const string Microsoft = "login.microsoftonline.com", XboxUser = "user.auth.xboxlive.com", Xsts = "xsts.auth.xboxlive.com",
        Services = "api.minecraftservices.com";

    sealed class Player(string name)
    {
        public string Name = name;
        public string Id = "";
        public string SkinUrl = "";
        public bool Slim;
        public string? ActiveCape;
        /// <summary>Hex made from the name as the profile id is (the owner's id, the app's owner uuid, is no hex).</summary>
        public string Seed => Convert.ToHexStringLower(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(Name.ToLowerInvariant())));
    }

    readonly Dictionary<string, Player> players = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Player> tokens = [];
    readonly Dictionary<string, string?> devices = [];

    Player PlayerNamed(string name)
    {
        lock (players)
        {
            if (!players.TryGetValue(name, out var p))
            {
                players[name] = p = new Player(name);
                (p.Id, p.SkinUrl) = catalogue.Player(name, Catalogue.SkinFor(name), false);
            }
            return p;
        }
    }

    string Issue(string kind, Player p)
    {
        var token = $"{kind}-{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12))}";
        lock (tokens) tokens[token] = p;
        return token;
    }

    Player? Holder(string? token) { lock (tokens) return token is not null && tokens.TryGetValue(token, out var p) ? p : null; }

    static string Page(string body) => $"<!doctype html><html><body style=\"font-family:sans-serif;margin:3em\">{body}</body></html>";

    /// <summary>Answers a request for one of the sign-in hosts; false for any other host.</summary>
    public async Task<bool> ServeAsync(HttpContext c, string host, string path)
    {
        if (host is not (Microsoft or XboxUser or Xsts or Services)) return false;
        var q = c.Request.Query;
        IResult answer = host switch
        {
            Microsoft when path.EndsWith("/authorize") && q["name"].Count == 0 => Results.Content(Page(
                $"<h2>Sign in</h2><form><input name=\"name\" value=\"Steve\"/>" +
                string.Concat(q.Select(kv => $"<input type=\"hidden\" name=\"{HttpUtility.HtmlAttributeEncode(kv.Key)}\" value=\"{HttpUtility.HtmlAttributeEncode(kv.Value)}\"/>")) +
                "<button>Sign in</button></form>"), "text/html"),
            // The code is the player's name: one profile per code.
            Microsoft when path.EndsWith("/authorize") => Results.Redirect(
                $"{q["redirect_uri"]}?code={Uri.EscapeDataString(q["name"]!)}&state={Uri.EscapeDataString(q["state"].ToString())}"),
            Microsoft when path.EndsWith("/nativeclient") => Results.Content(Page("<p>Signed in. Copy this page's address back into the launcher.</p>"), "text/html"),
            Microsoft when path.EndsWith("/devicecode") => Device(),
            Microsoft when path.EndsWith("/device") => Approve(q["user_code"].ToString(), q["name"].ToString()),
            Microsoft when path.EndsWith("/token") => Token(await c.Request.ReadFormAsync()),
            XboxUser => Xbox(await JsonNode.ParseAsync(c.Request.Body), false),
            Xsts => Xbox(await JsonNode.ParseAsync(c.Request.Body), true),
            Services => await GameAsync(c, path),
            _ => Results.NotFound(),
        };
        await answer.ExecuteAsync(c);
        return true;
    }

    IResult Device()
    {
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
        lock (devices) devices[code] = null;
        return Results.Json(new { device_code = code, user_code = code, verification_uri = $"https://{Microsoft}/consumers/oauth2/v2.0/device",
            interval = 1, expires_in = 900, message = "Enter the code on the page." });
    }

    IResult Approve(string code, string name)
    {
        if (code.Length == 0 || name.Length == 0)
            return Results.Content(Page("<form><input name=\"user_code\" placeholder=\"code\"/><input name=\"name\" value=\"Steve\"/><button>Sign in</button></form>"), "text/html");
        lock (devices)
        {
            if (!devices.ContainsKey(code)) return Results.Content(Page("<p>That code is not known.</p>"), "text/html");
            devices[code] = name;
        }
        return Results.Content(Page("<p>Signed in. Return to the launcher.</p>"), "text/html");
    }

    IResult Token(IFormCollection form)
    {
        // The code_verifier only has to be present here; Microsoft's endpoint checks it against
        // the PKCE challenge. An authorization or device code can also be redeemed again here,
        // where Microsoft accepts each only once.
        Player? player = form["grant_type"].ToString() switch
        {
            "authorization_code" when form["code"].ToString() is { Length: > 0 } code && form["code_verifier"].Count > 0 => PlayerNamed(code),
            "refresh_token" => Holder(form["refresh_token"]),
            "urn:ietf:params:oauth:grant-type:device_code" => devices.GetValueOrDefault(form["device_code"].ToString()) is { } name ? PlayerNamed(name) : null,
            _ => null,
        };
        // Microsoft answers 400 to a wrong, used or pending grant; the launcher reads that as "no token".
        if (player is null) return Results.BadRequest(new { error = "invalid_grant" });
        if (form["grant_type"] == "refresh_token") lock (tokens) tokens.Remove(form["refresh_token"].ToString());
        return Results.Json(new { access_token = Issue("ms", player), refresh_token = Issue("rt", player), expires_in = 3600 });
    }

    IResult Xbox(JsonNode? body, bool sts)
    {
        var player = sts
            ? Holder(body?["Properties"]?["UserTokens"]?[0]?.GetValue<string>())
            : Holder(body?["Properties"]?["RpsTicket"]?.GetValue<string>()?.Replace("d=", ""));
        if (player is null) return Results.Unauthorized();
        var claims = new JsonObject { ["uhs"] = "uhs" + player.Seed[..8] };
        if (sts) { claims["xid"] = Convert.ToUInt64(player.Seed[..12], 16).ToString(); claims["gtg"] = player.Name; }
        return Results.Json(new JsonObject { ["Token"] = Issue(sts ? "xsts" : "xbl", player), ["DisplayClaims"] = new JsonObject { ["xui"] = new JsonArray(claims) } });
    }

    async Task<IResult> GameAsync(HttpContext c, string path)
    {
        if (path == "/authentication/login_with_xbox")
        {
            var identity = (await JsonNode.ParseAsync(c.Request.Body))?["identityToken"]?.GetValue<string>() ?? "";
            return Holder(identity[(identity.IndexOf(';') + 1)..]) is { } p
                ? Results.Json(new { access_token = Issue("mc", p), expires_in = 86400, token_type = "Bearer" })
                : Results.Unauthorized();
        }
        var bearer = c.Request.Headers.Authorization.ToString();
        if (Holder(bearer.StartsWith("Bearer ") ? bearer[7..] : null) is not { } player) return Results.Unauthorized();
        switch (c.Request.Method, path)
        {
            case ("POST", "/minecraft/profile/skins"):
                var form = await c.Request.ReadFormAsync();
                if (form.Files.GetFile("file") is not { } file) return Results.BadRequest();
                using (var data = new MemoryStream())
                {
                    await file.CopyToAsync(data);
                    player.Slim = form["variant"] == "slim";
                    (_, player.SkinUrl) = catalogue.Player(player.Name, data.ToArray(), player.Slim);
                }
                break;
            case ("PUT", "/minecraft/profile/capes/active"):
                var cape = (await JsonNode.ParseAsync(c.Request.Body))?["capeId"]?.GetValue<string>();
                // Each player owns exactly one cape here, while real accounts may own none or
                // several.
                if (cape != Cape(player)["id"]!.GetValue<string>()) return Results.BadRequest(new { error = "not owned" });
                player.ActiveCape = cape;
                break;
            case ("DELETE", "/minecraft/profile/capes/active"):
                player.ActiveCape = null;
                break;
            case ("GET", "/minecraft/profile"):
                break;
            default:
                return Results.NotFound();
        }
        return Results.Json(new JsonObject
        {
            ["id"] = player.Id, ["name"] = player.Name,
            ["skins"] = new JsonArray(new JsonObject { ["id"] = "s1", ["state"] = "ACTIVE", ["url"] = player.SkinUrl, ["variant"] = player.Slim ? "SLIM" : "CLASSIC" }),
            ["capes"] = new JsonArray(Cape(player)),
        });
    }

    /// <summary>Every player owns one cape of their own.</summary>
    static JsonObject Cape(Player p) => new()
    {
        ["id"] = "cape-" + p.Seed[..8], ["alias"] = p.Name + "'s cape", ["url"] = $"http://textures.minecraft.net/texture/{p.Id}",
        ["state"] = p.ActiveCape is null ? "INACTIVE" : "ACTIVE",
    };
}
