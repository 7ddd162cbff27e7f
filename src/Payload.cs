using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

// Everything the bridge rests on — the service, the sender and the WebView2 loader —
// travels inside the executable, packed into one archive and unpacked on first use.
internal static class Payload
{
    private const string ResourceName = "payload.zip";
    /// <summary>
    /// Holds the lowercase hex SHA-256 of the embedded archive, 64 characters for the 32-byte hash.
    /// </summary>
    private const string MarkerName = "payload.sha256";

    // Across all instances of the app, shared by name.
    private const string MutexName = @"Local\FastDoc.Praxisbruecke.Payload";

    /// <summary>
    /// Set only after every step succeeded, so a failed Extract is retried on the next call to
    /// Prepare.
    /// </summary>
    private static bool _prepared;

    // Where the files live: one folder per user, never next to the launcher.
    public static string BinDir()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FastDoc", "Praxisbruecke", "bin");
    }

    public static string ServerExe()
    {
        return Path.Combine(BinDir(), "praxisbruecke-server.exe");
    }

    public static string SenderExe()
    {
        return Path.Combine(BinDir(), "fastdoc-send.exe");
    }

    /// <summary>
    /// Needs to run before any code touching WebView2 types is compiled, or those assemblies fail
    /// to resolve.
    /// </summary>
    public static void Prepare()
    {
        if (_prepared)
        {
            return;
        }
        Extract();
        // Lets native DLLs shipped in the payload be found from the per-user folder. It comes
        // after Extract so the files exist.
        SetDllDirectory(BinDir());
        // AssemblyResolve fires only when normal probing fails, which is how the managed WebView2
        // assemblies get loaded from bin.
        AppDomain.CurrentDomain.AssemblyResolve += ResolveWebView;
        _prepared = true;
    }

    private static Assembly ResolveWebView(object sender, ResolveEventArgs args)
    {
        string name = new AssemblyName(args.Name).Name;
        // Any other name yields null, leaving resolution to the default behaviour.
        if (!name.StartsWith("Microsoft.Web.WebView2.", StringComparison.Ordinal))
        {
            return null;
        }
        string path = Path.Combine(BinDir(), name + ".dll");
        return File.Exists(path) ? Assembly.LoadFrom(path) : null;
    }

    // Unpacks the payload, unless the right version is already there. One unpack per
    // user and version: a second copy in the same user profile must not redo it.
    //
    // Unpacking works against files that may be in use — above all the running service.
    // Everything is therefore staged beside its target first and swapped in with a move,
    // and the service is stopped only when a new version actually has to be unpacked.
    private static void Extract()
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
        {
            if (stream == null)
            {
                throw new InvalidOperationException("this build carries no payload");
            }

            string hash;
            using (SHA256 sha = SHA256.Create())
            {
                // Hashing reads the stream to its end, which is why it is rewound before
                // unpacking.
                hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }

            string bin = BinDir();
            // Fast path without taking the mutex when this version is already unpacked.
            if (IsCurrent(bin, hash))
            {
                return;
            }

            // Two windows racing between "not installed" and "installed" would interleave
            // their writes. Only one of them unpacks; the other finds it done.
            using (Mutex mutex = new Mutex(false, MutexName))
            {
                bool held = false;
                try
                {
                    try
                    {
                        // After 60 seconds without the mutex the start fails with IOException.
                        held = mutex.WaitOne(TimeSpan.FromSeconds(60));
                    }
                    catch (AbandonedMutexException)
                    {
                        // The previous holder exited while holding it; the mutex is now ours. Its
                        // partial unpack has no marker, so it is redone.
                        held = true;
                    }
                    if (!held)
                    {
                        throw new IOException("another instance is still unpacking");
                    }

                    // Checked again: the instance that held the mutex may have unpacked this very
                    // version meanwhile.
                    if (IsCurrent(bin, hash))
                    {
                        return;
                    }
                    Directory.CreateDirectory(bin);
                    // Only reached when a new version must be written, since the server executable
                    // is among the files replaced.
                    TrayApp.StopServer(ServerExe());
                    stream.Position = 0;
                    Unpack(stream, bin, hash);
                }
                finally
                {
                    if (held)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only IOException counts as "not current". Other exceptions propagate to the caller.
    /// </summary>
    private static bool IsCurrent(string bin, string hash)
    {
        try
        {
            string marker = Path.Combine(bin, MarkerName);
            return File.Exists(marker)
                && File.ReadAllText(marker).Trim() == hash
                && File.Exists(ServerExe())
                && File.Exists(SenderExe());
        }
        catch (IOException)
        {
            return false;
        }
    }

    // Everything is staged under its real name with a temporary suffix and given its
    // final name only once it is complete; the version marker goes last, so a crash in
    // the middle can never leave a set that looks installed. Leftovers of old versions
    // are removed at the end.
    private static void Unpack(Stream zip, string bin, string hash)
    {
        string marker = Path.Combine(bin, MarkerName);
        // Removed first, so an interrupted unpack is never taken for a current one.
        if (File.Exists(marker))
        {
            File.Delete(marker);
        }

        HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The marker is not in the archive but must survive the cleanup below.
        keep.Add(MarkerName);

        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // Directory entries have an empty Name.
                if (entry.Name.Length == 0)
                {
                    continue;
                }
                // The archive is flat on purpose: one path component, no escapes.
                if (entry.FullName != entry.Name || entry.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new InvalidDataException("unsafe name in payload: " + entry.FullName);
                }
                keep.Add(entry.Name);

                string target = Path.Combine(bin, entry.Name);
                string temp = target + ".tmp";
                // Overwrites a .tmp left behind by an earlier interrupted run.
                entry.ExtractToFile(temp, true);
                // File.Move fails when the target exists, so the old file is deleted first. Both
                // steps are retried while the file is still held.
                Retry(() =>
                {
                    if (File.Exists(target))
                    {
                        File.Delete(target);
                    }
                    File.Move(temp, target);
                });
            }
        }

        // Any name not in this archive is removed, including stale .tmp files from interrupted
        // runs.
        foreach (string old in Directory.GetFiles(bin))
        {
            if (!keep.Contains(Path.GetFileName(old)))
            {
                try
                {
                    File.Delete(old);
                }
                catch (IOException)
                {
                    // A file still in use: it lives on, unused, one version longer.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        File.WriteAllText(marker, hash);
    }

    // Antivirus scanning and the service's own shutdown both hold files briefly.
    private static void Retry(Action action)
    {
        // Twenty-one attempts with twenty waits of 300 ms in between, about 6 seconds, before the
        // last IOException is rethrown.
        const int retries = 20;
        for (int i = 0; ; i++)
        {
            try
            {
                action();
                return;
            }
            catch (IOException)
            {
                // Only IOException is retried; other exceptions propagate at once.
                if (i >= retries)
                {
                    throw;
                }
                Thread.Sleep(300);
            }
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string path);
}
