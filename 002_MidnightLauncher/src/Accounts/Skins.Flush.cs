namespace Midnight.Launcher.Accounts;

public sealed partial class Skins
{
    /// <summary>Writes the remembered skins out; clearing the flag first lets a Remember during the write queue another.</summary>
    private void Flush(Task _)
    {
        Interlocked.Exchange(ref _flushQueued, 0);
        lock (_sync)
        {
            if (_known is null) return;
            try { Json.Write(_file, _known); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
