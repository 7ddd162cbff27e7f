/*
 * Exercises the updater from manifest to installed files. Check reads versions.json from the site
 * named by WELVOLOR_WEBSITE_BASE, and ParseManifest decides whether the package it names may be
 * offered. Stage downloads that package, checks its SHA-256 and unpacks it into a staging folder,
 * and SwapFiles then moves the staged files into the install folder and restores the old ones when
 * a step fails. The --apply-update mode runs that swap in a separate process, and Serve gives
 * these steps a loopback website instead of a network.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

public class UpdateTests
{
    private static string Manifest(string version, string url, string sha256)
    {
        // Built by concatenation without escaping, so the arguments must not hold quotes or
        // backslashes.
        return "{\"praxisbruecke\": {\"version\": \"" + version + "\", \"windows\": {\"url\": \"" + url + "\", \"sha256\": \"" + sha256 + "\"}}}";
    }

    private static byte[] Zip(params string[] names)
    {
        using (MemoryStream stream = new MemoryStream())
        {
            // The archive is disposed before ToArray, as only then is its central directory
            // written into the stream.
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (string name in names)
                {
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    {
                        writer.Write("new " + name);
                    }
                }
            }
            return stream.ToArray();
        }
    }

    private static string Sha256(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
        {
            // The same lowercase hex without dashes that the manifest carries.
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }

    // A website on loopback serving the given files; gives its address.
    private static string Serve(Dictionary<string, byte[]> files)
    {
        // Port 0 lets the system pick a free port; the probe is stopped again so that HttpListener
        // can take that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string site = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(site + "/");
        listener.Start();
        // The loop never ends; as a background thread it does not keep the test process alive.
        new Thread(delegate()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                byte[] body;
                // The dictionary is looked up on each request, so files added after Serve returns,
                // once their URLs are known, are still served; an unknown path gets 404 with an
                // empty body.
                context.Response.StatusCode = files.TryGetValue(context.Request.Url.AbsolutePath, out body) ? 200 : 404;
                if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return site;
    }

    private static string NewFolder()
    {
        // A new GUID per call keeps each test's folders apart.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "update-test-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    [Fact]
    public void CheckStageAndSwapInstallTheUpdate()
    {
        byte[] package = Zip("Praxisbruecke.exe", "docs/notes.txt");
        Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        // The site must exist before the manifest can name a package URL on it, which is why the
        // files are added afterwards.
        string site = Serve(files);
        files["/package.zip"] = package;
        files["/versions.json"] = Encoding.UTF8.GetBytes(Manifest("1.0.1", site + "/package.zip", Sha256(package)));
        // Points Check at the loopback site, where it finds /versions.json.
        Environment.SetEnvironmentVariable("WELVOLOR_WEBSITE_BASE", site + "/");
        try
        {
            UpdateInfo info = Updater.Check();
            // The manifest's three-part version comes back with four parts, the fourth being zero.
            Assert.Equal(new Version(1, 0, 1, 0), info.Version);

            string install = NewFolder();
            File.WriteAllText(Path.Combine(install, "Praxisbruecke.exe"), "old");
            // Stage runs first and gives the staging folder that SwapFiles takes.
            Updater.SwapFiles(install, Updater.Stage(info));
            Assert.Equal("new Praxisbruecke.exe", File.ReadAllText(Path.Combine(install, "Praxisbruecke.exe")));
            Assert.Equal("new docs/notes.txt", File.ReadAllText(Path.Combine(install, "docs", "notes.txt")));
            // Only the exe lies at the top of the install folder, so the swap leaves no temporary
            // copies there.
            Assert.Equal(new[] { Path.Combine(install, "Praxisbruecke.exe") }, Directory.GetFiles(install));
        }
        finally
        {
            Environment.SetEnvironmentVariable("WELVOLOR_WEBSITE_BASE", null);
        }
    }

    /// <summary>
    /// A well-formed 64-character lowercase hex value, used wherever only the form of the hash
    /// matters.
    /// </summary>
    private const string Hash = "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08";

    [Theory]
    [InlineData("1.0.1", "https://updates.example/p.zip", Hash, true)]
    [InlineData("1.0.0", "https://updates.example/p.zip", Hash, false)]
    [InlineData("0.9.9", "https://updates.example/p.zip", Hash, false)]
    [InlineData("1.0.1", "https://elsewhere.example/p.zip", Hash, false)]
    [InlineData("1.0.1", "http://updates.example/p.zip", Hash, false)]
    [InlineData("1.0.1", "https://github.com/example-vendor/example-qes/releases/download/v1.0.1/p.zip", Hash, true)]
    [InlineData("1.0.1", "https://github.com/example-vendor/example-qes/releases/download/v1/x/p.zip", Hash, false)]
    [InlineData("1.0.1", "https://updates.example/p.zip", "9F86D081884C7D659A2FEAA0C55AD015A3BF4F1B2B0B822CD15D6C15B0F00A0", false)]
    [InlineData("1.0.1", "https://updates.example/p.zip", "0000000000000000000000000000000000000000000000000000000000000000", false)]
    public void ParseManifestOffersOnlyATrustedNewerPackage(string version, string url, string sha256, bool offered)
    {
        // The package URL is judged against this manifest address: its host is accepted, another
        // host is not.
        UpdateInfo info = Updater.ParseManifest(Manifest(version, url, sha256), "https://updates.example/versions.json", new Version(1, 0, 0));
        Assert.Equal(offered, info != null);
        // A manifest without this platform's entry offers nothing.
        Assert.Null(Updater.ParseManifest(Manifest(version, url, sha256).Replace("windows", "macos"),
            "https://updates.example/versions.json", new Version(1, 0, 0)));
    }

    [Fact]
    public void StageRefusesAMismatchAndAnEscapingEntry()
    {
        Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        string site = Serve(files);
        files["/good.zip"] = Zip("Praxisbruecke.exe");
        files["/escaping.zip"] = Zip("Praxisbruecke.exe", "../escaped.exe");

        UpdateInfo info = new UpdateInfo { Version = new Version(1, 0, 2, 0), Url = site + "/good.zip", Sha256 = Hash };
        // The download matches no declared hash, so Stage throws.
        Assert.Throws<InvalidDataException>(delegate { Updater.Stage(info); });

        info.Url = site + "/escaping.zip";
        // With the right hash the archive passes the hash check, so the entry leading out of the
        // staging folder is refused on its own.
        info.Sha256 = Sha256(files["/escaping.zip"]);
        Assert.Throws<InvalidDataException>(delegate { Updater.Stage(info); });
    }

    [Fact]
    public void SwapFilesRollsBackWhenAFileCannotBeSwapped()
    {
        string install = NewFolder();
        string staging = NewFolder();
        foreach (string name in new[] { "a.dll", "b.dll", "c.dll" })
        {
            File.WriteAllText(Path.Combine(install, name), "old");
            File.WriteAllText(Path.Combine(staging, name), "new");
        }
        // The file swapped last cannot be swapped in: a folder stands where its new copy goes.
        string[] order = Directory.GetFiles(staging);
        // SwapFiles first writes each new copy beside the old file as name.new, so a folder there
        // makes that step fail.
        Directory.CreateDirectory(Path.Combine(install, Path.GetFileName(order[order.Length - 1]) + ".new"));

        Assert.ThrowsAny<Exception>(delegate { Updater.SwapFiles(install, staging); });
        foreach (string name in new[] { "a.dll", "b.dll", "c.dll" })
        {
            // The files swapped before the failure are restored too, not only the one that failed.
            Assert.Equal("old", File.ReadAllText(Path.Combine(install, name)));
        }
    }

    [Fact]
    public void ApplyEndsWithAFailureAfterARollback()
    {
        using (Home home = new Home())
        {
            string install = NewFolder();
            string staging = NewFolder();
            File.WriteAllText(Path.Combine(install, "a.dll"), "old");
            File.WriteAllText(Path.Combine(staging, "a.dll"), "new");
            Directory.CreateDirectory(Path.Combine(install, "a.dll.new"));
            // The same blocked swap, run by the program's --apply-update mode in its own process.
            using (Process helper = home.Start("--apply-update", install, staging, "0"))
            {
                // The rollback dialog waits for OK.
                Home.Confirm(helper, "Praxisbr");
                // After the rollback the helper still exits with 1.
                Assert.Equal(1, helper.ExitCode);
                Assert.Equal("old", File.ReadAllText(Path.Combine(install, "a.dll")));
            }
        }
    }
}
