namespace Midnight.Launcher.Midnight;

/// <summary>Orders version numbers.</summary>
public static class Versions
{
    /// <summary>Compares the numeric parts one by one, so 1.10 comes after 1.9; a release comes after its pre-releases.</summary>
    public static int Compare(string a, string b)
    {
        // Missing or non-numeric parts count as 0, so "1.2" equals "1.2.0" and "1.x" equals "1.0".
        var (na, va) = Parse(a);
        var (nb, vb) = Parse(b);
        for (var i = 0; i < Math.Max(na.Length, nb.Length); i++)
        {
            var x = i < na.Length ? na[i] : 0;
            var y = i < nb.Length ? nb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        if (va == vb) return 0;
        // A release is newer than any of its pre-releases; "1.0-rc1" sorts before "1.0".
        if (va.Length == 0) return 1; // A release is newer than any release candidate
        if (vb.Length == 0) return -1;
        // Pre-release suffixes compare by ordinal characters, so "rc10" sorts before "rc2".
        return string.CompareOrdinal(va, vb);
    }

    internal static (int[], string) Parse(string a)
    {
        // A leading "v" is dropped, and build metadata after "+" is ignored in the numbers.
        a = a.TrimStart('v');
        var dash = a.IndexOf('-');
        var suffix = dash >= 0 ? a[(dash + 1)..] : "";
        var main = dash >= 0 ? a[..dash] : a;
        return (main.Split('+')[0].Split('.').Select(static part => int.TryParse(part, out var n) ? n : 0).ToArray(), suffix);
    }
}
