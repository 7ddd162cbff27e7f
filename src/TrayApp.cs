using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

// The tray: one per user. It starts the service, keeps the icon with its menu and shows the
// service's page in a window.
internal sealed class TrayApp : ApplicationContext
{
    // The service's port on loopback.
    public const int Port = 47615;

    private readonly NotifyIcon _icon = new NotifyIcon();
    private readonly ToolStripMenuItem _install = new ToolStripMenuItem();
    private readonly SynchronizationContext _ui;
    // Created on first use, so that no WebView2 type is touched before it is needed.
    private Form _window;
    private UpdateInfo _update;
    // Whether the balloon shown last offers the update, so that a click on it installs.
    private bool _offering;

    /// <summary>
    /// Ends every running process of exactly this executable and waits for it. A process that
    /// cannot be read or ended is skipped; none running is fine.
    /// </summary>
    public static void StopServer(string exe)
    {
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
        {
            using (process)
            {
                try
                {
                    if (string.Equals(process.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill();
                        process.WaitForExit();
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }

    public static int Run(bool openWindow)
    {
        Updater.CleanUp();

        // A later start only asks the running tray to show its window.
        bool created;
        using (EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, DesktopSend.ShowName, out created))
        {
            if (!created)
            {
                show.Set();
                return 0;
            }

            // Rewritten at each start, so a language switch leaves a single shortcut. Best effort:
            // a failure never stops the tray.
            try
            {
                ShellIntegration.Install();
            }
            catch (Exception)
            {
            }

            string server = Payload.ServerExe();
            if (!File.Exists(server))
            {
                MessageBox.Show(Texts.Get("server.missing"), "Praxisbrücke", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            Process.Start(new ProcessStartInfo(server)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Payload.BinDir(),
            }).Dispose();

            TrayApp app = new TrayApp();
            RegisteredWaitHandle wait = ThreadPool.RegisterWaitForSingleObject(show,
                delegate { app._ui.Post(delegate { app.Open(); }, null); }, null, Timeout.Infinite, false);
            if (openWindow)
            {
                app.Open();
            }
            Application.Run(app);
            wait.Unregister(null);
        }
        return 0;
    }

    private TrayApp()
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add(Texts.Get("menu.open"), null, delegate { Open(); });
        menu.Items.Add(Texts.Get("menu.check"), null, delegate { Check(); });
        // Shown once a check has found an update.
        _install.Visible = false;
        _install.Click += delegate { Install(); };
        menu.Items.Add(_install);
        menu.Items.Add(Texts.Get("menu.quit"), null, delegate { ExitThread(); });

        _icon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"), SystemInformation.SmallIconSize);
        _icon.Text = "Praxisbrücke";
        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += delegate { Open(); };
        _icon.BalloonTipClicked += delegate
        {
            if (_offering)
            {
                Install();
            }
        };
        _icon.Visible = true;
        _ui = new WindowsFormsSynchronizationContext();
    }

    private void Open()
    {
        if (_window == null)
        {
            _window = new Form();
            _window.Text = "Praxisbrücke";
            _window.Icon = _icon.Icon;
            _window.ClientSize = new Size(1000, 720);
            _window.FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Closing hides the window; the tray goes on.
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    _window.Hide();
                }
            };
            WebView2 view = new WebView2();
            view.Dock = DockStyle.Fill;
            _window.Controls.Add(view);
        }
        ((WebView2)_window.Controls[0]).Source = new Uri("http://127.0.0.1:" + Port + "/");
        _window.Show();
        _window.Activate();
    }

    private void Balloon(string text, bool offering)
    {
        _offering = offering;
        _icon.ShowBalloonTip(6000, "Praxisbrücke", text, ToolTipIcon.Info);
    }

    // The check runs away from the UI thread; its answer comes back to it.
    private void Check()
    {
        ThreadPool.QueueUserWorkItem(delegate
        {
            UpdateInfo info = Updater.Check();
            _ui.Post(delegate
            {
                if (info == null)
                {
                    Balloon(Texts.Get("update.current", Updater.Display(Updater.Current())), false);
                    return;
                }
                _update = info;
                _install.Text = Texts.Get("menu.install", Updater.Display(info.Version));
                _install.Visible = true;
                Balloon(Texts.Get("update.available", Updater.Display(info.Version)), true);
            }, null);
        });
    }

    // Downloads and checks the update away from the UI thread, starts the helper and ends the
    // tray, so that the helper can swap the files.
    private void Install()
    {
        UpdateInfo info = _update;
        if (MessageBox.Show(Texts.Get("update.ask", Updater.Display(info.Version)), "Praxisbrücke",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        Balloon(Texts.Get("update.loading"), false);
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                Updater.StartApply(Updater.Stage(info));
                _ui.Post(delegate { ExitThread(); }, null);
            }
            catch (Exception e)
            {
                // 1223: the user declined the elevation.
                Win32Exception declined = e as Win32Exception;
                string text = declined != null && declined.NativeErrorCode == 1223
                    ? Texts.Get("update.admin") : Texts.Get("update.failed", e.Message);
                _ui.Post(delegate
                {
                    MessageBox.Show(text, "Praxisbrücke", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }, null);
            }
        });
    }

    protected override void ExitThreadCore()
    {
        // Hidden first, so the icon leaves the tray at once.
        _icon.Visible = false;
        _icon.Dispose();
        base.ExitThreadCore();
    }
}
