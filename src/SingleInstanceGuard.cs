/*
 * Keeps one Game Auto per user. The first launch holds an exclusive lock on a file in the user's
 * local application data folder; a file lock holds across processes under Mono as on Windows,
 * where a named Mutex under Mono would be local to one process. A second launch fails to take the
 * lock and touches a signal file beside it; the holder watches that file and raises
 * SecondInstanceStarted, so Program can bring the first window back. Locks taken by one process
 * don't exclude each other under Mono, so the names held here are also kept in a set, as a named
 * mutex refuses a second owner in the same process on Windows.
 */
namespace GameAuto;

internal sealed class SingleInstanceGuard : IDisposable
{
    private static readonly HashSet<string> HeldLockPaths = new(StringComparer.Ordinal);
    private readonly FileStream _lockStream;
    private readonly FileSystemWatcher _signalWatcher;
    private readonly string _lockPath;

    public event EventHandler? SecondInstanceStarted;

    private SingleInstanceGuard(FileStream lockStream, string signalPath)
    {
        _lockPath = lockStream.Name;
        _lockStream = lockStream;
        _signalWatcher = new FileSystemWatcher(Path.GetDirectoryName(signalPath)!, Path.GetFileName(signalPath))
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName,
        };
        _signalWatcher.Changed += (_, _) => SecondInstanceStarted?.Invoke(this, EventArgs.Empty);
        _signalWatcher.Created += (_, _) => SecondInstanceStarted?.Invoke(this, EventArgs.Empty);
        _signalWatcher.EnableRaisingEvents = true;
    }

    public static bool TryAcquire(string name, out SingleInstanceGuard guard)
    {
        // "Local\" names a per-session kernel object on Windows; a file name keeps plain characters.
        var safeName = new string(name.Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' ? c : '_').ToArray());
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameAuto");
        Directory.CreateDirectory(folder);
        var lockPath = Path.Combine(folder, safeName + ".lock");
        var signalPath = Path.Combine(folder, safeName + ".signal");
        guard = null!;
        FileStream? lockStream = null;
        try
        {
            lock (HeldLockPaths)
            {
                // Checked before the file is opened: closing any handle to it would drop this
                // process's own lock.
                if (HeldLockPaths.Contains(lockPath))
                {
                    throw new IOException("The lock is already held in this process.");
                }

                lockStream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                lockStream.Lock(0, 1);
                HeldLockPaths.Add(lockPath);
            }

            guard = new SingleInstanceGuard(lockStream, signalPath);
            return true;
        }
        catch (IOException)
        {
            lockStream?.Dispose();
            try
            {
                File.WriteAllText(signalPath, DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The notice is still shown; only the window restore is lost.
            }

            return false;
        }
    }

    public void Dispose()
    {
        _signalWatcher.Dispose();
        _lockStream.Dispose();
        lock (HeldLockPaths)
        {
            HeldLockPaths.Remove(_lockPath);
        }
    }
}
