using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32.SafeHandles;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace GardeLia.Kernel;

/// <summary>The machine and the signed-in user recorded against a lock, and the pair <see cref="BooksLock.TryAcquire"/> treats as "ours".</summary>
public sealed record LockHolder(string Machine, string User, int ProcessId, DateTime AcquiredUtc, DateTime HeartbeatUtc)
{
    /// <summary>
    /// Machine names are compared ignoring case, so different casings of one name count as the same
    /// machine.
    /// </summary>
    public bool IsThisMachine => string.Equals(Machine, BooksLock.ThisMachine, StringComparison.OrdinalIgnoreCase);

    /// <summary>"alex on OFFICE-PC, since 26 May 16:19".</summary>
    public string Describe() => $"{User} on {Machine}, since {AcquiredUtc.ToLocalTime().ToString("d MMM HH:mm", CultureInfo.CurrentCulture)}";
}

/// <summary>
/// The claim that keeps a set of books single-writer, and the record of who holds it.
/// <para>
/// The claim is an OS lock on a file beside the books (LockFileEx on Windows, flock elsewhere). The file's content names the holder,
/// so anyone who cannot take the claim can still say who has it.
/// </para>
/// The file is beside the books rather than in a machine-local directory because the thing it coordinates is the books, and two machines
/// opening the same books on one network share must see the same claim.
/// </summary>
public sealed class BooksLock : IDisposable
{
    /// <summary>A holder on another machine that has not heartbeated for this long is treated as gone.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);

    /// <summary>How often the holder is expected to call <see cref="Heartbeat"/>.</summary>
    public static readonly TimeSpan HeartbeatEvery = TimeSpan.FromMinutes(2);

    // Far past the end of any real lock file, so the locked byte never overlaps the record.
    private const long HandleLockOffset = 9_223_372_036_854_775_806;

    private readonly FileStream _stream;
    private readonly string _lockPath;
    private readonly DateTime _acquiredUtc;

    public static string ThisMachine => Environment.MachineName;
    public static string ThisUser => Environment.UserName;

    /// <summary>Where the lock for a books file lives: the same place, so it travels with it.</summary>
    public static string PathFor(string booksPath) => booksPath + ".lock";

    private BooksLock(FileStream stream, string lockPath, DateTime acquiredUtc)
    {
        _stream = stream;
        _lockPath = lockPath;
        _acquiredUtc = acquiredUtc;
    }

    /// <summary>The lock file on disk.</summary>
    public string LockPath => _lockPath;

    /// <summary>
    /// Tries to claim the books for this process. Returns null when somebody else has them — <paramref name="heldBy"/> is who — or, with
    /// <paramref name="advisoryOnly"/> set, when the file system cannot take a lock at all and the caller should still start with a warning.
    /// </summary>
    /// <remarks>
    /// Never takes over a holder on another machine inside <see cref="StaleAfter"/>.
    /// </remarks>
    public static BooksLock? TryAcquire(string booksPath, out LockHolder? heldBy, out bool advisoryOnly)
    {
        heldBy = null;
        advisoryOnly = false;
        var lockPath = PathFor(booksPath);
        var now = DateTime.UtcNow;

        FileStream stream;
        // FileShare.Read lets other processes read the record while we hold the file. When opening
        // fails because someone already has it open for writing, the catch below treats them as
        // the holder.
        try { stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read); }
        catch (IOException)
        {
            // Somebody already has the file open for writing.
            heldBy = ReadHolder(lockPath);
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            // Without permission to open the file, no lock can be taken and there is no holder to
            // report, so only advisoryOnly is set.
            advisoryOnly = true;
            return null;
        }
        catch (NotSupportedException)
        {
            advisoryOnly = true;
            return null;
        }

        // Only Claim.Taken falls through past this switch. Both other outcomes dispose the stream
        // first, so no handle is left open on a failed attempt.
        switch (StakeClaim(stream))
        {
            case Claim.Held:
                stream.Dispose();
                heldBy = ReadHolder(lockPath);
                return null;

            case Claim.Unsupported:
                stream.Dispose();
                advisoryOnly = true;
                return null;
        }

