/*
 * Hosts the game's web page in WebView2 inside a Windows Forms window, loading the managed
 * WebView2 assemblies and the native loader from resources embedded in the executable. Main hooks
 * assembly resolution and then runs Ventana. Once the window is shown, Iniciar writes the loader
 * to disk, creates the browser environment, turns off browser features and navigates. Navigations
 * to hosts that Propio rejects are cancelled and passed to Abrir, which opens only http and https
 * addresses outside the app. PantallaCompleta toggles full screen, both from a key hook injected
 * into every page and from the page's own full-screen element, and the two paths share the
 * _completa and _porPagina flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace EvmeRo
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Las dll (WebView2) viven embebidas dentro del .exe; esto las carga al vuelo.
            var cargadas = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
            // The runtime raises this only when normal probing fails. The handler looks for a
            // resource named "dll." plus the simple name plus ".dll". For example, a request for
            // "Microsoft.Web.WebView2.Core, Version=..." looks up
            // "dll.Microsoft.Web.WebView2.Core.dll".
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string nombre = new AssemblyName(e.Name).Name;
                // The event can fire on more than one thread. The cache under the lock makes every
                // later request for a name return the same Assembly instead of loading the bytes
                // again as a second copy.
                lock (cargadas)
                {
                    Assembly ya;
                    if (cargadas.TryGetValue(nombre, out ya)) return ya;
                    byte[] datos = Recurso("dll." + nombre + ".dll");
                    // Returning null hands the failure back to the runtime, which then reports the
                    // assembly as not found.
                    if (datos == null) return null;
                    Assembly asm = Assembly.Load(datos);
                    cargadas[nombre] = asm;
                    return asm;
                }
            };

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Arrancar(args);
        }

        // Noinline: la resolución de ensamblados tiene que estar cableada antes de jitear el resto.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Arrancar(string[] args) { Application.Run(new Ventana(args)); }

        internal static byte[] Recurso(string nombre)
        {
            // GetManifestResourceStream gives null for an unknown name, so callers get null rather
            // than an exception and must check for it.
            using (var flujo = Assembly.GetExecutingAssembly().GetManifestResourceStream(nombre))
            {
                if (flujo == null) return null;
                using (var m = new MemoryStream()) { flujo.CopyTo(m); return m.ToArray(); }
            }
        }
    }

    sealed class Ventana : Form
    {
        const string URL_JUEGO = "https://evmero.com/play.php";
        const string AGENTE = " EvmeRoPC/1.0";
        const string CARPETA_WEBVIEW = "WebView2-PC";
        static readonly bool EMPIEZA_COMPLETA;
        const string DESCARGA_WEBVIEW2 = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        readonly string _datos;
        /// <summary>
        /// Defaults to URL_JUEGO. The constructor replaces it when "--url" is given, and the
        /// offline page also uses it as its retry target.
        /// </summary>
        readonly string _url = URL_JUEGO;
        readonly WebView2 _web;
        bool _completa;
        /// <summary>
        /// True only while full screen was turned on by the page's own full-screen element, not by
        /// the key toggle.
        /// </summary>
        bool _porPagina;
        /// <summary>
        /// Bounds to restore when leaving full screen. PantallaCompleta overwrites it when entering
        /// full screen from a bordered window.
        /// </summary>
        Rectangle _ventanaNormal = new Rectangle(0, 0, 1280, 800);
        FormWindowState _estadoNormal;

        [DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(uint flags);
        const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x1, ES_DISPLAY_REQUIRED = 0x2;

        public Ventana(string[] args)
        {
            // Every "--url" takes the argument after it. A trailing "--url" with no value is ignored,
            // and the last one wins.
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--url") _url = args[i + 1]; // para probar el launcher en local

            // Per-user folder that holds the extracted loader in "bin" and the WebView2 user data
            // in CARPETA_WEBVIEW.
            _datos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvmeRo");

            Text = "EvmeRo";
            BackColor = Color.Black;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1280, 800);
            MinimumSize = new Size(800, 500);
            byte[] icono = Program.Recurso("evmero.ico");
            if (icono != null) Icon = new Icon(new MemoryStream(icono));

            _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
            Controls.Add(_web);

            // Setup waits for Shown so the window already exists as the owner of any error dialog
            // that Iniciar raises.
            Shown += async (s, e) =>
            {
                if (EMPIEZA_COMPLETA) PantallaCompleta(true);
                else WindowState = FormWindowState.Maximized; // así lo deja el kiosko al salir
                await Iniciar();
            };

            // ES_CONTINUOUS on its own clears the system and display flags set in Iniciar.
            FormClosed += (s, e) => SetThreadExecutionState(ES_CONTINUOUS); // vuelve a poder apagarse
        }

        async Task Iniciar()
        {
            try
            {
                // La dll vive embebida en el .exe; WebView2 necesita una ruta real en disco.
                string bin = Path.Combine(_datos, "bin");
                Directory.CreateDirectory(bin);
                string dllRuntime = Path.Combine(bin, "WebView2Loader.dll");
                byte[] dll = Program.Recurso("dll.WebView2Loader.dll");
                // Escribir solo si falta o distinta: si WebView2 ya está usándola no se puede
                // reemplazar (está bloqueada), pero tampoco hace falta.
                try
                {
                    // Only the file length is compared, so an existing file of the same size is
                    // left as it is.
                    if (!File.Exists(dllRuntime) || new FileInfo(dllRuntime).Length != dll.Length)
                        File.WriteAllBytes(dllRuntime, dll);
                }
                catch (IOException) { /* en uso: ya está puesta */ }
                // This has to run before CreateAsync so that the environment uses the loader just
                // written to bin.
                CoreWebView2Environment.SetLoaderDllFolderPath(bin);

                // --autoplay: el juego hace sonar la música al pulsar A/Start, pero con los
                // lectores del navegador el audio arranca antes y Chromium lo silencia sin
                // gesto del usuario. Esto lo cierra del todo.
                var opciones = new CoreWebView2EnvironmentOptions(
                    "--autoplay-policy=no-user-gesture-required");
                // A null browser folder means the installed WebView2 runtime is used. If none is
                // installed, CreateAsync throws WebView2RuntimeNotFoundException, which is handled
                // below.
                CoreWebView2Environment entorno = await CoreWebView2Environment.CreateAsync(
                    null, Path.Combine(_datos, CARPETA_WEBVIEW), opciones);
                await _web.EnsureCoreWebView2Async(entorno);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                if (MessageBox.Show(this, "EvmeRo needs Microsoft Edge WebView2 (it comes with Windows 11).\n\nDownload it now?",
                    "EvmeRo", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Abrir(DESCARGA_WEBVIEW2);
                // Closing the only form ends Application.Run, so the program exits whether or not
                // the download page was opened.
                Close();
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "EvmeRo could not start:\n\n" + ex.Message, "EvmeRo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            var core = _web.CoreWebView2;
            CoreWebView2Settings ajustes = core.Settings;
            ajustes.AreDefaultContextMenusEnabled = false;
            ajustes.IsZoomControlEnabled = false;
            ajustes.IsPinchZoomEnabled = false;
            ajustes.IsSwipeNavigationEnabled = false;
            ajustes.IsStatusBarEnabled = false;
            ajustes.AreDevToolsEnabled = false;
            ajustes.AreBrowserAcceleratorKeysEnabled = false;
            // AGENTE begins with a space, so it is appended as a separate token after the default
            // agent string.
            ajustes.UserAgent = ajustes.UserAgent + AGENTE;

            // La web no tiene botón de pantalla completa; F11/alt+enter lo piden.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.addEventListener('keydown',function(e){" +
                "if(e.key==='F11'||(e.altKey&&e.key==='Enter')){e.preventDefault();e.stopPropagation();" +
                "window.chrome.webview.postMessage('pantalla');}},true);");

            // Only the exact "pantalla" string toggles. Any other string does nothing.
            core.WebMessageReceived += (s, e) => { if (e.TryGetWebMessageAsString() == "pantalla") PantallaCompleta(!_completa); };
            // Full screen that a page's own element turned on ends when the element leaves. A page
            // leaving its element does not undo F11 or Alt+Enter: only the key toggle or
            // "pantalla" message can turn it off then.
            core.ContainsFullScreenElementChanged += (s, e) => {
                // The check below returns early when nothing needs to change. With si true and
                // _completa already set (F11 full screen), _porPagina stays false. With si false
                // and _porPagina false, the window is left alone.
                bool si = core.ContainsFullScreenElement;
                if (si ? _completa : !_porPagina) return;
                _porPagina = si;
                PantallaCompleta(si);
            };

            core.NavigationStarting += (s, e) => {
                // An address Propio rejects never loads in the app. For example, "mailto:x" is
                // cancelled here, and Abrir then ignores it because its scheme is not http or
                // https.
                if (!Propio(e.Uri)) { e.Cancel = true; Abrir(e.Uri); }
            };
            // Setting Handled without giving a new window means no popup opens. Abrir decides
            // whether the address reaches the system browser.
            core.NewWindowRequested += (s, e) => { e.Handled = true; Abrir(e.Uri); }; // enlaces externos
            core.NavigationCompleted += (s, e) => {
                // Cancelled navigations, including those cancelled in NavigationStarting, are
                // skipped so they do not replace the current page with the offline page.
                if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                    core.NavigateToString(PaginaSinConexion());
            };

            // ES_CONTINUOUS keeps the system and display flags in force until the next call, so
            // the machine and screen stay awake while the game runs.
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
            core.Navigate(_url);
        }

        static bool Propio(string uri)
        {
            if (string.IsNullOrEmpty(uri) || uri.StartsWith("data:") || uri.StartsWith("about:")) return true;
            Uri u;
            // Strings that do not parse as absolute URIs count as the app's own and are allowed to
            // load.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return true;
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return false;
            string host = u.Host.ToLowerInvariant();
            // The leading dot matters: "play.evmero.com" matches but "xevmero.com" does not.
            return host == "evmero.com" || host.EndsWith(".evmero.com") || host == "127.0.0.1" || host == "localhost";
        }

        static void Abrir(string uri)
        {
            Uri u;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return;
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return;
            // UseShellExecute hands the address to the default handler for its scheme. Any failure
            // to launch is silently dropped.
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
        }

        void PantallaCompleta(bool si)
        {
            if (si == _completa) return;
            if (si)
            {
                // When the border is already None the window is in full screen, so the saved
                // windowed state is kept instead of being overwritten with full-screen bounds.
                if (FormBorderStyle != FormBorderStyle.None)
                {
                    _estadoNormal = WindowState;
                    // A maximized window's Bounds cover the screen, so RestoreBounds is used to
                    // get the size it returns to.
                    _ventanaNormal = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                }
                FormBorderStyle = FormBorderStyle.None;
                // WindowState is set to Normal before Bounds, because setting bounds on a
                // maximized window would not move or resize it.
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromControl(this).Bounds;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = FormWindowState.Normal;
                // A zero width means no usable saved bounds, so the fallback is a 1280x800 window
                // at 100,100.
                Bounds = _ventanaNormal.Width > 0 ? _ventanaNormal : new Rectangle(100, 100, 1280, 800);
                // Maximizing after Bounds are set makes a later un-maximize return to the saved
                // normal bounds.
                if (_estadoNormal == FormWindowState.Maximized) WindowState = FormWindowState.Maximized;
            }
            _completa = si;
        }

        string PaginaSinConexion()
        {
            // Escaping single quotes keeps the URL from closing the single-quoted script string it
            // is placed in.
            string url = _url.Replace("'", "%27");
            // The page goes back to the URL on a click, Enter or Space, the first gamepad button,
            // or after 10 seconds. If that fails again, NavigationCompleted shows this page again.
            return "<!doctype html><html><head><meta charset='utf-8'>" +
                "<style>html,body{margin:0;height:100%;background:#000;color:#ddd;font:22px 'Segoe UI',sans-serif;" +
                "display:flex;align-items:center;justify-content:center;text-align:center;cursor:pointer;user-select:none}" +
                "small{display:block;color:#888;font-size:16px;margin-top:10px}</style></head>" +
                "<body><div>No connection. Tap or press A to try again.<small>Retrying automatically...</small></div>" +
                "<script>var u='" + url + "';function ir(){location.href=u;}document.addEventListener('click',ir);" +
                "document.addEventListener('keydown',function(e){if(e.key==='Enter'||e.key===' ')ir();});" +
                "setTimeout(ir,10000);" +
                "(function m(){var g=navigator.getGamepads?navigator.getGamepads():[];for(var i=0;i<g.length;i++){" +
                "if(g[i]&&g[i].buttons[0]&&g[i].buttons[0].pressed){ir();return;}}requestAnimationFrame(m);})();" +
                "</script></body></html>";
        }
    }
}
