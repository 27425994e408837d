/*
 * Drives the real window end to end through Panel. Each test opens a Ventana with its own
 * arguments against one of three targets: a free port with nothing listening, the shared test club
 * server, or a listener of its own. It then presses toolbar buttons, keys or page links and checks
 * the recorded navigation events, the page text, the log or the saved window file. Tests that
 * close the window themselves set v to null, so that Dispose does not close it a second time.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using GalvaLio;
using Xunit;

namespace Tests
{
    public class PanelTests : IDisposable
    {
        const string Universo = "https://clubes.example/panel/universo.php";
        const string Acceso = "https://clubes.example/acceso/?otro=1";
        Ventana v;

        public void Dispose()
        {
            // Cerrar waits for the window thread to report the close, so calling it on a window
            // that is already closed would fail the test.
            if (v != null) Panel.Cerrar(v);
        }

        [Fact]
        public void ModuloRecuperaSuTamanoYGuardaElZoomAlCerrar()
        {
            Directory.CreateDirectory(App.DirDatos);
            string archivo = Path.Combine(App.DirDatos, "ventana-finanzas.txt");
            // The fields are x, y, width, height, state and zoom, as the later assertions read
            // them back.
            File.WriteAllText(archivo, "100,50,900,600,normal,1.5");
            v = Panel.Abrir(Panel.SinServidor(), "--modulo", "finanzas");

            Assert.Equal("RalmeLio® Finanzas", Panel.En(v, () => v.Text));
            Assert.Contains(Panel.En(v, () => Panel.Barra(v).Items.Cast<ToolStripItem>().Select(i => i.Text).ToList()), t => t.EndsWith(" Finanzas"));
            Assert.Equal(new Rectangle(100, 50, 900, 600), Panel.En(v, () => v.Bounds));
            Assert.Equal(1.5, Panel.En(v, () => Panel.Web(v).ZoomFactor));

            // From 1.5, six presses must give exactly 2.0, and the twenty presses down must end at
            // 0.6.
            for (int i = 0; i < 6; i++) Panel.Boton(v, "A+");
            Assert.Equal(2.0, Panel.En(v, () => Panel.Web(v).ZoomFactor));
            for (int i = 0; i < 20; i++) Panel.Boton(v, "A−");
            Panel.Cerrar(v);
            v = null;
            // The zoom is written with a dot even though the window thread runs under es-AR, whose
            // decimal mark is a comma; a culture-dependent format would write "0,6" and also
            // misread the "1.5" above.
            Assert.Equal("100,50,900,600,normal,0.6", File.ReadAllText(archivo));
        }

        [Fact]
        public void PanelConArchivoDaniadoAbreAlOchentaPorCiento()
        {
            Directory.CreateDirectory(App.DirDatos);
            string archivo = Path.Combine(App.DirDatos, "ventana.txt");
            // The third field does not parse, so the whole file is expected to be ignored.
            File.WriteAllText(archivo, "10,20,treinta");
            v = Panel.Abrir(Panel.SinServidor());

            Assert.Equal("RalmeLio® Panel", Panel.En(v, () => v.Text));
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // This is the corner of a window covering 80% of the working area and centred in it.
            // For example, a 1920×1040 area at the origin gives (192, 104).
            var esquina = new Point(area.X + area.Width / 10, area.Y + area.Height / 10);
            Assert.Equal(esquina, Panel.En(v, () => v.Location));
            Panel.Cerrar(v);
            v = null;
            Assert.StartsWith(esquina.X + "," + esquina.Y + ",", File.ReadAllText(archivo));
            // The damaged file is replaced on close by the fallback position with normal state and
            // zoom 1.
            Assert.EndsWith(",normal,1", File.ReadAllText(archivo));
        }

        [Fact]
        public void SinServidorMuestraSinConexion()
        {
            // Nothing listens on that port, so the stub maps the refused connection to
            // CannotConnect, which the window must both show and log.
            v = Panel.Abrir(Panel.SinServidor());
            Panel.Esperar(() => Panel.Pagina(v).Contains("Sin conexión con RalmeLio"));
            Assert.Contains("no cargó: CannotConnect", File.ReadAllText(Path.Combine(App.DirDatos, "registro.log")));
        }

        [Fact]
        public void InicioConErrorDelServidorVuelveAlInicioUnaSolaVez()
        {
            string servidor = Panel.SinServidor();
            var escucha = new HttpListener();
            escucha.Prefixes.Add(servidor + "/");
            escucha.Start();
            new Thread(() =>
            {
                // Every request, including any retry, gets a 500.
                try { while (true) { HttpListenerContext c = escucha.GetContext(); c.Response.StatusCode = 500; c.Response.Close(); } }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            string registro = Path.Combine(App.DirDatos, "registro.log");
            // The log is shared by every test in this run, so only the lines added after this
            // point are counted.
            int antes = File.Exists(registro) ? File.ReadAllLines(registro).Length : 0;
            v = Panel.Abrir(servidor);
            // A fixed wait, not an event, so any further retries would have time to appear.
            // Exactly two error lines are expected, meaning one retry and no loop.
            Thread.Sleep(2000);
            escucha.Close();
            string[] errores = File.ReadAllLines(registro).Skip(antes).Where(l => l.Contains("error de navegación")).ToArray();
            Assert.Equal(2, errores.Length);
        }

        [Fact]
        public void ModuloSaltaUnaVezASuPaginaYMandaLaHuella()
        {
            v = Panel.Abrir(Panel.Club(), "--modulo", "finanzas");
            Panel.EnPagina(v, "https://clubes.example/panel/finanzas/");
            // The last toolbar item is expected to show the page title, which the test server
            // builds as "Club de prueba · " plus the path.
            Assert.Equal("Club de prueba · /panel/finanzas/", Panel.En(v, () => Panel.Barra(v).Items.Cast<ToolStripItem>().Last().Text));
            // The test server prints the User-Agent it received, so this checks that the window
            // sends the app token with the same hardware hash.
            Assert.Contains("GalvaLioApp/1.3 (hw:" + Huella.Calcular() + ")", Panel.Pagina(v));

            Panel.Boton(v, "🌌 Universo");
            // Two events means only the start and end of Universo, with no extra jump back to the
            // module page.
            Assert.Equal(2, Panel.Esperar(v, "fin " + Universo).Length);
            Panel.Boton(v, "⌂ Inicio");
            Panel.Esperar(v, "fin " + App.Inicio);
            // After a pause, the count must still be two, so the module page is not opened a
            // second time.
            Thread.Sleep(500);
            Assert.Equal(2, Panel.Esperar(v, "fin " + App.Inicio).Length);
        }

        [Fact]
        public void CambiarDePersonaPideOtraUnaSolaVez()
        {
            v = Panel.Abrir(Panel.Club());
            Panel.EnPagina(v, App.Inicio);
            Panel.Boton(v, "👤 Cambiar de persona");
            // The test server answers "?logout=1" with a redirect to /ops/salir.php. The expected
            // path cancels that page and ends at Inicio with "&otro=1".
            string[] pasos = Panel.Esperar(v, "fin " + App.Inicio + "&otro=1");
            Assert.Contains("inicio NewDocument https://clubes.example/ops/salir.php cancelada", pasos);

            Panel.Enlace(v, "/ops/salir.php");
            pasos = Panel.Esperar(v, "fin " + App.Inicio);
            // Opened directly, the exit page must be cancelled first and lead to the plain Inicio,
            // without asking for another person again.
            Assert.Equal("inicio NewDocument https://clubes.example/ops/salir.php cancelada", pasos[0]);
        }

        [Fact]
        public void AtrasAlAccesoVuelveAlInicioYRecargarVuelveACargar()
        {
            v = Panel.Abrir(Panel.Club());
            Panel.EnPagina(v, App.Inicio);
            // The same sequence runs twice: once with the toolbar button and once with Alt+Left
            // sent through ProcessCmdKey.
            foreach (Action atras in new Action[] { () => Panel.Boton(v, "← Atrás"), () => Panel.Tecla(v, Keys.Alt | Keys.Left) })
            {
                Panel.Enlace(v, "/acceso/?otro=1");
                Panel.Esperar(v, "fin " + Acceso);
                Panel.Boton(v, "🌌 Universo");
                Panel.Esperar(v, "fin " + Universo);
                atras();
                string[] pasos = Panel.Esperar(v, "fin " + App.Inicio);
                // Going back from Universo reaches the access page. That navigation must be
                // cancelled as BackOrForward, and the window must end at Inicio instead.
                Assert.Equal("inicio BackOrForward " + Acceso + " cancelada", pasos[0]);
            }

            Panel.Boton(v, "↻ Recargar");
            Assert.Equal("inicio Reload " + App.Inicio, Panel.Esperar(v, "fin " + App.Inicio)[0]);
            Panel.Tecla(v, Keys.F5);
            Assert.Equal("inicio Reload " + App.Inicio, Panel.Esperar(v, "fin " + App.Inicio)[0]);
        }

        [Fact]
        public void EnlacesDeFueraSeCancelanYVentanaNuevaAbreAdentro()
        {
            v = Panel.Abrir(Panel.Club());
            Panel.EnPagina(v, App.Inicio);
            // These links never complete a navigation, so the wait is on their own cancelled start
            // event.
            foreach (string enlace in new[] { "mailto:socios@correo.example", "whatsapp://send?text=hola", "tel:+5491100000000" })
            {
                Panel.Enlace(v, enlace);
                Panel.Esperar(v, "inicio NewDocument " + enlace + " cancelada");
            }
            // In the stub, a target="_blank" link raises NewWindowRequested. The window is
            // expected to load Universo in itself.
            Panel.Enlace(v, "Universo (ventana nueva)");
            Panel.Esperar(v, "fin " + Universo);
        }
    }
}
