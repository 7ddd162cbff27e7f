using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // The helper that Updater.StartApply starts from the staging folder.
        if (args.Length == 4 && args[0] == "--apply-update")
        {
            return Updater.Apply(args[1], args[2], int.Parse(args[3]));
        }

        // The uninstall needs neither the payload nor a window.
        if (args.Length == 1 && args[0] == "--uninstall")
        {
            ShellIntegration.Uninstall();
            return 0;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Passkeys need no payload.
        if (args.Length == 2 && (args[0] == "--passkey" || args[0] == "--passkey-get"))
        {
            return RunPasskey(args[0] == "--passkey", args[1]);
        }

        try
        {
            Payload.Prepare();
        }
        catch (Exception e)
        {
            MessageBox.Show(Texts.Get("payload.failed", e.Message), "Praxisbrücke", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // --send comes from the verb and the SendTo shortcut, bare files from "Open with".
        if (Array.IndexOf(args, "--send") >= 0 || DesktopSend.AreFiles(args))
        {
            string origin;
            string[] files = DesktopSend.Files(args, out origin);
            if (files != null)
            {
                return DesktopSend.Run(files, origin);
            }
        }
        return TrayApp.Run(Array.IndexOf(args, "--background") < 0);
    }

    // Prints the one JSON line of a registration (create) or a sign-in.
    private static int RunPasskey(bool create, string query)
    {
        Dictionary<string, string> o = create ? Passkey.Parse(query) : Passkey.ParseGet(query);
        string line;
        if (o == null)
        {
            line = Passkey.Error("invalid");
        }
        else
        {
            // The owner of the platform's prompt.
            using (Form owner = new Form())
            {
                owner.Text = create ? Texts.Get("auth.title") : "Praxisbrücke";
                owner.ClientSize = new Size(320, 120);
                line = create ? Passkey.Create(owner.Handle, o) : Passkey.Sign(owner.Handle, o);
            }
        }
        Console.WriteLine(line);
        return line.Contains("\"ok\":true") ? 0 : 1;
    }
}
