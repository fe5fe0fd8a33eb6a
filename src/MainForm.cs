/*
 * Runs a Windows tray application that stores a mail server address, serves an embedded web page
 * on a loopback HTTP port with that address written into it, and opens the page in a browser app
 * window. The constructor reads the saved address and the embedded resources, starts the listener
 * thread, builds the settings window and tray icon, and opens the app window when the form is
 * first shown. LaunchAppWindow saves the address and opens either the local listener or the server
 * itself. The listener reads the text box on every request, so an edited address applies to the
 * next page load. A user close only hides the window unless an exit command set allowExit first.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Mail2v5Desktop
{
    /// <summary>
    /// One form holds the settings controls, the tray icon, the listener and the browser launcher,
    /// and all of them share its fields.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Read by the UI thread and, through Invoke, by the listener thread on every request, so
        /// it is the single live source of the server address.
        /// </summary>
        private TextBox serverBox;
        private Label statusLabel;
        private Button openAppBtn;
        private NotifyIcon trayIcon;
        /// <summary>
        /// Set to true only by the two exit handlers, right before Application.Exit; while false, a
        /// user-initiated close is turned into hiding to the tray.
        /// </summary>
        private bool allowExit = false;
        private string configPath;
        private HttpListener localServer;
        /// <summary>
        /// Both the listener prefix and the URL given to the browser are built from this field, so
        /// they always name the same port.
        /// </summary>
        private int localPort = 18255;
        /// <summary>
        /// Stays empty when the "index.html" resource is missing or fails to read; empty means no
        /// local listener starts and LaunchAppWindow opens the remote server address directly.
        /// </summary>
        private string embeddedHtml = "";

        public MainForm()
        {
            // Постоянный путь в LocalAppData, чтобы настройки сохранялись после перезагрузок
            string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "2v5Mail");
            // CreateDirectory has no effect when the folder already exists, so it can run on every
            // start before the file path is used.
            Directory.CreateDirectory(appDataDir);
            configPath = Path.Combine(appDataDir, "server.txt");

            string defaultServer = "https://mailhost.example";
            if (File.Exists(configPath))
            {
                // Trim drops stray spaces or a trailing newline from a hand-edited file; a file
                // that is blank after trimming keeps the built-in default.
                string saved = File.ReadAllText(configPath, Encoding.UTF8).Trim();
                if (!string.IsNullOrEmpty(saved)) defaultServer = saved;
            }

            // Читаем вшитый веб-интерфейс (index.html)
            try
            {
                // Resource names are matched exactly, so the page has to be embedded under the
                // bare name "index.html"; a null stream leaves embeddedHtml empty.
                using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("index.html"))
                {
                    if (stream != null)
                    {
                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            embeddedHtml = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch { }

            // Поднимаем локальный встроенный HTTP-сервер на 127.0.0.1:18255 для режима приложения Chrome/Edge
            StartLocalUiServer();

            this.Text = "jalvobex Mail — Почта и Админ-панель (Windows)";
            this.ClientSize = new Size(464, 345);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.BackColor = Color.FromArgb(15, 23, 42);
            this.ForeColor = Color.FromArgb(248, 250, 252);
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            // Иконка приложения
            try
            {
                using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
                {
                    if (stream != null)
                    {
                        // The icon is assigned before SetupSystemTray runs further down, so the
                        // tray icon can reuse it instead of the stock one.
                        this.Icon = new Icon(stream);
                    }
                }
            }
            catch { }

            // Шапка
            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 76;
            header.BackColor = Color.FromArgb(17, 24, 39);
            header.Padding = new Padding(20, 14, 20, 14);

            // Логотип приложения в углу
            try
            {
                using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("icon_96.png"))
                {
                    if (stream != null)
                    {
                        PictureBox logo = new PictureBox();
                        logo.Image = Image.FromStream(stream);
                        logo.SizeMode = PictureBoxSizeMode.StretchImage;
                        logo.Location = new Point(20, 14);
                        logo.Size = new Size(48, 48);
                        header.Controls.Add(logo);
                    }
                }
            }
            catch { }

            Label title1 = new Label();
            title1.Text = "jalvobex Mail (mailhost.example)";
            title1.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            title1.ForeColor = Color.FromArgb(129, 140, 248);
            title1.AutoSize = true;
            title1.Location = new Point(80, 13);

            Label title2 = new Label();
            title2.Text = "Почтовый клиент и управление лимитами почт";
            title2.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            title2.ForeColor = Color.FromArgb(148, 163, 184);
            title2.AutoSize = true;
            title2.Location = new Point(80, 41);

            header.Controls.Add(title1);
            header.Controls.Add(title2);
            this.Controls.Add(header);

            // Блок сервера
            Label lblServer = new Label();
            lblServer.Text = "Адрес почтового сервера:";
            lblServer.ForeColor = Color.FromArgb(148, 163, 184);
            lblServer.AutoSize = true;
            lblServer.Location = new Point(22, 90);
            this.Controls.Add(lblServer);

            serverBox = new TextBox();
            serverBox.Text = defaultServer;
            serverBox.Location = new Point(22, 114);
            serverBox.Size = new Size(420, 28);
            serverBox.BackColor = Color.FromArgb(30, 41, 59);
            serverBox.ForeColor = Color.White;
            serverBox.BorderStyle = BorderStyle.FixedSingle;
            serverBox.Font = new Font("Segoe UI", 10.5f);
            this.Controls.Add(serverBox);

            Button btnHttps = new Button();
            btnHttps.Text = "HTTPS: mailhost.example";
            btnHttps.Location = new Point(22, 148);
            btnHttps.Size = new Size(205, 28);
            btnHttps.FlatStyle = FlatStyle.Flat;
            btnHttps.BackColor = Color.FromArgb(30, 41, 59);
            btnHttps.ForeColor = Color.FromArgb(203, 213, 225);
            btnHttps.Cursor = Cursors.Hand;
            btnHttps.FlatAppearance.BorderColor = Color.FromArgb(51, 65, 85);
            // The preset buttons only fill the text box; nothing is written to the settings file
            // until LaunchAppWindow runs.
            btnHttps.Click += (s, e) => { serverBox.Text = "https://mailhost.example"; };
            this.Controls.Add(btnHttps);

            Button btnIP = new Button();
            btnIP.Text = "IP: http://203.0.113.50";
            btnIP.Location = new Point(237, 148);
            btnIP.Size = new Size(205, 28);
            btnIP.FlatStyle = FlatStyle.Flat;
            btnIP.BackColor = Color.FromArgb(30, 41, 59);
            btnIP.ForeColor = Color.FromArgb(203, 213, 225);
            btnIP.Cursor = Cursors.Hand;
            btnIP.FlatAppearance.BorderColor = Color.FromArgb(51, 65, 85);
            btnIP.Click += (s, e) => { serverBox.Text = "http://203.0.113.50"; };
            this.Controls.Add(btnIP);

            // Главная кнопка запуска окна App Mode!
            openAppBtn = new Button();
            openAppBtn.Text = "📬 Открыть jalvobex Mail (Почта и Админ-панель)";
            openAppBtn.Location = new Point(22, 190);
            openAppBtn.Size = new Size(420, 42);
            openAppBtn.FlatStyle = FlatStyle.Flat;
            openAppBtn.BackColor = Color.FromArgb(99, 102, 241);
            openAppBtn.ForeColor = Color.White;
            openAppBtn.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            openAppBtn.FlatAppearance.BorderSize = 0;
            openAppBtn.Cursor = Cursors.Hand;
            openAppBtn.Click += (s, e) => LaunchAppWindow();
            this.Controls.Add(openAppBtn);

            // Кнопки управления фоновым процессом
            Button btnCloseToTray = new Button();
            btnCloseToTray.Text = "🔽 Свернуть в трей";
            btnCloseToTray.Location = new Point(22, 242);
            btnCloseToTray.Size = new Size(205, 32);
            btnCloseToTray.FlatStyle = FlatStyle.Flat;
            btnCloseToTray.BackColor = Color.FromArgb(30, 41, 59);
            btnCloseToTray.ForeColor = Color.FromArgb(203, 213, 225);
            btnCloseToTray.Cursor = Cursors.Hand;
            btnCloseToTray.FlatAppearance.BorderColor = Color.FromArgb(51, 65, 85);
            // Hiding keeps the process, the tray icon and the local listener running.
            btnCloseToTray.Click += (s, e) => { this.Hide(); };
            this.Controls.Add(btnCloseToTray);

            Button btnTotalExit = new Button();
            btnTotalExit.Text = "✕ Полный выход";
            btnTotalExit.Location = new Point(237, 242);
            btnTotalExit.Size = new Size(205, 32);
            btnTotalExit.FlatStyle = FlatStyle.Flat;
            btnTotalExit.BackColor = Color.FromArgb(30, 41, 59);
            btnTotalExit.ForeColor = Color.FromArgb(248, 113, 113);
            btnTotalExit.Cursor = Cursors.Hand;
            btnTotalExit.FlatAppearance.BorderColor = Color.FromArgb(51, 65, 85);
            // allowExit must be set before Application.Exit, because Exit raises FormClosing and
            // the handler below would otherwise cancel the close.
            btnTotalExit.Click += (s, e) => {
                allowExit = true;
                if (trayIcon != null) trayIcon.Visible = false;
                Application.Exit();
            };
            this.Controls.Add(btnTotalExit);

            statusLabel = new Label();
            statusLabel.Text = "Статус: Работает в фоне (системный трей Windows)";
            statusLabel.ForeColor = Color.FromArgb(52, 211, 153);
            statusLabel.AutoSize = true;
            statusLabel.Location = new Point(22, 292);
            this.Controls.Add(statusLabel);

            SetupSystemTray();

            // Minimizing also hides the form from the taskbar; the tray menu's settings item
            // restores it with WindowState set back to Normal.
            this.Resize += (s, e) => {
                if (WindowState == FormWindowState.Minimized) this.Hide();
            };

            this.FormClosing += (s, e) => {
                // Only UserClosing is intercepted; other reasons, such as the ApplicationExitCall
                // raised by Application.Exit, go to the else branch, which hides the tray icon so
                // it does not linger in the notification area.
                if (!allowExit && e.CloseReason == CloseReason.UserClosing) {
                    e.Cancel = true;
                    this.Hide();
                    if (trayIcon != null) trayIcon.ShowBalloonTip(2500, "jalvobex Mail", "Приложение свёрнуто в системный трей. Нажмите дважды по иконке для открытия.", ToolTipIcon.Info);
                } else {
                    if (trayIcon != null) trayIcon.Visible = false;
                }
            };

            // Автоматический запуск почтового окна при старте!
            this.Shown += (s, e) => LaunchAppWindow();
        }

        /// <summary>
        /// Builds the tray menu and icon; the open item and a double-click both call
        /// LaunchAppWindow, while the settings item brings this form back.
        /// </summary>
        private void SetupSystemTray()
        {
            ContextMenuStrip trayMenu = new ContextMenuStrip();
            var menuOpen = new ToolStripMenuItem("📬 Открыть jalvobex Mail");
            menuOpen.Font = new Font(trayMenu.Font, FontStyle.Bold);
            menuOpen.Click += (s, e) => LaunchAppWindow();
            
            var menuSettings = new ToolStripMenuItem("⚙ Настройки сервера");
            menuSettings.Click += (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
            
            var menuExit = new ToolStripMenuItem("✕ Выход из jalvobex Mail");
            menuExit.Click += (s, e) => { 
                allowExit = true; 
                if (trayIcon != null) trayIcon.Visible = false;
                Application.Exit(); 
            };
            
            trayMenu.Items.Add(menuOpen);
            trayMenu.Items.Add(menuSettings);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(menuExit);

            trayIcon = new NotifyIcon();
            trayIcon.Text = "jalvobex Mail (mailhost.example)";
            // Falls back to the stock application icon when "app.ico" was not embedded or failed
            // to load.
            trayIcon.Icon = this.Icon != null ? this.Icon : SystemIcons.Application;
            trayIcon.ContextMenuStrip = trayMenu;
            trayIcon.Visible = true;
            trayIcon.DoubleClick += (s, e) => LaunchAppWindow();
        }

        /// <summary>
        /// Serves the embedded page from a background thread, answering one request at a time. The
        /// constructor calls this only after reading the resource, so an empty page here means the
        /// listener is never started.
        /// </summary>
        private void StartLocalUiServer()
        {
            if (string.IsNullOrEmpty(embeddedHtml)) return;

            Thread serverThread = new Thread(() => {
                try
                {
                    localServer = new HttpListener();
                    // If the prefix cannot be registered or Start fails, the outer catch ends the
                    // thread silently and the app window's local URL gets no answer.
                    localServer.Prefixes.Add($"http://127.0.0.1:{localPort}/");
                    localServer.Start();

                    while (localServer.IsListening)
                    {
                        // GetContext blocks until a request arrives; the path is never inspected,
                        // so every request returns the same page.
                        HttpListenerContext context = localServer.GetContext();
                        
                        try
                        {
                            // The text box is read through Invoke because controls may only be
                            // touched on the thread that created them; a trailing slash is
                            // trimmed, so a value ending in "/" is injected without it.
                            string targetServer = (serverBox != null) ? ((string)serverBox.Invoke(new Func<string>(() => serverBox.Text))).Trim().TrimEnd('/') : "https://mailhost.example";
                            // Escapes the address for use inside both double- and single-quoted
                            // JavaScript literals, and turns "<" into \x3c so it cannot end the
                            // script block; for example a"b becomes a\"b.
                            string jsServer = targetServer.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'").Replace("<", "\\x3c");
                        
                            // Внедряем текущий сервер в конфиг приложения прямо на лету!
                            string responseHtml = embeddedHtml.Replace(
                                "const DEFAULT_REMOTE_SERVER = \"https://mailhost.example\";", 
                                $"const DEFAULT_REMOTE_SERVER = \"{jsServer}\"; localStorage.setItem('jalvobex_server_url', '{jsServer}');"
                            );

                            // The replacement above matches only if the page contains that exact
                            // declaration; otherwise the page is served unchanged. The content
                            // length is the UTF-8 byte count, not the character count, because
                            // Cyrillic characters take two bytes each.
                            byte[] buffer = Encoding.UTF8.GetBytes(responseHtml);
                            context.Response.ContentType = "text/html; charset=utf-8";
                            context.Response.ContentLength64 = buffer.Length;
                            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                            // Closing the output stream completes the response; a failure while
                            // serving one request is swallowed and the loop waits for the next.
                            context.Response.OutputStream.Close();
                        }
                        catch { }
                    }
                }
                catch { }
            });
            // As a background thread, the blocked GetContext call does not keep the process alive
            // after Application.Exit.
            serverThread.IsBackground = true;
            serverThread.Start();
        }

        /// <summary>
        /// Saves the current address and opens the page in a browser app window, trying fixed
        /// browser paths first and the system default handler last.
        /// </summary>
        private void LaunchAppWindow()
        {
            string server = serverBox.Text.Trim().TrimEnd('/');
            // An empty box falls back to the built-in server so that neither the saved file nor
            // the URL is blank.
            if (string.IsNullOrEmpty(server)) server = "https://mailhost.example";

            // Сохраняем выбор сервера!
            try { File.WriteAllText(configPath, server, Encoding.UTF8); } catch { }

            // Используем локальный веб-сервер 127.0.0.1, если веб-интерфейс вшит в EXE
            string targetUrl = (!string.IsNullOrEmpty(embeddedHtml)) ? $"http://127.0.0.1:{localPort}/" : server;

            // The label shows the remote server even when the window actually loads the local
            // listener URL.
            statusLabel.Text = "Активно подключение к: " + server;

            // 1. Пытаемся запустить Microsoft Edge или Google Chrome в изолированном режиме приложения!
            string[] browsers = {
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe"
            };

            // Paths are tried in order; the first one that exists and starts wins, and a start
            // failure moves on to the next path.
            foreach (var browserPath in browsers)
            {
                if (File.Exists(browserPath))
                {
                    try
                    {
                        var psi = new ProcessStartInfo();
                        psi.FileName = browserPath;
                        // The --app flag opens the URL in a window without browser toolbars;
                        // quotes in the URL are percent-encoded so they cannot end the quoted
                        // argument.
                        psi.Arguments = $"--app=\"{targetUrl.Replace("\"", "%22")}\" --window-size=1280,820";
                        psi.UseShellExecute = false;
                        Process.Start(psi);
                        return;
                    }
                    catch { continue; }
                }
            }

            // 2. Запасной вариант: системный браузер по умолчанию через стандартный Shell API
            try
            {
                var psiDefault = new ProcessStartInfo();
                // With UseShellExecute true, a URL as FileName is handed to the system's default
                // handler for that scheme.
                psiDefault.FileName = targetUrl;
                psiDefault.UseShellExecute = true;
                Process.Start(psiDefault);
            }
            catch (Exception ex)
            {
                // This message box is shown only after every browser path failed and the default
                // handler also threw.
                MessageBox.Show("Не удалось открыть окно: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment for dialogs, the clipboard and COM-based
        /// controls.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
