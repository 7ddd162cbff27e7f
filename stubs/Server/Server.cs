// Stand-in for the bridge's local service praxisbruecke-server.exe, which cannot be had here:
// serves on loopback a page that lists the PDF files in the folder inbox beside it.
using System;
using System.IO;
using System.Net;
using System.Text;

internal static class Server
{
    // The address TrayApp shows (TrayApp.Port).
    private const string Prefix = "http://127.0.0.1:47615/";

    private static int Main()
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(Prefix);
        try
        {
            listener.Start();
        }
        catch (Exception)
        {
            // The port is taken, most likely by a service started earlier.
            return 1;
        }
        string inbox = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "inbox");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            StringBuilder page = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Praxisbrücke</title></head><body><h1>Praxisbrücke</h1><ul>");
            string[] files = Directory.Exists(inbox) ? Directory.GetFiles(inbox) : new string[0];
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                page.Append("<li>").Append(WebUtility.HtmlEncode(Path.GetFileName(file))).Append("</li>");
            }
            byte[] body = Encoding.UTF8.GetBytes(page.Append("</ul></body></html>").ToString());
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
