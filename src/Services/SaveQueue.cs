using System.Globalization;

namespace Tempo.Services;

/// <summary>
/// The write queue: every snapshot becomes a job appended to a chain of fire-and-forget tasks,
/// so the order is kept without blocking the UI. <see cref="Flush"/> waits for the chain - on
/// app close, so the last writes are not lost.
/// </summary>
public static class SaveQueue
{
    private static readonly object Gate = new();
    private static Task _chain = Task.CompletedTask;

    /// <summary>
    /// The snapshot is captured now; jobs run one after another in the order they were enqueued.
    /// </summary>
    public static void Enqueue<T>(string name, T snapshot)
    {
        if (ShotMode.Active) return;
        lock (Gate)
        {
            // ContinueWith runs even when the previous save faulted, so one failed write does not
            // stop later ones.
            _chain = _chain.ContinueWith(_ => JsonStore.Save(name, snapshot), TaskScheduler.Default);
        }
    }

    // Called at close: waits for the whole latest chain, but only a few seconds - so an app
    // that went away cannot keep the process alive.
    public static void Flush()
    {
        Task wait;
        // Takes the chain as it is now; jobs enqueued after this point are not waited for.
        lock (Gate) wait = _chain;
        try { wait.Wait(TimeSpan.FromSeconds(3)); } catch { }
    }

    // A copy of the damaged file beside it, before it gets rewritten.
    public static void PreserveDamaged(string name)
    {
        if (ShotMode.Active) return;
        try
        {
            var path = JsonStore.PathOf(name);
            if (!File.Exists(path)) return;
            var backup = path + ".damaged-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            // The timestamped name keeps older backups; overwrite is off, so a second copy in the
            // same second fails and is skipped.
            File.Copy(path, backup, overwrite: false);
        }
        catch { }
    }
}
