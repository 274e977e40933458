/*
 * An exception listing the mods that were taken off, with a message naming them and saying
 * installation goes on without them.
 */
namespace Midnight.Launcher.Content;

public sealed class CheatsRemovedException : LauncherException
{
    private readonly IReadOnlyList<string> names;

    /// <summary>
    /// One name gives "A "; several are comma-joined, so ["A","B"] gives "A, B ".
    /// </summary>
    public CheatsRemovedException(IReadOnlyList<string> names)
        : base(string.Concat("На экземпляре есть ", names.Count == 1
            ? string.Concat(names[0], " ")
            : string.Concat(string.Join(", ", names), " "),
            "не включается в запускателе, с ним запуск обрывается. Ставлю без него."))
        => this.names = names;

    public IReadOnlyList<string> Names => names;
}
