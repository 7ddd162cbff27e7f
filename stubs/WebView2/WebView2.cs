// Stand-in for the WebView2 renderer (Edge runtime and WebView2Loader.dll), which does not exist
// under Mono: same assembly name and version as the package's control, unsigned, with only the
// members TrayApp uses. Setting Source fetches the page and shows its text.
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms
{
    // A text box shows the text; the real control is a Control too.
    public class WebView2 : TextBox
    {
        private Uri _source;

        public WebView2()
        {
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Vertical;
        }

        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                SynchronizationContext ui = SynchronizationContext.Current;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    string text = Fetch(value);
                    ui.Post(delegate { Text = text; }, null);
                });
            }
        }

        private static string Fetch(Uri uri)
        {
            // A service that has just been started may not answer yet: up to 10 s of tries.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        string html = Regex.Replace(client.DownloadString(uri), "(?s)<head.*?</head>", "");
                        html = Regex.Replace(html, "<(br|li|/h1|/p)[^>]*>", "\r\n");
                        return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")).Trim();
                    }
                }
                catch (WebException e)
                {
                    if (attempt >= 40)
                    {
                        return e.Message;
                    }
                    Thread.Sleep(250);
                }
            }
        }
    }
}
