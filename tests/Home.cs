using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

// A per-user data folder of its own for one test, and the program started in it as a user
// starts it. Dispose ends every process started with that folder, the service among them.
internal sealed class Home : IDisposable
{
    public static readonly string Exe = Path.GetFullPath(Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "..", "Praxisbruecke", "Praxisbruecke.exe"));

    public readonly string Root = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "praxisbruecke-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Bin
    {
        get { return Path.Combine(Root, "FastDoc", "Praxisbruecke", "bin"); }
    }

    public Process Start(params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(Exe, string.Join(" ", args.Select(DesktopSend.Quote)))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Root;
        psi.EnvironmentVariables["WEBAUTHN_STORE"] = Path.Combine(Root, "webauthn-store");
        return Process.Start(psi);
    }

    // Runs the program to its end and gives its exit code. Its output is not read: a tray that
    // it starts holds the pipe open.
    public int Run(params string[] args)
    {
        using (Process process = Start(args))
        {
            Assert.True(process.WaitForExit(60000), "the program did not end");
            return process.ExitCode;
        }
    }

    // The service's page, once it answers.
    public static string Page()
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    return client.DownloadString("http://127.0.0.1:" + TrayApp.Port + "/");
                }
            }
            catch (WebException)
            {
                if (attempt >= 60) throw;
                Thread.Sleep(250);
            }
        }
    }

    public static void WaitFor(Func<bool> condition)
    {
        for (int attempt = 0; !condition(); attempt++)
        {
            Assert.True(attempt < 120, "waited 30 s in vain");
            Thread.Sleep(250);
        }
    }

    // Presses Return in the dialog whose title starts with the given text until the process ends.
    public static void Confirm(Process process, string title)
    {
        WaitFor(delegate
        {
            Process.Start("xdotool", "search --name \"^" + title + "\" key --window %1 Return").WaitForExit();
            return process.WaitForExit(500);
        });
    }

    public void Dispose()
    {
        // Processes show as mono here, so they are found by the folder in their environment.
        string mark = "XDG_DATA_HOME=" + Root + "\0";
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
            try
            {
                if (!File.ReadAllText(Path.Combine(dir, "environ")).Contains(mark)) continue;
                using (Process process = Process.GetProcessById(pid))
                {
                    process.Kill();
                    process.WaitForExit(10000);
                }
            }
            catch (Exception) { }
        }
        try { Directory.Delete(Root, true); } catch (Exception) { }
    }
}
