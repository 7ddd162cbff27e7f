/*
 * Checks start-up work: a background start unpacks the embedded payload.zip into bin, writes the
 * payload's SHA-256 as lowercase hex to payload.sha256 and serves the page, while
 * TrayApp.StopServer ends a server process picked by its full path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartUnpacksThePayloadAndServesThePage()
    {
        using (Home home = new Home())
        {
            string marker = Path.Combine(home.Bin, "payload.sha256");
            home.Start("--background").Dispose();
            Home.WaitFor(delegate { return File.Exists(marker); });
            Assert.Contains("<title>Praxisbrücke</title>", Home.Page());

            string hash;
            using (SHA256 sha = SHA256.Create())
            using (Stream payload = typeof(Payload).Assembly.GetManifestResourceStream("payload.zip"))
            {
                hash = BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", "").ToLowerInvariant();
            }
            // The marker holds the same hex form that is computed here from the resource.
            Assert.Equal(hash, File.ReadAllText(marker));
            Assert.True(File.Exists(Path.Combine(home.Bin, "praxisbruecke-server.exe")));

            // A sender gone from bin is unpacked again at the next start.
            string sender = Path.Combine(home.Bin, "fastdoc-send.exe");
            // The marker still matches, so this checks that a start also looks at the unpacked
            // files, not only at the hash.
            File.Delete(sender);
            home.Start("--background").Dispose();
            Home.WaitFor(delegate { return File.Exists(sender); });
        }
    }

    [Fact]
    public void StopServerEndsOnlyThatExecutable()
    {
        using (Home home = new Home())
        {
            Process[] running = new Process[2];
            for (int i = 0; i < 2; i++)
            {
                string copy = Path.Combine(home.Root, i.ToString(), "stop-me.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                // Both copies share the process name stop-me and differ only in folder, so only a
                // match on the full path can tell them apart.
                File.Copy("/bin/sleep", copy);
                running[i] = Process.Start(new ProcessStartInfo(copy, "60") { UseShellExecute = false });
            }
            Home.WaitFor(delegate { return Process.GetProcessesByName("stop-me").Length >= 2; });

            TrayApp.StopServer(Path.Combine(home.Root, "0", "stop-me.exe"));

            // Checked right after the call, so StopServer returns only once the process has ended.
            Assert.True(running[0].HasExited);
            Assert.False(running[1].HasExited);
            // The second copy is ended here, so the next call finds none at that path.
            running[1].Kill();
            // None running is fine.
            TrayApp.StopServer(Path.Combine(home.Root, "0", "stop-me.exe"));
        }
    }
}
