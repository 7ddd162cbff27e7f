// Stand-in for the sender fastdoc-send.exe, which cannot be had here: takes the PDF files it is
// given into the folder inbox beside it and reports in the JSON that DesktopSend.Run reads.
// Usage: fastdoc-send.exe --json --origin <origin> <files…>
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

internal static class Send
{
    private static int Main(string[] args)
    {
        string inbox = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "inbox");
        List<string> taken = new List<string>();
        List<string> refused = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--origin")
            {
                i++;
            }
            else if (args[i] != "--json")
            {
                string name = Path.GetFileName(args[i]);
                if (IsPdf(args[i]))
                {
                    Directory.CreateDirectory(inbox);
                    File.Copy(args[i], Path.Combine(inbox, name), true);
                    taken.Add(name);
                }
                else
                {
                    refused.Add(name);
                }
            }
        }

        List<string> lines = new List<string>();
        if (taken.Count > 0)
        {
            lines.Add("Übernommen: " + string.Join(", ", taken));
        }
        if (refused.Count > 0)
        {
            lines.Add("Kein PDF: " + string.Join(", ", refused));
        }
        Dictionary<string, object> result = new Dictionary<string, object>();
        result["title"] = refused.Count > 0 ? "Nicht alles übernommen" : "Dokumente übernommen";
        result["text"] = string.Join("\n", lines);
        result["problem"] = refused.Count > 0;
        // The accepted documents wait in the window.
        result["choose"] = taken.Count > 0;
        using (StreamWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)))
        {
            output.WriteLine(new JavaScriptSerializer().Serialize(result));
        }
        return refused.Count == 0 ? 0 : 1;
    }

    private static bool IsPdf(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }
        byte[] head = new byte[5];
        using (FileStream stream = File.OpenRead(path))
        {
            return stream.Read(head, 0, head.Length) == head.Length && Encoding.ASCII.GetString(head) == "%PDF-";
        }
    }
}
