/// <summary>
/// Stand-in for the hidden decoder table the crash analysis calls (LO.F(n)). It decodes nothing:
/// each call returns a placeholder made from the table's name and its argument, e.g. "LO20567".
/// See README "Stand-ins".
/// </summary>
public static class LO
{
    public static string F(int key) => "LO" + key;
}
