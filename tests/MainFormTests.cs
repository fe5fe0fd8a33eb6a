using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mail2v5Desktop.Tests
{
    // Application.Exit closes every form, the one that serves port 18255 too: the exit tests go last.
    public class ExitLast : ITestCaseOrderer
    {
        /// <summary>
        /// OrderBy sorts false before true and keeps equal keys in their order, so only the Exit
        /// tests move, to the end.
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
            testCases.OrderBy(c => c.TestMethod.Method.Name.StartsWith("Exit"));
    }

    // The one thread on which every MainForm lives and runs, as under Main; a loop that Application.Exit ends is started again.
    public static class UiThread
    {
        /// <summary>
        /// Start runs once, on first use of UiThread, and every Run afterwards goes through this
        /// one control.
        /// </summary>
        private static readonly Control Loop = Start();

        private static Control Start()
        {
            Control loop = null;
            var ready = new ManualResetEventSlim();
            // The control is created on the new thread, which makes it owned there, so Invoke
            // marshals to that thread. ready is set before the loop so Start returns only once the
            // handle exists; Invoke on a control without a handle throws.
            var thread = new Thread(() => { loop = new Control(); loop.CreateControl(); ready.Set(); while (true) Application.Run(); });
            // Windows Forms and NotifyIcon need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread lets the test process end even though the loop never returns.
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            return loop;
        }

        /// <summary>
        /// Invoke blocks until work has run on the UI thread, and the cast turns its object result
        /// back into T.
        /// </summary>
        public static T Run<T>(Func<T> work) => (T)Loop.Invoke(work);
    }

    // A MainForm as Main creates it, shown, worked by its controls on the UI thread.
    public class App
    {
        public readonly MainForm Form;

        public App()
        {
            var shown = new ManualResetEventSlim();
            // Shown is hooked before Show so the event cannot fire before there is a handler.
            Form = UiThread.Run(() => { var form = new MainForm(); form.Shown += (s, e) => shown.Set(); form.Show(); return form; });
            // A form that is not shown within 20 seconds fails the test rather than hanging it.
            Assert.True(shown.Wait(20000));
        }

        public T Ui<T>(Func<T> read) => UiThread.Run(read);
        /// <summary>
        /// A misspelled name makes GetField return null, and GetValue then throws.
        /// </summary>
        public T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        /// <summary>
        /// Single throws unless the form holds exactly one TextBox among its direct controls.
        /// </summary>
        public string Box { get => Ui(() => Form.Controls.OfType<TextBox>().Single().Text); set => Ui(() => Form.Controls.OfType<TextBox>().Single().Text = value); }
        public bool Visible => Ui(() => Form.Visible);
        /// <summary>
        /// The button is matched by a fragment of its text and must be the only match; 0 is
        /// returned only because Run needs a value.
        /// </summary>
        public void Click(string text) => Ui(() => { Form.Controls.OfType<Button>().Single(b => b.Text.Contains(text)).PerformClick(); return 0; });
        public void Tray(string text) => Ui(() => { Field<NotifyIcon>("trayIcon").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text.Contains(text)).PerformClick(); return 0; });
    }

    // One folder for LocalAppData (XDG_DATA_HOME under Mono) and the working directory, the browser
    // stand-in laid in it as stubs/start lays it; then the first MainForm, which serves port 18255.
    public class Setup
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mail2v5-tests-" + Guid.NewGuid().ToString("N"));
        public string ServerFile => Path.Combine(Dir, "2v5Mail", "server.txt");
        public readonly App Page;

        public Setup()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "C:/Program Files/Google/Chrome/Application"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
            // The copies below use relative paths, so the working directory must be Dir first.
            Directory.SetCurrentDirectory(Dir);
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/browser");
            File.Copy(stub, @"C:\Program Files\Google\Chrome\Application\chrome.exe");
            // Under Mono the two spellings differ: the backslash one is a single file name in Dir,
            // the slash one lands in the folder made above.
            File.Copy(stub, "C:/Program Files/Google/Chrome/Application/chrome.exe");
            // Created last, so the form starts with the environment and the stub already in place.
            Page = new App();
        }

        // The stand-in's browser.log, once it holds at least count lines.
        public string[] Log(int count)
        {
            string log = Path.Combine(Dir, "browser.log");
            for (int i = 0; ; i++)
            {
                string[] lines = File.Exists(log) ? File.ReadAllLines(log) : new string[0];
                // Polls up to 101 times, 100 ms apart (about 10 seconds), then returns what it
                // has, so a short log fails the assertion instead of blocking.
                if (lines.Length >= count || i == 100) return lines;
                Thread.Sleep(100);
            }
        }
    }

    [TestCaseOrderer("Mail2v5Desktop.Tests.ExitLast", "Mail2v5Desktop.Tests")]
    public class MainFormTests : IClassFixture<Setup>
    {
        private readonly Setup setup;
        public MainFormTests(Setup setup) { this.setup = setup; }

        [Fact]
        public void StartShowsTheSavedServerElseTheDefault()
        {
            // The leading space and trailing newline must be trimmed when the form reads the file.
            File.WriteAllText(setup.ServerFile, " https://saved.example.org\n");
            Assert.Equal("https://saved.example.org", new App().Box);
            File.Delete(setup.ServerFile);
            Assert.Equal("https://mailhost.example", new App().Box);
        }

        [Fact]
        public void PresetsPutTheirAddressIntoTheBox()
        {
            App app = setup.Page;
            app.Click("IP: http://203.0.113.50");
            Assert.Equal("http://203.0.113.50", app.Box);
            app.Click("HTTPS: mailhost.example");
            Assert.Equal("https://mailhost.example", app.Box);
        }

        [Fact]
        public void OpenStartsTheBrowserInAppModeAndSavesTheServer()
        {
            App app = setup.Page;
            // The log is shared by all tests in the class, so only the lines after this count are
            // checked.
            int lines = setup.Log(0).Length;
            app.Box = "  https://mail.example.org/ ";
            app.Click("Открыть jalvobex Mail (Почта и Админ-панель)");
            // The browser gets the local page, not the server; the saved value loses its spaces
            // and trailing slash.
            Assert.Equal("--app=http://127.0.0.1:18255/ --window-size=1280,820", setup.Log(lines + 1).Last());
            Assert.Equal("https://mail.example.org", File.ReadAllText(setup.ServerFile));
            Assert.Equal("Активно подключение к: https://mail.example.org", app.Ui(() => app.Field<Label>("statusLabel").Text));

            // An empty box falls back to the default address when opened from the tray.
            app.Box = "";
            app.Tray("Открыть jalvobex Mail");
            Assert.Equal(lines + 2, setup.Log(lines + 2).Length);
            Assert.Equal("https://mailhost.example", File.ReadAllText(setup.ServerFile));
            Assert.Equal("Активно подключение к: https://mailhost.example", app.Ui(() => app.Field<Label>("statusLabel").Text));
        }

        [Fact]
        public void PageCarriesTheAddressInTheBox()
        {
            App app = setup.Page;
            using (var web = new WebClient { Proxy = null, Encoding = Encoding.UTF8 })
            {
                app.Box = "https://mail.example.org/";
                Assert.Contains("const DEFAULT_REMOTE_SERVER = \"https://mail.example.org\"; localStorage.setItem('jalvobex_server_url', 'https://mail.example.org');",
                    web.DownloadString("http://127.0.0.1:18255/"));
                app.Box = "https://a\"b.example";
                // The quote must come out escaped as \" in both the JavaScript string and the
                // localStorage call.
                Assert.Contains("const DEFAULT_REMOTE_SERVER = \"https://a\\\"b.example\"; localStorage.setItem('jalvobex_server_url', 'https://a\\\"b.example');",
                    web.DownloadString("http://127.0.0.1:18255/"));

                // A browser that drops its request while the page is made: the next one is still served.
                var release = new ManualResetEventSlim();
                // Blocks the form's UI thread until release is set, so the request below is
                // pending while its connection goes away.
                app.Form.BeginInvoke(new Action(release.Wait));
                byte[] get = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                // A zero linger timeout makes Dispose reset the connection instead of closing it
                // gently.
                using (var dropped = new TcpClient("127.0.0.1", 18255) { LingerState = new LingerOption(true, 0) })
                {
                    dropped.GetStream().Write(get, 0, get.Length);
                    Thread.Sleep(500);
                }
                release.Set();
                Assert.Contains("https://a\\\"b.example", web.DownloadString("http://127.0.0.1:18255/"));
            }
        }

        [Fact]
        public void CloseAndMinimiseHideToTheTrayAndSettingsShowsTheWindow()
        {
            // A separate App, so hiding it leaves the shared setup.Page untouched.
            var app = new App();
            app.Click("Свернуть в трей");
            Assert.False(app.Visible);
            app.Tray("Настройки сервера");
            Assert.True(app.Visible);
            // Closing only hides the form; it stays undisposed.
            app.Ui(() => { app.Form.Close(); return 0; });
            Assert.False(app.Visible);
            Assert.False(app.Ui(() => app.Form.IsDisposed));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExitClosesTheWindowAndHidesTheTrayIcon(bool fromTray)
        {
            var app = new App();
            // The tray icon is read before the exit, while the form is still alive.
            var trayIcon = app.Field<NotifyIcon>("trayIcon");
            if (fromTray) app.Tray("Выход из jalvobex Mail"); else app.Click("Полный выход");
            // Application.Exit ends the loop on the UI thread, but UiThread starts it again, so
            // this Invoke still runs.
            Assert.True(app.Ui(() => app.Form.IsDisposed));
            Assert.False(trayIcon.Visible);
        }
    }
}
