using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvmeRo.Tests
{
    public class VentanaTests
    {
        // Windows Forms under Mono wants one UI thread with a message loop; every test runs its windows there.
        static readonly SynchronizationContext Ui = StartUi();

        /// <summary>
        /// The thread gets its context and signals ready before Application.Run, so the wait below
        /// returns only once ui is assigned. Application.Run with no form keeps the loop alive for
        /// the whole run, and IsBackground lets the test process exit anyway.
        /// </summary>
        static SynchronizationContext StartUi()
        {
            SynchronizationContext ui = null;
            var ready = new ManualResetEvent(false);
            var hilo = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(ui = new WindowsFormsSynchronizationContext());
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            ready.WaitOne();
            return ui;
        }

        /// <summary>
        /// Send blocks until f has run on the UI thread, so result is filled in when this returns.
        /// </summary>
        static T On<T>(Func<T> f)
        {
            T result = default(T);
            Ui.Send(_ => result = f(), null);
            return result;
        }

        static void Do(Action a) { Ui.Send(_ => a(), null); }

        /// <summary>
        /// Each check runs on the UI thread, with 50 ms between checks; after 30 seconds the
        /// assertion fails the test.
        /// </summary>
        static void Until(Func<bool> ok)
        {
            for (var reloj = Stopwatch.StartNew(); !On(ok); Thread.Sleep(50))
                Assert.True(reloj.ElapsedMilliseconds < 30000, "timed out");
        }

        static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evmero-" + Guid.NewGuid())).FullName;
        }

        /// <summary>
        /// Port 0 lets the system pick an unused port, which is then released. Where no server is
        /// started on it, loads from that port fail to connect, as the offline test needs.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static Ventana Open(string dataHome, params string[] args)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            var v = On(() => new Ventana(args));
            // Posted: a start that fails at once shows its message box inside Show.
            Ui.Post(_ => v.Show(), null);
            return v;
        }

        static WebView2 Web(Ventana v) { return On(() => v.Controls.OfType<WebView2>().Single()); }

        /// <summary>
        /// CoreWebView2 stays null until the window's async start completes, so this waits for it.
        /// </summary>
        static CoreWebView2 Core(Ventana v)
        {
            Until(() => Web(v).CoreWebView2 != null);
            return Web(v).CoreWebView2;
        }

        [DllImport("libpower.so")]
        static extern uint SetThreadExecutionState(uint flags);

        /// <summary>
        /// The child gets only the executable, its config and libpower.so in a fresh folder, so the
        /// test expects the program itself to write WebView2Loader.dll under the data folder. The
        /// process is killed before its standard error is read, since ReadToEnd returns only when
        /// the stream closes; the text serves as the failure message if no request came within 60
        /// seconds.
        /// </summary>
        [Fact]
        public async Task StartLoadsTheGamePageWithAssembliesFromResourcesAndKeepsAwake()
        {
            string exe = NewFolder(), data = NewFolder(), port = FreePort().ToString();
            foreach (var f in new[] { "EvmeRo.exe", "EvmeRo.exe.config", "libpower.so" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(exe, f));
            var servidor = new HttpListener();
            servidor.Prefixes.Add("http://127.0.0.1:" + port + "/");
            servidor.Start();
            var inicio = new ProcessStartInfo("mono", "\"" + exe + "/EvmeRo.exe\" --url http://127.0.0.1:" + port + "/play.php")
                { UseShellExecute = false, RedirectStandardError = true };
            inicio.EnvironmentVariables["XDG_DATA_HOME"] = data;
            using (var p = Process.Start(inicio))
            {
                var pedido = servidor.GetContextAsync();
                bool llego = await Task.WhenAny(pedido, Task.Delay(60000)) == pedido;
                p.Kill();
                string errores = p.StandardError.ReadToEnd();
                servidor.Close();
                Assert.True(llego, errores);
                var peticion = (await pedido).Request;
                Assert.Equal("/play.php", peticion.Url.AbsolutePath);
                Assert.EndsWith(" EvmeRoPC/1.0", peticion.UserAgent);
                Assert.Contains("SetThreadExecutionState(0x80000003)", errores);
                Assert.True(File.Exists(Path.Combine(data, "EvmeRo", "bin", "WebView2Loader.dll")));
                Assert.True(Directory.Exists(Path.Combine(data, "EvmeRo", "WebView2-PC")));
            }
        }

        /// <summary>
        /// A trailing --url with no value is skipped, so the earlier value is kept, and a lone
        /// --url leaves the default game address. _url is private, so it is read by reflection.
        /// </summary>
        [Fact]
        public void WindowOpensAsSetAndATrailingUrlKeepsTheGame()
        {
            var v = On(() => new Ventana(new[] { "--url", "http://127.0.0.1:1/a", "--url" }));
            var url = typeof(Ventana).GetField("_url", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal("http://127.0.0.1:1/a", url.GetValue(v));
            Assert.Equal("https://evmero.com/play.php", url.GetValue(On(() => new Ventana(new[] { "--url" }))));
            Assert.Equal(new object[] { "EvmeRo", Color.Black, new Size(1280, 800), new Size(800, 500) },
                On(() => new object[] { v.Text, v.BackColor, v.ClientSize, v.MinimumSize }));
        }

        /// <summary>
        /// Nothing listens on the free port, so the load fails and the window shows its offline
        /// page through NavigateToString. Source then holds a base64 data URI, and the part after
        /// the comma decodes to that page, whose script must hold the failed address with the
        /// apostrophe escaped as %27. The mailto address is refused and completes as
        /// OperationCanceled; sinConexion stays false only if that cancelled load does not bring up
        /// the offline page.
        /// </summary>
        [Fact]
        public void FailedLoadShowsTheOfflinePageButACancelledOneDoesNot()
        {
            var v = Open(NewFolder(), "--url", "http://127.0.0.1:" + FreePort() + "/it's");
            var core = Core(v);
            Until(() => Web(v).Text.StartsWith("No connection. Tap or press A to try again."));
            string pagina = Encoding.UTF8.GetString(Convert.FromBase64String(On(() => core.Source).Split(',')[1]));
            Assert.Contains("/it%27s';", pagina);

            bool cancelada = false, sinConexion = false;
            Do(() =>
            {
                core.NavigationStarting += (s, e) => sinConexion |= e.Uri.StartsWith("data:");
                core.NavigationCompleted += (s, e) => cancelada = e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled;
                core.Navigate("mailto:someone@evmero.com");
            });
            Until(() => cancelada);
            Assert.False(sinConexion);
            Do(() => v.Close());
        }

        /// <summary>
        /// The "pantalla" message toggles full screen, and any other message is ignored. A page
        /// element entering full screen forces it, and leaving returns the window to the state it
        /// had before. So after a "pantalla" toggle, the element's true then false leaves it full
        /// screen.
        /// </summary>
        [Fact]
        public void PantallaTogglesFullScreenAndAPageElementFollowsItsOwnState()
        {
            var v = Open(NewFolder(), "--url", "http://127.0.0.1:" + FreePort() + "/");
            var core = Core(v);
            // Mono under Xvfb reports no maximized state, so the restored window is told by its bounds.
            Func<string> estado = () => On(() => v.FormBorderStyle + " " + v.Bounds);
            var ventana = estado();
            var completa = "None " + On(() => Screen.FromControl(v).Bounds);

            Do(() => core.PagePostMessage("pantalla"));
            Assert.Equal(completa, estado());
            Do(() => core.PagePostMessage("otra"));
            Assert.Equal(completa, estado());
            Do(() => core.PagePostMessage("pantalla"));
            Assert.Equal(ventana, estado());

            Do(() => core.PageSetFullScreenElement(true));
            Assert.Equal(completa, estado());
            Do(() => core.PageSetFullScreenElement(false));
            Assert.Equal(ventana, estado());
            Do(() => core.PagePostMessage("pantalla"));
            Do(() => core.PageSetFullScreenElement(true));
            Do(() => core.PageSetFullScreenElement(false));
            Assert.Equal(completa, estado());

            // Closing the window gives back the power flags that the start set.
            Do(() => v.Close());
            Assert.Equal(0x80000000u, SetThreadExecutionState(0x80000000));
        }

        /// <summary>
        /// The seven browser settings are expected to be switched off. The test handler is added
        /// after the program's handler, and Navigate raises NavigationStarting synchronously, so
        /// the list is complete when On returns and no page is actually loaded. Only xevmero.com,
        /// which merely ends in the game's name, and mailto are refused. A new-window request is
        /// expected to be marked Handled by the program.
        /// </summary>
        [Fact]
        public void OnlyTheGameAndLocalHostsStayInTheWindow()
        {
            var v = Open(NewFolder(), "--url", "http://127.0.0.1:" + FreePort() + "/");
            var core = Core(v);
            var a = core.Settings;
            Assert.Equal(new bool[7], new[] { a.AreDefaultContextMenusEnabled, a.IsZoomControlEnabled, a.IsPinchZoomEnabled,
                a.IsSwipeNavigationEnabled, a.IsStatusBarEnabled, a.AreDevToolsEnabled, a.AreBrowserAcceleratorKeysEnabled });
            var dentro = new[] { "https://evmero.com/a", "https://play.evmero.com/", "http://localhost:8000/", "http://127.0.0.1/", "data:text/html,x" };
            var fuera = new[] { "https://xevmero.com/", "mailto:someone@evmero.com" };
            var canceladas = On(() =>
            {
                var lista = new System.Collections.Generic.List<string>();
                // After the program's handler: records its verdict, then stops every load.
                core.NavigationStarting += (s, e) => { if (e.Cancel) lista.Add(e.Uri); e.Cancel = true; };
                foreach (var uri in dentro.Concat(fuera)) core.Navigate(uri);
                return lista;
            });
            Assert.Equal(fuera, canceladas);

            bool atendida = false;
            Do(() =>
            {
                core.NewWindowRequested += (s, e) => atendida = e.Handled;
                core.PageOpenWindow("https://evmero.com/ventana");
            });
            Assert.True(atendida);
            Do(() => v.Close());
        }

        /// <summary>
        /// A browser folder that doesn't exist makes CreateAsync throw
        /// WebView2RuntimeNotFoundException, which the window answers with a question; the variable
        /// is cleared in finally so later tests start normally. A data home that is a file, not a
        /// folder, makes the start fail with a plain message box, dismissed with OK.
        /// </summary>
        [Fact]
        public void StartFailuresAskOrTellThenClose()
        {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.Combine(NewFolder(), "missing"));
            try { Assert.StartsWith("EvmeRo needs Microsoft Edge WebView2", Answer(Open(NewFolder()), "No")); }
            finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }

            string archivo = Path.Combine(NewFolder(), "file");
            File.WriteAllText(archivo, "");
            Assert.StartsWith("EvmeRo could not start:\n\n", Answer(Open(archivo), "OK"));
        }

        // Answers the message box the window shows with the named button, and returns its text once
        // the window has closed.
        static string Answer(Ventana v, string boton)
        {
            // The message box is found as the only visible open form other than the window. Its
            // text comes from a private field named msgbox_text, read by reflection.
            Form caja = null;
            Until(() => (caja = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != v && f.Visible)) != null);
            string texto = On(() => (string)caja.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(caja));
            Do(() => caja.Controls.OfType<Button>().Single(b => b.Text == boton).PerformClick());
            Until(() => v.IsDisposed);
            return texto;
        }
    }
}
