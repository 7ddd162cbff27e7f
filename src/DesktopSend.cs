using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class DesktopSend
{
    // Signalled to bring the already-running desktop window to the front.
    internal const string ShowName = @"Local\WelvoLor.Praxisbruecke.Show";

    // Folder holding the sender executable; also its working directory.
    private static string Folder()
    {
        return Payload.BinDir();
    }

    /// <summary>
    /// Splits the arguments into files and the --origin value. Other "--" switches such as --send
    /// are dropped. Origin stays "explorer" when it is absent, and a trailing --origin with no
    /// value is skipped. Returns null, not an empty array, when no file remains.
    /// </summary>
    public static string[] Files(string[] args, out string origin)
    {
        origin = "explorer";
        var files = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (arg == "--origin" && i + 1 < args.Length) origin = args[++i];
            else if (!arg.StartsWith("--")) files.Add(arg);
        }
        return files.Count == 0 ? null : files.ToArray();
    }

    // "Open with" / verb invocation without the explicit --send switch:
    // every real argument is an existing file. Double-clicking the
    // installed tray app passes none, so it keeps its normal start.
    public static bool AreFiles(string[] args)
    {
        if (args.Length == 0) return false;
        foreach (string arg in args)
        {
            if (arg.StartsWith("--") || !File.Exists(arg)) return false;
        }
        return true;
    }

    public static int Run(string[] files, string origin)
    {
        string sendExe = Payload.SenderExe();
        if (!File.Exists(sendExe))
        {
            MessageBox.Show(Texts.Get("send.missing"), "Praxisbrücke", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }

        // Paths are made absolute because the sender runs in its own folder, not in the caller's
        // working directory.
        var arguments = new StringBuilder("--json --origin " + Quote(origin));
        foreach (string file in files) arguments.Append(' ').Append(Quote(Path.GetFullPath(file)));

        var psi = new ProcessStartInfo(sendExe, arguments.ToString())
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
            WorkingDirectory = Folder(),
        };

        int code;
        string output;
        try
        {
            using (var process = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit. Waiting first could stall once the
                // child fills the pipe buffer.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                code = process.ExitCode;
            }
        }
        catch (Exception e)
        {
            MessageBox.Show(Texts.Get("send.failed", e.Message), "Praxisbrücke", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }

        // fastdoc-send.exe reports its outcome as JSON (--json). A bubble
        // alone is missed when the machine is switched to do-not-disturb
        // and vanishes untouched after a few seconds, so real failures
        // also come with a dialog.
        string title = "Praxisbrücke";
        // Without parseable JSON, the raw output is shown and only the exit code decides whether
        // it counts as a problem.
        string text = output.Trim();
        bool problem = code != 0;
        bool choose = false;
        try
        {
            var result = new System.Web.Script.Serialization.JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(output);
            if (result != null)
            {
                object value;
                if (result.TryGetValue("title", out value) && value is string) title = (string)value;
                if (result.TryGetValue("text", out value) && value is string) text = (string)value;
                if (result.TryGetValue("problem", out value) && value is bool) problem = (bool)value;
                if (result.TryGetValue("choose", out value) && value is bool) choose = (bool)value;
            }
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }

        if (choose) OpenWindow();
        if (problem) MessageBox.Show(text, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else Balloon(title, text);
        return code;
    }

    // Brings the already-running desktop window to the front. The event
    // exists only while the app runs, so when it is missing the app is
    // started instead.
    private static void OpenWindow()
    {
        EventWaitHandle handle;
        if (EventWaitHandle.TryOpenExisting(ShowName, out handle))
        {
            using (handle) handle.Set();
            return;
        }

        // Not running: start it.
        try
        {
            Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location) { UseShellExecute = false });
        }
        catch (Exception) { }
    }

    private static void Balloon(string title, string text)
    {
        using (var icon = new NotifyIcon())
        {
            Stream logo = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico");
            icon.Icon = logo != null ? new System.Drawing.Icon(logo, SystemInformation.SmallIconSize) : System.Drawing.SystemIcons.Information;
            icon.Text = "Praxisbrücke";
            icon.Visible = true;
            // Windows Forms refuses an empty balloon text, so the title stands in for it.
            icon.ShowBalloonTip(6000, title, string.IsNullOrEmpty(text) ? title : text, ToolTipIcon.Info);

            // The process must outlive the toast, or it is torn down immediately.
            var timer = new System.Windows.Forms.Timer { Interval = 7000 };
            // The 7 s timer outlasts the 6 s balloon. Application.Run without a form pumps
            // messages until the tick calls ExitThread.
            timer.Tick += delegate { timer.Stop(); Application.ExitThread(); };
            timer.Start();
            Application.Run();
            // Hiding the icon before disposal takes it out of the tray at once.
            icon.Visible = false;
        }
    }

    // Quotes one argument for a command line, escaping embedded quotes.
    // https://learn.microsoft.com/en-us/archive/blogs/twistylittlepassagesallalike/everyone-quotes-command-line-arguments-the-wrong-way
    public static string Quote(string arg)
    {
        // An argument with no space, tab or quote passes unchanged. An empty one becomes "".
        if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;

        var result = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in arg)
        {
            if (c == '\\') backslashes++;
            else
            {
                // Backslashes are literal unless a quote follows. Before an embedded quote they
                // are doubled, plus one to escape the quote, so a\"b becomes "a\\\"b".
                if (c == '"') result.Append('\\', backslashes * 2 + 1);
                else result.Append('\\', backslashes);
                backslashes = 0;
                result.Append(c);
            }
        }
        // Trailing backslashes are doubled so they cannot escape the closing quote: C:\a b\
        // becomes "C:\a b\\".
        result.Append('\\', backslashes * 2);
        return result.Append('"').ToString();
    }
}
