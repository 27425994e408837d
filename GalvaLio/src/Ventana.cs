using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GalvaLio
{
    /// <summary>
    /// La ventana del panel: barra de la marca + panel web adentro.
    /// </summary>
    internal class Ventana : Form
    {
        // Los colores de RalmeLio
        static readonly Color Fondo = ColorTranslator.FromHtml("#15151A");
        static readonly Color Marfil = ColorTranslator.FromHtml("#F4F4EF");
        static readonly Color Teal = ColorTranslator.FromHtml("#5CF2D9");

        private readonly WebView2 web = new WebView2();
        private readonly ToolStrip barra = new ToolStrip();
        private readonly ToolStripLabel lblClub = new ToolStripLabel();
        /// <summary>
        /// Each module keeps its own size file, so a module window and the plain panel remember
        /// separate sizes; an empty module name uses "ventana.txt".
        /// </summary>
        private readonly string archivoVentana = Path.Combine(App.DirDatos, App.Modulo == "" ? "ventana.txt" : "ventana-" + App.Modulo + ".txt");
        private bool irAlModulo;
        private double zoom = 1.0;
        private bool otraPersona; // true si pidió cambiar de persona (salir)
        private bool volvioAlInicio; // true si ya volvió al inicio por un error y nada cargó después

        public Ventana()
        {
            // One-shot flag: it is cleared the first time the panel or universe page is reached,
            // so later visits to the universe are not redirected.
            this.irAlModulo = App.Modulo != ""; // al abrir un módulo, saltar del universo al suyo

            Text = App.Titulo;
            // el ícono: el del módulo (portal de entrada) o el de panel
            Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            try
            {
                // The icon file is looked up next to the executable and named after the module; if
                // it is missing or unreadable, the executable's icon stays.
                string icoMod = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), App.Modulo + ".ico");
                if (App.Modulo != "" && File.Exists(icoMod)) Icon = new Icon(icoMod);
            }
            catch (Exception) { /* sigue con el ícono de panel */ }
            MinimumSize = new Size(820, 560);
            StartPosition = FormStartPosition.Manual;
            BackColor = Fondo;
            PonerTamano();

            // la barra de arriba: la marca + la página del club
            barra.GripStyle = ToolStripGripStyle.Hidden;
            barra.BackColor = Fondo;
            barra.ForeColor = Marfil;
            barra.Renderer = new Pintor();
            barra.Padding = new Padding(6, 3, 6, 3);
            barra.Font = new Font("Segoe UI", 10f);

            var marca = new ToolStripLabel("G");
            marca.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            marca.ForeColor = Marfil;
            var venue = new ToolStripLabel("Venue® " + App.ModNombre);
            venue.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            venue.ForeColor = Teal;
            venue.Margin = new Padding(0, 1, 14, 2);
            barra.Items.Add(marca);
            barra.Items.Add(venue);

            Boton("← Atrás", "Volver a la pantalla anterior (Alt + ←)", (s, e2) =>
            {
                if (web.CoreWebView2 != null && web.CoreWebView2.CanGoBack) web.CoreWebView2.GoBack();
            });
            Boton("↻ Recargar", "Volver a cargar esta pantalla (F5)", (s, e2) =>
            {
                if (web.CoreWebView2 != null) web.CoreWebView2.Reload();
            });
            Boton("🌌 Universo", "Todos los módulos del club: los contratados se abren con un toque", (s, e2) => Ir("https://clubes.example/panel/universo.php"));
            Boton("⌂ Inicio", "Elegir el club (sin volver a pedir el DNI)", (s, e2) => Ir(App.Inicio));
            Boton("👤 Cambiar de persona", "Cierra la sesión y vuelve a pedir el DNI", (s, e2) =>
            {
                otraPersona = true;
                Ir("https://clubes.example/panel/?logout=1");
            });

            var masGrande = Boton("A+", "Agrandar la letra (Ctrl + rueda)", (s, e2) => Zoom(0.1));
            masGrande.Alignment = ToolStripItemAlignment.Right;
            var masChica = Boton("A−", "Achicar la letra", (s, e2) => Zoom(-0.1));
            masChica.Alignment = ToolStripItemAlignment.Right;

            lblClub.Alignment = ToolStripItemAlignment.Right;
            lblClub.ForeColor = Marfil;
            lblClub.Margin = new Padding(10, 1, 10, 2);
            barra.Items.Add(lblClub);

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Fondo;
            Controls.Add(web);
            Controls.Add(barra);

            // Arrancar catches its own exceptions, so nothing escapes this async handler.
            Load += async (s, e) => await Arrancar();
            FormClosing += (s, e) => GuardarTamano();
        }

        private ToolStripButton Boton(string texto, string ayuda, EventHandler accion)
        {
            var b = new ToolStripButton(texto);
            b.ToolTipText = ayuda;
            b.ForeColor = Marfil;
            b.Margin = new Padding(2, 1, 2, 2);
            b.Click += accion;
            barra.Items.Add(b);
            return b;
        }

        private void Ir(string url)
        {
            if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(url);
        }

        private void Zoom(double d)
        {
            // Zoom is kept between 0.6 and 2.0; at 1.95, pressing A+ gives 2.0, not 2.05.
            zoom = Math.Max(0.6, Math.Min(2.0, zoom + d));
            web.ZoomFactor = zoom;
        }

        /// <summary>
        /// Recuerda el tamaño y la posición entre sesiones. La primera vez (o si
        /// el monitor ya no está) usa el 80% de la pantalla.
        /// </summary>
        private void PonerTamano()
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // This is 80% of the primary working area, centred; a 1920x1040 area gives x=192,
            // y=104, 1536x832.
            Rectangle r = new Rectangle(area.X + area.Width / 10, area.Y + area.Height / 10,
                                        area.Width * 8 / 10, area.Height * 8 / 10);
            bool maximizada = false;
            try
            {
                if (File.Exists(archivoVentana))
                {
                    string[] p = File.ReadAllText(archivoVentana).Trim().Split(',');
                    // A file with fewer than four fields or a non-number throws, and the catch
                    // below keeps the default size.
                    Rectangle g = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
                    // A saved rectangle is used only if it still touches some monitor's working
                    // area, so a window saved on an unplugged screen cannot open off-screen.
                    foreach (Screen s in Screen.AllScreens)
                        if (s.WorkingArea.IntersectsWith(g)) { r = g; break; }
                    maximizada = p.Length > 4 && p[4] == "max";
                    // Invariant culture matches how GuardarTamano writes it; a comma decimal
                    // separator would split the zoom across two fields.
                    if (p.Length > 5) zoom = double.Parse(p[5], CultureInfo.InvariantCulture);
                }
            }
            catch (Exception) { }
            // The normal bounds are set before maximizing, so restoring returns to the saved size.
            Bounds = r;
            if (maximizada) WindowState = FormWindowState.Maximized;
        }

        private void GuardarTamano()
        {
            try
            {
                Directory.CreateDirectory(App.DirDatos);
                // While maximized or minimized, Bounds is not the normal size, so RestoreBounds is
                // saved instead.
                Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                // Format is "x,y,width,height,max|normal,zoom", for example
                // "192,104,1536,832,normal,1.2".
                File.WriteAllText(archivoVentana,
                    r.X + "," + r.Y + "," + r.Width + "," + r.Height + "," +
                    (WindowState == FormWindowState.Maximized ? "max" : "normal") + "," +
                    zoom.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Abre el panel con la identidad del dispositivo (así lo acepta la
        /// puerta del panel). El hardware se lee aparte, fuera del hilo de la ventana.
        /// </summary>
        private async Task Arrancar()
        {
            try
            {
                // The hardware reading runs on a pool thread so the window keeps painting.
                string hw = await Task.Run(Huella.Calcular);
                var env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(App.DirDatos, "WebView2"), null);
                await web.EnsureCoreWebView2Async(env);

                CoreWebView2 w = web.CoreWebView2;
                // la identidad del dispositivo viaja siempre, en cada pedido
                w.Settings.UserAgent = w.Settings.UserAgent + " GalvaLioApp/1.3 (hw:" + hw + ")";
                w.Settings.AreDevToolsEnabled = false;
                w.Settings.IsStatusBarEnabled = false;
                w.Settings.IsPasswordAutosaveEnabled = false;
                w.Settings.IsGeneralAutofillEnabled = false;
                // The zoom restored by PonerTamano can only be applied once the core exists.
                web.ZoomFactor = this.zoom;

                w.NavigationStarting += AlNavegar;
                w.NavigationCompleted += AlTerminar;
                w.NewWindowRequested += AlPedirVentana;
                w.DocumentTitleChanged += (s, e) =>
                {
                    string t = w.DocumentTitle ?? "";
                    // Long titles are cut to 60 characters plus an ellipsis to keep the toolbar on
                    // one line.
                    lblClub.Text = t.Length > 60 ? t.Substring(0, 60) + "…" : t;
                };

                w.Navigate(App.Inicio);
                App.Anotar("abrió https://clubes.example");
            }
            catch (Exception ex)
            {
                App.Anotar("no arrancó: " + ex);
                MessageBox.Show(
                    "No se pudo abrir el panel.\n\n" +
                    "Falta el componente WebView2 de Microsoft (viene con Windows 10 y 11 actualizados) o no hay internet.\n\n" +
                    ex.Message,
                    "RalmeLio® Panel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
            }
        }

        /// <summary>Hay que ver si es navegación de página o "error de red": la
        /// segunda abre la pantalla de "sin conexión" pero el resto de la app no.</summary>
        private static bool SinRed(CoreWebView2WebErrorStatus st)
        {
            // Only these statuses count as "no network" and get the offline page; any other
            // failure sends the window back to the start page, once until a page loads again.
            return st == CoreWebView2WebErrorStatus.HostNameNotResolved
                || st == CoreWebView2WebErrorStatus.CannotConnect
                || st == CoreWebView2WebErrorStatus.ConnectionReset
                || st == CoreWebView2WebErrorStatus.Disconnected
                || st == CoreWebView2WebErrorStatus.ConnectionAborted
                || st == CoreWebView2WebErrorStatus.Timeout
                || st == CoreWebView2WebErrorStatus.ServerUnreachable;
        }

        private void AlNavegar(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri u)) return;
            if (!App.EsRalmeLio(e.Uri) && u.Scheme != "https" && u.Scheme != "http")
            {
                // los enlaces que no son web se abren fuera de la app
                e.Cancel = true;
                if (u.Scheme == "https" || u.Scheme == "http" || u.Scheme == "mailto" ||
                    u.Scheme == "whatsapp" || u.Scheme == "tel")
                {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true }); }
                    catch (Exception) { }
                }
                return;
            }
            string path = u.AbsolutePath.ToLowerInvariant();
            // un atrás (o adelante) que cae en el panteón no debe expulsar a la
            // persona: la ventana la reabre sola con su identidad
            try
            {
                // A failure reading the navigation kind falls through to the exit-page checks
                // below.
                if (e.NavigationKind == CoreWebView2NavigationKind.BackOrForward && path.StartsWith("/acceso/"))
                {
                    e.Cancel = true;
                    // BeginInvoke runs the new navigation after this handler returns, once the
                    // cancel has taken effect.
                    BeginInvoke((Action)(() => Ir(App.Inicio)));
                    return;
                }
            }
            catch (Exception) { }
            // de la página de bienvenida para adentro, todo vuelve al club
            if (path == "/ops/salir.php" || path == "/acceso/" || path == "/acceso/index.php" ||
                path == "/panel/entrar.php")
            {
                // The start page with otro=1 may itself land on one of these paths; letting it
                // through keeps this check from redirecting it again.
                if (u.Query.Contains("otro=1")) return; // es la página de "sos / no sos ..."
                e.Cancel = true;
                // otraPersona is used once, so only the first exit after "Cambiar de persona" asks
                // for another person.
                string destino = App.Inicio + (otraPersona ? "&otro=1" : "");
                otraPersona = false;
                BeginInvoke((Action)(() => Ir(destino)));
            }
        }

        private async void AlTerminar(object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Si no hay red, tiene que decirlo: la pantalla en blanco se confunde
            // con un error de la app.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled
                && !SinRed(e.WebErrorStatus))
            {
                App.Anotar("error de navegación: " + e.WebErrorStatus);
                // vuelve a empezar, solo, una vez: si el inicio también falla, queda en el error
                if (!volvioAlInicio) { volvioAlInicio = true; Ir(App.Inicio); }
                return;
            }
            if (e.IsSuccess) volvioAlInicio = false;
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                App.Anotar("no cargó: " + e.WebErrorStatus);
                // The offline page retries App.Inicio after 10000 ms; single quotes are encoded as
                // %27 so the URL cannot close the script's string literal.
                web.CoreWebView2.NavigateToString(
                    "<html><body style=\"background:#15151A;color:#F4F4EF;font:18px Segoe UI;display:grid;place-items:center;height:95vh;text-align:center\">" +
                    "<div><div style=\"font-size:42px\">📡</div>" +
                    "<h2>✖ Sin conexión con RalmeLio</h2>" +
                    "<p>Revisá internet. Se vuelve a probar solo en 10 segundos.</p></div>" +
                    "<script>setTimeout(function(){location.href='" + App.Inicio.Replace("'", "%27") + "'},10000)</script></body></html>");
                return;
            }
            // si entró a un módulo que no es el suyo, viene del Universo: lo lleva a su módulo
            try
            {
                Uri u = new Uri(web.CoreWebView2.Source);
                string p = u.AbsolutePath.ToLowerInvariant();
                // Only the universe or panel index triggers the jump to this window's module.
                if (irAlModulo && App.EsRalmeLio(u.ToString()) && (p == "/panel/universo.php" || p == "/panel/" || p == "/panel/index.php"))
                {
                    irAlModulo = false;
                    Ir("https://clubes.example" + App.ModUrl);
                    return;
                }
            }
            catch (Exception) { }
            // Y si todavía no había persona logueada, la lleva a "sos vos o ...": el ciclo de 2 pasos con la puerta
            try
            {
                // ExecuteScriptAsync returns the result as JSON, so a true result arrives as the
                // string "true".
                string esLogin = await web.CoreWebView2.ExecuteScriptAsync(
                    "location.pathname.indexOf('/panel')===0 && !!document.querySelector('input[name=action][value^=panel_login]')");
                if (esLogin == "true") Ir(App.Inicio);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Todo lo que va a pedir una ventana nueva (incluido target="_blank")
        /// se abre adentro: target="_blank" lo ignora WebView2 y sin esto la
        /// misma ventana se recargaba.
        /// </summary>
        private void AlPedirVentana(object s, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marked handled in every case, so no separate window opens; schemes not listed below
            // are dropped.
            e.Handled = true;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri u)) return;
            if (u.Scheme == "https" || u.Scheme == "http")
                Ir(e.Uri);
            else if (u.Scheme == "mailto" || u.Scheme == "whatsapp" || u.Scheme == "tel")
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true }); }
                catch (Exception) { }
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys k)
        {
            if (k == Keys.F5)
            {
                if (web.CoreWebView2 != null) web.CoreWebView2.Reload();
                // Returning true stops the key from being processed any further.
                return true;
            }
            if (k == (Keys.Alt | Keys.Left))
            {
                if (web.CoreWebView2 != null && web.CoreWebView2.CanGoBack) web.CoreWebView2.GoBack();
                return true;
            }
            return base.ProcessCmdKey(ref msg, k);
        }
    }
}
