// Stand-in del runtime de WebView2 (el motor de Edge, que fuera de Windows no está): no es el
// paquete de Microsoft. Pide las páginas con HttpClient y no corre scripts. Solo lo que usa
// Ventana.cs, con los nombres del paquete real.
// WEBVIEW2_STANDIN_HOSTS="clubes.example=http://127.0.0.1:8077" manda los pedidos de ese host a
// esa dirección (varios pares separados por ';'); Source y los eventos siguen con la URL https.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus
    {
        Unknown, Timeout, ServerUnreachable, ConnectionAborted, ConnectionReset, Disconnected,
        CannotConnect, HostNameNotResolved, OperationCanceled
    }

    public enum CoreWebView2NavigationKind { Reload, BackOrForward, NewDocument }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // The browser folder and options are ignored and no browser process starts; only the
            // user data folder is created, whereas WebView2 uses all three arguments.
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// This is a fixed string, whereas WebView2 starts with the user agent of the Edge runtime
        /// it loads.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2-standin";
        /// <summary>
        /// These flags all start false and change nothing in this stub; in WebView2, dev tools, the
        /// status bar and general autofill are on by default, and each flag changes the browser.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2NavigationKind NavigationKind { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        static readonly HttpClient cliente = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        private readonly Stack<string> atras = new Stack<string>();
        private int vuelta; // cada navegación nueva deja sin efecto la que estaba en curso

        internal CoreWebView2() { }

        /// <summary>La página que se muestra; Cambio avisa al control que la pinte.</summary>
        internal string Html = "";
        internal event EventHandler Cambio;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public bool CanGoBack => atras.Count > 0;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> DocumentTitleChanged;

        public void Navigate(string uri) => Cargar(uri, CoreWebView2NavigationKind.NewDocument);
        public void Reload() => Cargar(Source, CoreWebView2NavigationKind.Reload);
        public void GoBack() { if (CanGoBack) Cargar(atras.Pop(), CoreWebView2NavigationKind.BackOrForward); }
        public void NavigateToString(string htmlContent) => Mostrar(htmlContent);
        // no hay motor de scripts: la respuesta es la de un script que no da ningún valor
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        /// <summary>Un clic en un enlace de la página, resuelto contra Source.</summary>
        internal void Abrir(string href, bool ventanaNueva)
        {
            string uri = Uri.IsWellFormedUriString(href, UriKind.Absolute) ? href : new Uri(new Uri(Source), href).AbsoluteUri;
            if (ventanaNueva) NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });
            else Navigate(uri);
        }

        // Corre en el hilo de la ventana: cada await vuelve a él, y los eventos también.
        private async void Cargar(string uri, CoreWebView2NavigationKind tipo)
        {
            int esta = ++vuelta;
            var fin = new CoreWebView2NavigationCompletedEventArgs();
            try
            {
                while (true)
                {
                    var inicio = new CoreWebView2NavigationStartingEventArgs { Uri = uri, NavigationKind = tipo };
                    NavigationStarting?.Invoke(this, inicio);
                    if (inicio.Cancel) return;
                    var pedido = new HttpRequestMessage(HttpMethod.Get, Destino(new Uri(uri)));
                    pedido.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                    HttpResponseMessage r = await cliente.SendAsync(pedido);
                    if (esta != vuelta) return;
                    if ((int)r.StatusCode / 100 == 3 && r.Headers.Location != null)
                    {
                        // la redirección se sigue acá, para avisar de ella como el real
                        uri = new Uri(new Uri(uri), r.Headers.Location).AbsoluteUri;
                        continue;
                    }
                    string html = await r.Content.ReadAsStringAsync();
                    if (esta != vuelta) return;
                    fin.IsSuccess = r.IsSuccessStatusCode;
                    Pasar(uri, tipo);
                    Mostrar(html);
                    break;
                }
            }
            catch (Exception ex)
            {
                if (esta != vuelta) return;
                fin.WebErrorStatus = Estado(ex);
                Pasar(uri, tipo);
            }
            NavigationCompleted?.Invoke(this, fin);
        }

        private void Pasar(string uri, CoreWebView2NavigationKind tipo)
        {
            if (tipo == CoreWebView2NavigationKind.NewDocument && Source != "about:blank") atras.Push(Source);
            Source = uri;
        }

        private void Mostrar(string html)
        {
            Html = html;
            Cambio?.Invoke(this, EventArgs.Empty);
            Match t = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            string titulo = WebUtility.HtmlDecode(t.Groups[1].Value).Trim();
            if (titulo == DocumentTitle) return;
            DocumentTitle = titulo;
            DocumentTitleChanged?.Invoke(this, null);
        }

        private static Uri Destino(Uri u)
        {
            foreach (string par in (Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_HOSTS") ?? "").Split(';'))
            {
                string[] p = par.Split(new[] { '=' }, 2);
                if (p.Length == 2 && string.Equals(p[0].Trim(), u.Host, StringComparison.OrdinalIgnoreCase))
                    return new Uri(new Uri(p[1].Trim()), u.PathAndQuery);
            }
            return u;
        }

        // La causa más adentro es la más precisa.
        private static CoreWebView2WebErrorStatus Estado(Exception ex)
        {
            var estado = CoreWebView2WebErrorStatus.Unknown;
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is TaskCanceledException) estado = CoreWebView2WebErrorStatus.Timeout;
                if (e is WebException w && w.Status == WebExceptionStatus.NameResolutionFailure) estado = CoreWebView2WebErrorStatus.HostNameNotResolved;
                if (e is WebException c && c.Status == WebExceptionStatus.ConnectFailure) estado = CoreWebView2WebErrorStatus.CannotConnect;
                if (e is WebException t && t.Status == WebExceptionStatus.Timeout) estado = CoreWebView2WebErrorStatus.Timeout;
                if (!(e is SocketException s)) continue;
                if (s.SocketErrorCode == SocketError.HostNotFound || s.SocketErrorCode == SocketError.NoData || s.SocketErrorCode == SocketError.TryAgain)
                    estado = CoreWebView2WebErrorStatus.HostNameNotResolved;
                if (s.SocketErrorCode == SocketError.ConnectionRefused) estado = CoreWebView2WebErrorStatus.CannotConnect;
                if (s.SocketErrorCode == SocketError.TimedOut) estado = CoreWebView2WebErrorStatus.Timeout;
                if (s.SocketErrorCode == SocketError.ConnectionReset) estado = CoreWebView2WebErrorStatus.ConnectionReset;
            }
            return estado;
        }
    }
}
