/*
 * Hosts a single web address in a WinForms window through WebView2. Program.Main runs Shell, which
 * gets the address from AppConfig.Read or from a dialog, and stops early when none is given. The
 * browser starts on the form's Load event, and if WebView2 cannot start, Edge is launched in app
 * mode instead. Shell's url field is shared by navigation, permission checks, new-window routing
 * and the Edge fallback, and Ctrl+Shift+R can replace it. Log appends timestamped lines to a file
 * beside the executable and ignores its own failures.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace XLiveShell
{
    public static class Program
    {
        /// <summary>
        /// WebView2 and the WinForms dialogs need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Any exception escaping construction or the message loop is logged and shown in a
            // message box instead of ending the process as an unhandled error.
            try
            {
                // Both settings must be made before the first window is created, so they come
                // before Application.Run.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Shell(args));
            }
            catch (Exception ex)
            {
                Log.Write("сбой: " + ex);
                MessageBox.Show("x-live не запустился:\r\n" + ex.Message, "x-live",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Main window, holding one WebView2 that fills the client area and the current server address.
    /// </summary>
    public class Shell : Form
    {
        private WebView2 view;
        /// <summary>
        /// Starts empty. If it is still empty after configuration and the dialog, the user gave no
        /// address.
        /// </summary>
        private string url = "";

        public Shell(string[] args)
        {
            Text = "x-live";
            Width = 420;
            Height = 860;
            MinimumSize = new Size(360, 560);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(5, 5, 5);
            // A missing or unreadable icon file is ignored, and the default icon stays.
            try { Icon = new Icon(Path.Combine(BaseDir(), "x-live.ico")); } catch { }

            url = AppConfig.Read(args, BaseDir());
            Log.Write("старт, адрес: " + (url.Length == 0 ? "(пусто)" : url));

            // The dialog is shown, with an empty box, only when no configured source gave an
            // address.
            if (url.Length == 0)
            {
                url = AskAddress("");
            }
            // Cancelling the dialog or entering only spaces or slashes leaves url empty, so the
            // constructor returns before creating the browser.
            if (url.Length == 0)
            {
                Application.Exit();
                return;
            }

            view = new WebView2();
            view.Dock = DockStyle.Fill;
            Controls.Add(view);

            // The browser is created on Load, once the form has a window handle, rather than in
            // the constructor.
            Load += OnLoadStart;
            // KeyPreview lets the form receive F5 and Ctrl+Shift+R even while the WebView2 control
            // has focus.
            KeyPreview = true;
            KeyDown += OnKeyDown;
        }

        private static string BaseDir()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        private void OnLoadStart(object sender, EventArgs e)
        {
            Start(WebSessionDir());
        }

        /// <summary>
        /// Because this is async void, exceptions cannot reach the caller, so the catch below is
        /// the only place start-up failures are handled. The environment must be created and
        /// attached before CoreWebView2 is non-null and its settings and events can be used.
        /// </summary>
        private async void Start(string userData)
        {
            try
            {
                // The user-data folder is created first, so the profile persists between runs.
                Directory.CreateDirectory(userData);
                CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(
                    "--autoplay-policy=no-user-gesture-required --disable-features=msWebOOUI,msPdfOOUI");
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userData, options);
                await view.EnsureCoreWebView2Async(environment);
                CoreWebView2 core = view.CoreWebView2;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = true;
                core.Settings.IsZoomControlEnabled = false;
                core.NewWindowRequested += OnNewWindow;
                // Requests from other hosts, or from non-http(s) or unparsable URIs, get no
                // handler here, so WebView2 applies its default behavior.
                core.PermissionRequested += (s, e) =>
                {
                    // разрешения выдаются только страницам с адреса x-live
                    if (IsHomeHost(e.Uri))
                    {
                        OnPermission(s, e);
                    }
                };
                // Navigation comes last, after the handlers are attached, so requests from the
                // first page already go through them.
                core.Navigate(url);
                Log.Write("WebView2 запущен, профиль: " + userData);
            }
            catch (Exception ex)
            {
                Log.Write("WebView2 недоступен: " + ex.Message);
                // The form closes either way. The warning appears only when no Edge executable
                // could be started.
                if (FallbackToEdge())
                {
                    Log.Write("открыто окно Edge");
                }
                else
                {
                    MessageBox.Show(
                        "Не удалось запустить встроенный браузер.\nУстановите Microsoft Edge WebView2 Runtime и перезапустите x-live.",
                        "x-live", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                Close();
            }
        }

        /// <summary>
        /// Grants microphone and camera automatically and leaves every other permission kind
        /// untouched. A deferral is taken before State is set and completed after.
        /// </summary>
        private static void OnPermission(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            // микрофон и камера разрешены
            if (e.PermissionKind == CoreWebView2PermissionKind.Microphone ||
                e.PermissionKind == CoreWebView2PermissionKind.Camera)
            {
                CoreWebView2Deferral deferral = e.GetDeferral();
                e.State = CoreWebView2PermissionState.Allow;
                deferral.Complete();
            }
        }

        private bool IsHomeHost(string requester)
        {
            Uri home;
            Uri target;
            if (!Uri.TryCreate(url, UriKind.Absolute, out home) ||
                !Uri.TryCreate(requester, UriKind.Absolute, out target))
            {
                return false;
            }
            if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }
            return String.Equals(home.Host, target.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every new-window request is marked handled, so no popup window is ever created. The
        /// deferral is held until the decision is made.
        /// </summary>
        private void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            CoreWebView2Deferral deferral = e.GetDeferral();
            // SameSite treats unparsable addresses as same-site, so such links are navigated
            // inside this window.
            if (!AppConfig.SameSite(url, e.Uri))
            {
                // внешние ссылки открываем в обычном браузере
                try
                {
                    Uri link = new Uri(e.Uri);
                    // Only http and https links go to the default browser. Other schemes, and
                    // failures of Process.Start, are dropped silently.
                    if (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps)
                    {
                        System.Diagnostics.Process.Start(e.Uri);
                    }
                }
                catch { }
                e.Handled = true;
            }
            else
            {
                // ссылки x-live остаются внутри окна, без лишнего окна
                ((CoreWebView2)sender).Navigate(e.Uri);
                e.Handled = true;
            }
            deferral.Complete();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // F5 только обновляет страницу, Ctrl+Shift+R меняет адрес
            if (e.KeyCode == Keys.F5 && view != null && view.CoreWebView2 != null)
            {
                view.CoreWebView2.Reload();
                e.Handled = true;
            }
            if (e.Control && e.Shift && e.KeyCode == Keys.R)
            {
                // The dialog is prefilled with the current address. An empty result (cancel or
                // blank input) keeps the old url and page.
                string next = AskAddress(url);
                if (next.Length > 0)
                {
                    url = next;
                }
                if (next.Length > 0 && view.CoreWebView2 != null)
                {
                    view.CoreWebView2.Navigate(url);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Resolves to the per-user local application data folder plus x-live\webview2, so each
        /// Windows user has a separate profile.
        /// </summary>
        private static string WebSessionDir()
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "x-live");
            return Path.Combine(root, "webview2");
        }

        /// <summary>
        /// Checks the 32-bit Program Files location first, then the native one, and returns true as
        /// soon as one executable starts.
        /// </summary>
        private bool FallbackToEdge()
        {
            string[] candidates = new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft\\Edge\\Application\\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft\\Edge\\Application\\msedge.exe")
            };
            foreach (string path in candidates)
            {
                if (File.Exists(path))
                {
                    // Edge gets its own profile folder next to the WebView2 one, so the two do not
                    // share a user-data directory.
                    string data = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "x-live", "edge");
                    try
                    {
                        // Double quotes are stripped from the address so it cannot end the quoted
                        // --app argument early. The window size matches the form's default of 420
                        // by 860.
                        System.Diagnostics.Process.Start(path,
                            "--app=\"" + url.Replace("\"", "") + "\" --user-data-dir=\"" + data + "\" --window-size=420,860");
                        return true;
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Modal dialog owned by this form. It returns "" when the user exits or closes it, and
        /// otherwise the normalized text from the box.
        /// </summary>
        private string AskAddress(string current)
        {
            using (Form form = new Form())
            {
                form.Text = "x-live: адрес сервера";
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ClientSize = new Size(420, 170);

                Label label = new Label();
                label.Text = "Введите адрес вашего сайта x-live, например https://x-live.example.ru";
                label.Location = new Point(16, 14);
                label.Size = new Size(390, 40);
                form.Controls.Add(label);

                TextBox box = new TextBox();
                box.Text = current;
                box.Location = new Point(16, 60);
                box.Size = new Size(388, 26);
                form.Controls.Add(box);

                Button start = new Button();
                start.Text = "Открыть";
                start.DialogResult = DialogResult.OK;
                start.Location = new Point(208, 108);
                start.Size = new Size(96, 30);
                form.Controls.Add(start);

                Button cancel = new Button();
                cancel.Text = "Выйти";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.Location = new Point(308, 108);
                cancel.Size = new Size(96, 30);
                form.Controls.Add(cancel);

                // AcceptButton makes Enter submit the box as if Open were clicked.
                form.AcceptButton = start;
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return "";
                }
                return AppConfig.Normalize(box.Text);
            }
        }
    }

    /// <summary>
    /// Each call appends one line: the local time, two spaces, then the text.
    /// </summary>
    public static class Log
    {
        public static void Write(string text)
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x-live.log");
                // The file is opened and closed on every call. Any IO error is swallowed, so
                // logging never throws.
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + "\r\n");
            }
            catch { }
        }
    }

    public static class AppConfig
    {
        /// <summary>
        /// Sources are checked in a fixed order and the first non-empty one wins: a non-blank first
        /// argument, then XLIVE_URL, then serverUrl from config.json. A config file that cannot be
        /// read gives "".
        /// </summary>
        public static string Read(string[] args, string baseDir)
        {
            if (args.Length > 0 && args[0].Trim().Length > 0)
            {
                return Normalize(args[0]);
            }
            string env = Environment.GetEnvironmentVariable("XLIVE_URL");
            if (!String.IsNullOrEmpty(env))
            {
                return Normalize(env);
            }
            string filePath = Path.Combine(baseDir, "config.json");
            if (File.Exists(filePath))
            {
                try
                {
                    string json = File.ReadAllText(filePath);
                    return Normalize(JsonString(json, "serverUrl"));
                }
                catch { }
            }
            return "";
        }

        public static string Normalize(string raw)
        {
            if (raw == null) return "";
            string value = raw.Trim().TrimEnd('/');
            if (value.Length == 0) return "";
            if (value.StartsWith("http://") || value.StartsWith("https://")) return value;
            return "https://" + value;
        }

        /// <summary>
        /// Compares hosts without regard to case. If either string is not a valid absolute URI, the
        /// Uri constructor throws and the method returns true.
        /// </summary>
        public static bool SameSite(string home, string target)
        {
            try
            {
                string homeHost = new Uri(home).Host;
                string targetHost = new Uri(target).Host;
                return String.Equals(homeHost, targetHost, StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        public static string JsonString(string json, string key)
        {
            string token = "\"" + key + "\"";
            int i = json.IndexOf(token, StringComparison.Ordinal);
            if (i < 0) return "";
            int colon = json.IndexOf(':', i + token.Length);
            if (colon < 0) return "";
            int q1 = json.IndexOf('"', colon + 1);
            if (q1 < 0) return "";
            int q2 = json.IndexOf('"', q1 + 1);
            if (q2 < 0) return "";
            return json.Substring(q1 + 1, q2 - q1 - 1);
        }
    }
}
