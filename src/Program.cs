using System;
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

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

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

}
