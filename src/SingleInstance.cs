using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TrayBar;

/// <summary>
/// Keeps only a single TrayBar process running. Launching the app again while
/// it is already running asks the running instance to open its flyout instead
/// of starting a second process, which would otherwise show up as a second
/// tray icon.
///
/// The "instance" is identified by the executable path rather than assembly
/// identity.
/// </summary>
public static class SingleInstance
{
    private static Mutex? _mutex;
    private static EventWaitHandle? _showSignal;

    /// <summary>
    /// Claims the single-instance lock. Returns false if another TrayBar
    /// process already holds it, in which case the caller should exit.
    /// </summary>
    public static bool TryAcquire()
    {
        string key = InstanceKey();
        // The Local\ prefix scopes the mutex to the current session, so another user's session can
        // run its own copy. Holding the reference in a static field keeps the mutex alive for the
        // life of the process.
        _mutex = new Mutex(initiallyOwned: true, $@"Local\TrayBar-{key}", out bool createdNew);
        if (createdNew)
            return true;

        // Already running: nudge the running instance to show its flyout.
        try
        {
            using EventWaitHandle signal = EventWaitHandle.OpenExisting($@"Local\TrayBar-{key}-show");
            signal.Set();
        }
        catch
        {
            // The other instance may have exited between the two calls, or the
            // named event may not exist. Either way, nothing to wake.
        }

        return false;
    }

    /// <summary>
    /// Starts listening for show requests from later launches. The callback is
    /// invoked on a background thread, so it must marshal onto the UI thread.
    /// </summary>
    public static void ListenForShowRequests(Action onShowRequested)
    {
        // AutoReset lets each Set wake exactly one WaitOne, so every relaunch produces one
        // callback. Until this handle exists, OpenExisting in a later launch finds nothing and the
        // request is lost.
        _showSignal = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, $@"Local\TrayBar-{InstanceKey()}-show");

        new Thread(() =>
        {
            // The loop never exits; IsBackground lets the process end without stopping this
            // thread.
            while (true)
            {
                _showSignal.WaitOne();
                onShowRequested();
            }
        })
        { IsBackground = true, Name = "SingleInstanceListener" }.Start();
    }

    private static string InstanceKey()
    {
        // The key is derived from the executable path, case-insensitively, so
        // every launch of the same executable resolves to the same key.
        string path = Environment.ProcessPath ?? "TrayBar";
        // Lowercasing first makes paths that differ only in letter case hash to the same key.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant()));
        // Keeps the first 16 hex characters, that is 8 bytes of the hash, which keeps the object
        // names short.
        return Convert.ToHexString(hash)[..16];
    }
}