        // The OS lock was free, but a holder on another machine that heartbeated recently is still trusted.
        var existing = ReadHolder(stream);
        // A record from this machine is ignored because the OS lock was free, so that process has
        // ended. A holder elsewhere that heartbeated 9 minutes ago still blocks us; after 11
        // minutes it is taken over, since StaleAfter is 10 minutes.
        if (existing != null && existing.IsThisMachine == false && now - existing.HeartbeatUtc < StaleAfter)
        {
            stream.Dispose();
            heldBy = existing;
            return null;
        }

        // The acquire time is kept here so that every later heartbeat repeats it and only
        // HeartbeatUtc moves forward.
        var claim = new BooksLock(stream, lockPath, now);
        // The record is written only after both the OS lock and the stale check pass. A refused
        // caller never overwrites the record of the process that holds the books.
        claim.Write(new LockHolder(ThisMachine, ThisUser, Environment.ProcessId, now, now));
        return claim;
    }

    /// <summary>
    /// Takes the OS lock: one byte far past the record on Windows, a non-blocking exclusive flock elsewhere.
    /// </summary>
    private static Claim StakeClaim(FileStream stream)
    {
        if (OperatingSystem.IsWindows())
        {
            try { stream.Lock(HandleLockOffset, 1); return Claim.Taken; }
            catch (IOException) { return Claim.Held; }
        }

        // flock needs the raw descriptor, so the SafeFileHandle is unwrapped here. KeepAlive on
        // the next line stops the stream from being finalized mid-call.
        var result = Interop.Flock((int)stream.SafeFileHandle.DangerousGetHandle(), Interop.LOCK_EX | Interop.LOCK_NB);
        GC.KeepAlive(stream);     // keeps the handle alive past the P/Invoke
        if (result == 0)
        {
            return Claim.Taken;
        }

        // Any failure other than would-block means this file system does not support flock, so the
        // caller starts in advisory mode instead of reporting a holder.
        if (!Interop.IsWouldBlock(Marshal.GetLastPInvokeError())) return Claim.Unsupported;   // a file system with no locks at all
        return Claim.Held;
    }

    /// <summary>Releases the OS lock. Best-effort.</summary>
    private static void ReleaseClaim(FileStream stream)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                stream.Unlock(HandleLockOffset, 1);
                return;
            }

            Interop.Flock((int)stream.SafeFileHandle.DangerousGetHandle(), Interop.LOCK_UN);
            GC.KeepAlive(stream);
        }
        catch (ObjectDisposedException) { }    // already disposed
        catch (IOException) { }
    }

    /// <summary>Renews the claim so a waiter can tell a working holder from a dead one.</summary>
    public void Heartbeat() => Write(new LockHolder(ThisMachine, ThisUser, Environment.ProcessId, _acquiredUtc, DateTime.UtcNow));

    /// <summary>
    /// Rewrites the record in place — truncate, then write and flush — rather than deleting and recreating the file while we hold it.
    /// </summary>
    private void Write(LockHolder h)
    {
        // The tag in the first field lets ReadHolder reject files that are not lock records.
        // Round-trip ("O") dates keep their UTC kind when parsed back.
        var line = string.Join('\t', [ "gardelia-lock-1", h.Machine, h.User, h.ProcessId.ToString(CultureInfo.InvariantCulture),
            h.AcquiredUtc.ToString("O", CultureInfo.InvariantCulture), h.HeartbeatUtc.ToString("O", CultureInfo.InvariantCulture) ]);
        var bytes = Encoding.UTF8.GetBytes(line);

        // Truncating first stops a shorter new record from leaving the tail of a longer old one
        // behind, which would corrupt the last field.
        _stream.SetLength(0);
        _stream.Position = 0;
        _stream.Write(bytes, 0, bytes.Length);
        // Flushing to disk, not just to the OS cache, lets a reader on another machine see the new
        // heartbeat as soon as possible.
        _stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// The holder recorded in a lock file, or null if there is none. Readable without the claim, so the dialog learns who has the books
    /// without having to take them.
    /// </summary>
    public static LockHolder? ReadHolder(string lockPath)
    {
        try
        {
            using var stream = OpenRecordForReading(lockPath);
            // When the file cannot be opened, the result is no holder, the same as an empty or
            // unrecognized record.
            return stream == null ? null : ReadHolder(stream);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Opens a lock file to read the record in it, or returns null when it cannot be opened. On Windows read-only is tried first, then
    /// read/write, both sharing with the holder.
    /// </summary>
    public static FileStream? OpenRecordForReading(string lockPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return OpenRecordUnlocked(lockPath);
        }

        // Read-only is tried first because it needs the fewest rights. Both modes share ReadWrite
        // so they can open alongside the holder's handle.
        foreach (var access in new[] { FileAccess.Read, FileAccess.ReadWrite })
        {
            try { return new FileStream(lockPath, FileMode.Open, access, FileShare.ReadWrite); }
            catch (IOException) { continue; }       // try the other mode, then no record
            catch (UnauthorizedAccessException) { continue; }
        }

        return null;
    }

    /// <summary>
    /// Opens the lock file read-only through libc's open, taking no lock of any kind.
    /// </summary>
    private static FileStream? OpenRecordUnlocked(string lockPath)
    {
        var descriptor = Interop.Open(lockPath, Interop.O_RDONLY);
        if (descriptor < 0)
        {
            // "cannot read" and "not there" are both no record.
            return null;
        }

        // ownsHandle makes the FileStream close the descriptor. If building the stream fails, the
        // handle is disposed here so the descriptor does not leak.
        var handle = new SafeFileHandle(descriptor, ownsHandle: true);
        try { return new FileStream(handle, FileAccess.Read); }
        catch (Exception)
        {
            handle.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Reads the record from an open stream, leaving its position where it was.
    /// </summary>
    private static LockHolder? ReadHolder(FileStream s)
    {
        try
        {
            // The caller's position is saved and restored on the next lines, so reading the record
            // does not move a stream that Write later uses.
            var position = s.Position;
            s.Position = 0;
            // A single read of up to 1024 bytes is taken as the whole record. Anything beyond that
            // is not read.
            var bytes = new byte[1024];     // one record is ~150 bytes; this is a ceiling, not a guess at the payload's size
            var read = s.Read(bytes, 0, bytes.Length);
            s.Position = position;

            var fields = Encoding.UTF8.GetString(bytes, 0, read).Split('\t');
            // Fewer than six tab-separated fields, or a different first field, is treated as no
            // record rather than a parse error.
            if (fields.Length < 6 || fields[0] != "gardelia-lock-1") return null;     // not ours, or overwritten by something else mid-race

            return new LockHolder(fields[1], fields[2],
                int.Parse(fields[3], CultureInfo.InvariantCulture),
                DateTime.Parse(fields[4], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                DateTime.Parse(fields[5], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
        }
        catch (FormatException) { return null; }
        catch (IOException) { return null; }
    }

    public void Dispose()
    {
        // The lock is released while the handle is still open, because ReleaseClaim needs that
        // handle. On Windows, deleting comes last, after the stream is disposed, so our own open handle does
        // not block the delete. Elsewhere the file is kept and its record is emptied while the lock is held.
        if (!OperatingSystem.IsWindows())
        {
            try { _stream.SetLength(0); _stream.Flush(flushToDisk: true); }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
        ReleaseClaim(_stream);

        try { _stream.Dispose(); }
        catch (IOException) { }

        // Failure to delete is ignored. Disposing must not throw just because another process has
        // the file open.
        try { if (OperatingSystem.IsWindows() && File.Exists(_lockPath)) File.Delete(_lockPath); }
        catch (IOException) { }       // somebody else has taken or is reading the file — theirs now
        catch (UnauthorizedAccessException) { }
    }

    private enum Claim { Taken, Held, Unsupported }

    /// <summary>libc's flock and open.</summary>
    private static class Interop
    {
        internal const int LOCK_EX = 2;
        internal const int LOCK_NB = 4;
        internal const int LOCK_UN = 8;

        internal const int O_RDONLY = 0x0000;

        [DllImport("libc", EntryPoint = "flock", SetLastError = true)]
        internal static extern int Flock(int fd, int operation);

        [DllImport("libc", EntryPoint = "open", SetLastError = true)]
        internal static extern int Open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

        /// <summary>EWOULDBLOCK: 35 on macOS, 11 on Linux.</summary>
        internal static bool IsWouldBlock(int errno) => errno == 35 || errno == 11;
    }
}
