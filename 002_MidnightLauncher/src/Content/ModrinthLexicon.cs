namespace Midnight.Launcher.Content;

/// <summary>
/// Stand-in for the hidden Modrinth word table (facet prefixes, loader tags, addresses, messages).
/// Each member holds a placeholder made from its own name, never the hidden text; addresses are
/// https://ModrinthLexicon.invalid/&lt;name&gt;. See README "Stand-ins".
/// </summary>
public static class ModrinthLexicon
{
    public const string Add = "Add";
    public const string Adk = "Adk";
    public const string Admc = "Admc";
    public const string Admd = "Admd";
    public const string Adme = "Adme";
    public const string Admg = "Admg";
    public const string Admh = "Admh";
    public const string Admi = "Admi";
    public const string AdmiForSearch = "AdmiForSearch";
    public const string Admj = "Admj";
    public const string Admk = "Admk";
    public const string Adml = "Adml";
    public const string Admn = "Admn";
    public const string Admo = "Admo";
    public const string Admp = "Admp";
    public const string Admq = "Admq";
    public const string Admr = "Admr";
    public const string Admt = "Admt";
    public const string Admu = "https://ModrinthLexicon.invalid/Admu";
    public const string Admv = "Admv";
    public const string Admw = "Admw";
    public const string Admx = "Admx";
    public const string Adn = "Adn";
    public const string Ado = "Ado";
    public const string Adp = "https://ModrinthLexicon.invalid/Adp";
    public const string Adq = "Adq";
    public const string Adr = "https://ModrinthLexicon.invalid/Adr";
    public const string Ads = "Ads";
    public const string Ads2 = "Ads2";
    public const string Ady = "Ady";
    public const string Api = "https://ModrinthLexicon.invalid/Api";
}
