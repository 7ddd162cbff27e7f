using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;

// One-click update: a manifest from the configured website, a
// SHA-256-checked and signer-checked package, and a helper mode of the
// new binary that swaps the files in.

internal sealed class UpdateInfo
{
    public Version Version;
    public string Url;
    public string Sha256;
}

internal static class Updater
{
    // Used when neither the environment, the per-user file nor the
    // assembly metadata names a website.
    private const string FallbackWebsite = "https://updates.example";
    // One cap against a hostile or broken download.
    private const long MaxPackageBytes = 200L * 1024 * 1024;

    public static Version Current()
    {
        return Normalize(Assembly.GetExecutingAssembly().GetName().Version);
    }

    // The manifest speaks MAJOR.MINOR.PATCH(+BUILD); missing parts
    // become 0 so comparisons are well defined.
    private static Version Normalize(Version v)
    {
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }

    public static Version ParseVersion(string text)
    {
        var m = Regex.Match(text ?? "", @"^(\d+)\.(\d+)\.(\d+)(?:\+(\d+))?$");
        if (!m.Success) return null;
        return new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
            int.Parse(m.Groups[3].Value), m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0);
    }

    public static string Display(Version v)
    {
        string s = v.Major + "." + v.Minor + "." + v.Build;
        return v.Revision > 0 ? s + "+" + v.Revision : s;
    }

    public static string WebsiteBase()
    {
        // Migration path: a fixed workplace without a new install can
        // be pointed at a new address with one environment variable.
        string env = Environment.GetEnvironmentVariable("WELVOLOR_WEBSITE_BASE");
        // The order is fixed: the environment variable, then the per-user file, then assembly
        // metadata, then the fallback. The first non-empty source wins.
        if (!string.IsNullOrWhiteSpace(env)) return CleanBase(env);

        // Without a new install either: one line in
        // %APPDATA%\WelvoLor\Praxisbruecke\website.url.
        try
        {
            string urlFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"WelvoLor\Praxisbruecke\website.url");
            if (File.Exists(urlFile))
            {
                // A broken file must not keep the tray from starting.
                string raw = File.ReadAllText(urlFile).Trim();
                if (raw.Length > 0) return CleanBase(raw);
            }
        }
        catch (Exception) { }

        // Assembly metadata override: a build can carry a compiled-in
        // address without shipping a config file.
        foreach (AssemblyMetadataAttribute meta in Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
        {
            if (meta.Key == "WebsiteBase" && !string.IsNullOrWhiteSpace(meta.Value))
                return CleanBase(meta.Value);
        }

        return FallbackWebsite;
    }

    // Trims trailing slashes; a bare host gets https.
    private static string CleanBase(string url)
    {
        url = url.Trim().TrimEnd('/');
        if (!url.Contains("://")) return "https://" + url;
        return url;
    }

    private static string Fetch(string url, out Uri finalUri)
    {
        // The OR adds TLS 1.2, which .NET Framework 4.5 does not enable by default, and keeps any
        // protocols already set.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.UserAgent = "Praxisbruecke/" + Current();
        request.Timeout = 30000;
        request.Proxy = WebRequest.DefaultWebProxy;
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
        {
            // ResponseUri is the address after any redirects. Check applies its scheme rule to
            // this one.
            finalUri = response.ResponseUri;
            return reader.ReadToEnd();
        }
    }

    private static string UpdateRoot()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"WelvoLor\Praxisbruecke\update");
    }

    private static WebClient NewClient()
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var client = new WebClient { Proxy = WebRequest.DefaultWebProxy };
        client.Headers[HttpRequestHeader.UserAgent] = "Praxisbruecke/" + Current();
        return client;
    }

    // null: nothing newer, or the server is not reachable.
    public static UpdateInfo Check()
    {
        try
        {
            Uri asked = new Uri(WebsiteBase() + "/versions.json");
            Uri final;
            string json = Fetch(asked.AbsoluteUri, out final);

            // HTTPS only after redirects; loopback stays allowed over
            // plain HTTP.
            if (final.Scheme != Uri.UriSchemeHttps && !final.IsLoopback) return null;

            // Both the asked host and the redirect target's host may serve the package.
            return ParseManifest(json, new[] { asked.Host, final.Host }, Current());
        }
        catch (Exception) { return null; }
    }

    // Separated out so the SHA-256/host rule can be checked without
    // a server.
    public static UpdateInfo ParseManifest(string json, string manifestUrl, Version current)
    {
        // Only the host of the given manifest URL is trusted here.
        return ParseManifest(json, new[] { new Uri(manifestUrl).Host }, current);
    }

    // The one package location that is not the manifest's host: the
    // release downloads of the product's GitHub repository. The
    // SHA-256 and signer checks apply unchanged.
    public static bool IsGitHubRelease(Uri package)
    {
        // Only https on port 443 with no user info is accepted.
        if (package.Scheme != Uri.UriSchemeHttps || !package.IsDefaultPort || package.UserInfo.Length > 0)
            return false;
        if (!string.Equals(package.Host, "github.com", StringComparison.OrdinalIgnoreCase))
            return false;
        if (package.Query.Length > 0 || package.Fragment.Length > 0) return false;
        string path = package.AbsolutePath;
        if (!path.StartsWith(ReleasesPrefix, StringComparison.Ordinal)) return false;
        // Exactly a tag and a file name, each from a restricted
        // character set and without "..".
        string[] parts = path.Substring(ReleasesPrefix.Length).Split('/');
        return parts.Length == 2 && Array.TrueForAll(parts, delegate(string part) {
            return Regex.IsMatch(part, @"^[A-Za-z0-9][A-Za-z0-9._+-]*$") && part.IndexOf("..") < 0;
        });
    }

    // The key the manifest files this update under: plain Windows is
    // "windows", ARM Windows is "windows-arm64". Without an ARM entry
    // an ARM machine is offered nothing instead of the x64 build.
    public static string PlatformKey()
    {
        string arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
        if (!string.Equals(arch, "ARM64", StringComparison.OrdinalIgnoreCase))
            return "windows";
        return "windows-arm64";
    }

    // Versions.json carries one entry per platform; the entry of this
    // build is read, and a manifest without it offers nothing.
    public static UpdateInfo ParseManifest(string json, string[] trustedHosts, Version current)
    {
        var serializer = new JavaScriptSerializer();
        // Expected shape: {"praxisbruecke": {"version": ..., "windows": {"url": ..., "sha256":
        // ...}}}. Anything else yields null.
        var manifest = serializer.DeserializeObject(json) as Dictionary<string, object>;
        var product = manifest != null && manifest.ContainsKey("praxisbruecke")
            ? manifest["praxisbruecke"] as Dictionary<string, object> : null;
        string platform = PlatformKey();
        var entry = product != null && product.ContainsKey(platform)
            ? product[platform] as Dictionary<string, object> : null;
        if (product == null || entry == null) return null;

        // A version in the platform entry overrides the product-wide one. If neither exists, or
        // url or sha256 is missing, KeyNotFoundException escapes; Check turns that into null.
        Version version = ParseVersion(Convert.ToString(entry.ContainsKey("version") ? entry["version"] : product["version"]));
        // An equal version is not offered, only a strictly higher one.
        if (version == null || version <= Normalize(current)) return null;

        string url = Convert.ToString(entry["url"]);
        // Lower-cased so it compares with the lower-case hex that Stage computes.
        string hash = Convert.ToString(entry["sha256"]).ToLowerInvariant();
        Uri package;
        if (!Uri.TryCreate(url, UriKind.Absolute, out package)) return null;
        if (!IsGitHubRelease(package))
        {
            if (Array.FindIndex(trustedHosts, h => string.Equals(h, package.Host, StringComparison.OrdinalIgnoreCase)) < 0)
                return null;
            // A host without TLS is refused unless it is loopback.
            if (package.Scheme != Uri.UriSchemeHttps && !package.IsLoopback) return null;
        }
        if (hash.Length != 64 || hash.Trim('0') == "" || !Regex.IsMatch(hash, "^[0-9a-f]{64}$"))
            return null;

        return new UpdateInfo { Version = version, Url = url, Sha256 = hash };
    }

    // Downloads and unpacks the package, returns the staging folder.
    public static string Stage(UpdateInfo info)
    {
        string root = UpdateRoot();
        Directory.CreateDirectory(root);
        string zip = Path.Combine(root, "Praxisbruecke-" + info.Version + ".zip");
        string stage = Path.Combine(root, info.Version.ToString());
        // A staging folder from an earlier attempt is removed so old files cannot mix into this
        // one.
        if (Directory.Exists(stage)) Directory.Delete(stage, true);

        using (WebClient client = NewClient()) client.DownloadFile(info.Url, zip);
        // The size is checked after the download has been written to disk.
        if (new FileInfo(zip).Length > MaxPackageBytes) throw new InvalidDataException("package too large");

        string actual;
        using (var hash = SHA256.Create())
        using (var stream = File.OpenRead(zip))
            actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        if (actual != info.Sha256)
        {
            File.Delete(zip);
            throw new InvalidDataException("SHA-256 of the package does not match the manifest");
        }

        // Extraction resolves every path against the staging folder
        // and refuses anything that escapes it.
        Directory.CreateDirectory(stage);
        string prefix = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;
        using (ZipArchive archive = ZipFile.OpenRead(zip))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // Directory entries have an empty Name. Folders are created below from each file's
                // path.
                if (entry.Name.Length == 0) continue;
                string target = Path.GetFullPath(Path.Combine(stage, entry.FullName));
                if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("unsafe path in package: " + entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target, true);
            }
        }
        File.Delete(zip);

        foreach (string required in Required)
            if (!File.Exists(Path.Combine(stage, required)))
                throw new InvalidDataException(required + " missing in package");

        // Runs only after the hash, extraction and Required checks have passed.
        VerifySigner(stage);
        return stage;
    }

    // Every update binary must carry the same code signature the
    // installed ones carry; an unsigned installation cannot be
    // verified and is updated unchecked.
    private static void VerifySigner(string staging)
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        foreach (string path in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
        {
            string file = BelowStaging(staging, path);
            string installed = Thumbprint(Path.Combine(baseDir, file));
            // A file the installation lacks, has unsigned or unreadable is skipped. A staged file
            // with no readable signature gives null and fails any signed comparison; its
            // signature must also hold over its bytes.
            if (installed == null) continue;
            string offered = Thumbprint(path);
            if (offered != installed || !Verified(path))
                throw new InvalidDataException(file + " is not signed by the installed signer");
        }
    }

    private static string Thumbprint(string file)
    {
        try
        {
            return new X509Certificate2(X509Certificate.CreateFromSignedFile(file)).Thumbprint;
        }
        catch (Exception) { return null; }
    }

    // The path of a staged file below the staging folder: VerifySigner checks against the
    // installed file that SwapFiles replaces with it.
    private static string BelowStaging(string staging, string path)
    {
        return path.Substring(staging.Length).TrimStart(Path.DirectorySeparatorChar);
    }

    // WinVerifyTrust checks the file's Authenticode signature against its content and the
    // signer's chain, without UI and without an online revocation check; 0 means it holds.
    private static bool Verified(string file)
    {
        IntPtr path = Marshal.StringToHGlobalUni(file);
        int size = Marshal.SizeOf(typeof(TrustFileInfo));
        IntPtr info = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(new TrustFileInfo { cbStruct = (uint)size, pcwszFilePath = path }, info, false);
            // WTD_UI_NONE, WTD_REVOKE_NONE, WTD_CHOICE_FILE.
            var data = new TrustData { cbStruct = (uint)Marshal.SizeOf(typeof(TrustData)), dwUIChoice = 2, dwUnionChoice = 1, pFile = info };
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(info);
            Marshal.FreeHGlobal(path);
        }
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref TrustData data);

    private struct TrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    private struct TrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
    }

    // Starts the helper mode of the downloaded binary; the helper
    // waits for this process to exit, then copies over the
    // installation and restarts.
    public static void StartApply(string staging)
    {
        // A trailing backslash would escape the closing quote of the argument, so it is removed
        // first.
        string installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string args = string.Format("--apply-update \"{0}\" \"{1}\" {2}",
            installDir, staging, Process.GetCurrentProcess().Id);

        // The helper runs from staging, so the installed Praxisbruecke.exe is not held open by it.
        // runas requires UseShellExecute.
        var psi = new ProcessStartInfo(Path.Combine(staging, "Praxisbruecke.exe"), args) { UseShellExecute = true };
        // Only an installation the user cannot write to needs the
        // admin consent; the own-folder case stays unprompted.
        if (!CanWrite(installDir)) psi.Verb = "runas";
        Process.Start(psi);
    }

    private static bool CanWrite(string dir)
    {
        try
        {
            // A unique name per probe avoids clashing with another file. The probe is deleted
            // right away.
            string probe = Path.Combine(dir, ".write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception) { return false; }
    }

    // Best effort: leftovers come off at the next startup.
    public static void CleanUp()
    {
        try
        {
            string root = UpdateRoot();
            if (!Directory.Exists(root)) return;
            string current = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar);
            foreach (string dir in Directory.GetDirectories(root))
            {
                // Skips the staging folder this process runs from, as in helper mode.
                if (string.Equals(Path.GetFullPath(dir), current, StringComparison.OrdinalIgnoreCase)) continue;
                try { Directory.Delete(dir, true); }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
    }

    private static readonly string[] Required = { "Praxisbruecke.exe" };

    // The release download path of the product's GitHub repository.
    private const string ReleasesPrefix = "/example-vendor/example-qes/releases/download/";

    // Helper mode: waits for the old process to exit, copies the
    // staged files over the installation, then restarts it.
    public static int Apply(string installDir, string staging, int pid)
    {
        int code = 0;
        try
        {
            try
            {
                // Waits at most 30 s. ArgumentException means the process had already exited.
                using (Process old = Process.GetProcessById(pid)) old.WaitForExit(30000);
            }
            catch (ArgumentException) { }

            // A still-running server holds its files open; both the
            // installed one and the payload's one are stopped.
            TrayApp.StopServer(Path.Combine(installDir, "praxisbruecke-server.exe"));
            TrayApp.StopServer(Payload.ServerExe());

            SwapFiles(installDir, staging);
        }
        catch (Exception e)
        {
            // Rollback happened inside SwapFiles; the current
            // installation runs again on its own files.
            code = 1;
            MessageBox.Show(Texts.Get("update.rolledBack") + "\n\n" + e.Message,
                "Praxisbrücke", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Runs on success and after a rollback alike.
        Restart(Path.Combine(installDir, "Praxisbruecke.exe"));
        return code;
    }

    // Overwriting a file that a process still maps fails. Every file
    // is first copied next to its destination, then swapped in through
    // File.Replace, which keeps the old bytes as a .old copy; on
    // failure those are copied back.
    internal static void SwapFiles(string installDir, string staging)
    {
        var swapped = new List<string>();
        try
        {
            foreach (string source in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
            {
                // A file in a subfolder lands in the same subfolder.
                string name = BelowStaging(staging, source);
                string target = Path.Combine(installDir, name);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                string fresh = target + ".new";
                // The copy is made before the swap, so the slow part happens while the target is
                // still intact.
                File.Copy(source, fresh, true);
                // A file briefly held open by another process is retried.
                Retry(delegate {
                    // The .old copy taken here is what the rollback restores. The true argument
                    // ignores metadata merge errors.
                    if (File.Exists(target)) File.Replace(fresh, target, target + ".old", true);
                    else File.Move(fresh, target);
                });
                swapped.Add(name);
            }
            // .old copies are removed only after every file is in, so rollback can use all of them
            // until then.
            foreach (string name in swapped)
            {
                string keep = Path.Combine(installDir, name + ".old");
                if (File.Exists(keep))
                {
                    try { File.Delete(keep); } catch (Exception) { }
                }
            }
        }
        catch (Exception)
        {
            // Only completed swaps are in the list, and each gets its .old bytes back.
            foreach (string name in swapped)
            {
                string target = Path.Combine(installDir, name);
                string keep = target + ".old";
                try
                {
                    if (File.Exists(keep)) File.Copy(keep, target, true);
                }
                catch (Exception) { }
            }
            throw;
        }
    }

    // Up to 20 retries, half a second apart, while a file is locked.
    private static void Retry(Action action)
    {
        for (int attempt = 0; ; attempt++)
        {
            try { action(); return; }
            catch (IOException)
            {
                // 21 attempts in total, about 10 s of waiting. Only IOException is retried.
                if (attempt >= 20) throw;
                System.Threading.Thread.Sleep(500);
            }
        }
    }

    private static void Restart(string exe)
    {
        try
        {
            bool elevated = new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator);
            if (elevated)
            {
                // The tray icon belongs to the user's shell; an app
                // started from an elevated helper would run elevated itself.
                Process.Start("explorer.exe", "\"" + exe + "\"");
            }
            else
            {
                // UseShellExecute false keeps the current token, which is not elevated here.
                Process.Start(new ProcessStartInfo(exe, "--background") { UseShellExecute = false });
            }
        }
        catch (Exception) { }
    }
}
