using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GalvaLio;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Abre la ventana como la arranca App.Main y anota lo que pasa en su web: "inicio Tipo url
    /// [cancelada]" y "fin url [estado]". Todas las ventanas corren en un mismo hilo (con coma
    /// decimal): el contexto de sincronización de WinForms en Mono queda atado al primero.
    /// </summary>
    static class Panel
    {
        static string club;
        static Ventana abierta;
        static readonly List<string> eventos = new List<string>();
        static readonly BlockingCollection<string[]> pedidos = new BlockingCollection<string[]>();
        static readonly AutoResetEvent cerrada = new AutoResetEvent(false);

        static Panel()
        {
            // LocalApplicationData bajo Mono: nunca la carpeta real
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "galvalio-" + Guid.NewGuid().ToString("N")));
            var hilo = new Thread(() =>
            {
                Application.Idle += Enganchar;
                foreach (string[] args in pedidos.GetConsumingEnumerable())
                {
                    App.Main(args);
                    cerrada.Set();
                }
            }) { IsBackground = true, CurrentCulture = new CultureInfo("es-AR") };
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
        }

        // se engancha apenas existe la web, antes de que termine la primera página
        static void Enganchar(object s, EventArgs e)
        {
            Ventana v = Application.OpenForms.OfType<Ventana>().FirstOrDefault();
            var w = v == null || v == abierta ? null : Web(v).CoreWebView2;
            if (w == null) return;
            w.NavigationStarting += (s2, e2) => eventos.Add("inicio " + e2.NavigationKind + " " + e2.Uri + (e2.Cancel ? " cancelada" : ""));
            w.NavigationCompleted += (s2, e2) => eventos.Add("fin " + w.Source + (e2.IsSuccess ? "" : " " + e2.WebErrorStatus));
            abierta = v;
        }

        /// <summary>LocalApplicationData, la temporal de las pruebas.</summary>
        public static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>El servidor de prueba del club, uno para todas las pruebas.</summary>
        public static string Club()
        {
            if (club != null) return club;
            int puerto = PuertoLibre();
            new Thread(() => Clubes.Servidor.Main(new[] { puerto.ToString() })) { IsBackground = true }.Start();
            club = "http://127.0.0.1:" + puerto;
            Esperar(() => { try { new TcpClient("127.0.0.1", puerto).Close(); return true; } catch (SocketException) { return false; } });
            return club;
        }

        public static string SinServidor() => "http://127.0.0.1:" + PuertoLibre();

        static int PuertoLibre()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return puerto;
        }

        public static Ventana Abrir(string servidor, params string[] args)
        {
            Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_HOSTS", "clubes.example=" + servidor);
            abierta = null;
            eventos.Clear();
            pedidos.Add(args);
            Esperar(() => abierta != null);
            return abierta;
        }

        public static void Cerrar(Ventana v)
        {
            v.Invoke(new Action(v.Close));
            Assert.True(cerrada.WaitOne(10000));
        }

        public static T En<T>(Control c, Func<T> f) => (T)c.Invoke(f);

        public static void Esperar(Func<bool> listo)
        {
            for (int i = 0; !listo(); i++)
            {
                if (i > 300) throw new TimeoutException();
                Thread.Sleep(50);
            }
        }

        /// <summary>Espera a que lo último que pasó sea eso, y devuelve todo lo que pasó.</summary>
        public static string[] Esperar(Ventana v, string ultimo)
        {
            try { Esperar(() => En(v, () => eventos.LastOrDefault() == ultimo)); }
            catch (TimeoutException) { throw new TimeoutException(ultimo + " no llegó: " + string.Join(" | ", En(v, () => eventos.ToArray()))); }
            return En(v, () => eventos.ToArray());
        }

        /// <summary>Espera a que la web muestre esa dirección (la primera página puede llegar antes de enganchar).</summary>
        public static void EnPagina(Ventana v, string url) => Esperar(() => En(v, () => Web(v).CoreWebView2.Source == url));

        /// <summary>Hace algo en el hilo de la ventana, desde cero en lo que pasa.</summary>
        public static void Hacer(Ventana v, Action accion)
        {
            En(v, () => { eventos.Clear(); accion(); return true; });
        }

        public static WebView2 Web(Ventana v) => v.Controls.OfType<WebView2>().Single();

        public static ToolStrip Barra(Ventana v) => v.Controls.OfType<ToolStrip>().Single();

        public static void Boton(Ventana v, string texto) => Hacer(v, () => Barra(v).Items.Cast<ToolStripItem>().Single(i => i.Text == texto).PerformClick());

        public static void Tecla(Ventana v, Keys tecla) => Hacer(v, () =>
        {
            var msg = new Message();
            typeof(Ventana).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(v, new object[] { msg, tecla });
        });

        /// <summary>El texto de la página que muestra la web.</summary>
        public static string Pagina(Ventana v) => En(v, () => Web(v).Controls[0].Text);

        /// <summary>Un clic en el enlace de la página que tiene ese texto.</summary>
        public static void Enlace(Ventana v, string texto) => Hacer(v, () =>
        {
            var l = (LinkLabel)Web(v).Controls[0];
            LinkLabel.Link enlace = l.Links.Cast<LinkLabel.Link>().First(k => l.Text.Substring(k.Start, k.Length) == texto);
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(l, new object[] { new LinkLabelLinkClickedEventArgs(enlace) });
        });
    }
}
