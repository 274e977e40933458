namespace AccountSwitching;

using System;
using System.Threading;

// Tries to take the single-instance name and waits for wake-ups from other processes.
internal static class SingleInstance
{
    // Held for the whole process lifetime.
    private static Mutex _lock;
    private static EventWaitHandle _pokes;
    private static event Action _activated;

    /// <summary>Raised on the listener thread when another process asks this instance to come forward.</summary>
    public static event Action Activated { add => _activated += value; remove => _activated -= value; }
    
    // true if this process is the only one, false if an instance is already running.
    public static bool TryAcquire()
    {
        // Portable keeps its state with the binary, on its own name, so it can run alongside the installed copy.
        var name = Program.Portable ? "midnight-launcher-instance-portable" : "midnight-launcher-instance";
        // initiallyOwned is true, so mine is false exactly when another process already created
        // this name.
        _lock = new Mutex(true, name, out var mine);
        if (!mine)
        {
            // The handle is closed at once so this losing process does not keep the name alive.
            _lock.Dispose();
            _lock = null;
            return false;
        }

        if (OperatingSystem.IsWindows())
        {
            // A named event the running copy waits on: a second click fires it and that copy raises its window.
            _pokes = new EventWaitHandle(false, EventResetMode.AutoReset, Program.Portable ? "midnight-launcher-raise-portable" : "midnight-launcher-raise");
            // AutoReset wakes one wait per Set, so each poke raises Activated once. Handlers run
            // on this background thread, not the UI thread, and the thread never keeps the process
            // alive.
            new Thread(() => { while (_pokes.WaitOne()) _activated?.Invoke(); }) { IsBackground = true }.Start();
        }

        return true;
    }

    /// <summary>Wakes the instance that already holds the name so it raises its window, then lets this copy exit.</summary>
    public static void SignalExisting()
    {
        // Outside Windows there is no raise event, so a second copy simply exits without waking
        // the first.
        if (OperatingSystem.IsWindows() && EventWaitHandle.TryOpenExisting(Program.Portable ? "midnight-launcher-raise-portable" : "midnight-launcher-raise", out var pokes)) pokes.Set();
    }

    /// <summary>Releases the claim so a relaunched or restarted instance sees an empty slot.</summary>
    public static void Release()
    {
        // A mutex can only be released by the thread that acquired it. Otherwise
        // ApplicationException is thrown, and it is swallowed here.
        try { _lock?.ReleaseMutex(); }
        catch (ApplicationException) { /* Not held by this thread. */ }
    }
}
