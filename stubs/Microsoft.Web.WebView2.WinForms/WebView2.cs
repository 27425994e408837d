// Stand-in del runtime de WebView2 (el motor de Edge, que fuera de Windows no está): no es el
// paquete de Microsoft. El control pinta el texto de la página y sus enlaces, que se pueden tocar.
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        // el LinkLabel de Mono falla con el mouse encima si no tiene texto
        private readonly LinkLabel pagina = new LinkLabel { Dock = DockStyle.Fill, UseMnemonic = false, Text = " " };
        private double zoom = 1.0;

        public WebView2()
        {
            Controls.Add(pagina);
            // LinkData: { href, "" si es target="_blank" o null }
            pagina.LinkClicked += (s, e) =>
            {
                var a = (string[])e.Link.LinkData;
                CoreWebView2.Abrir(a[0], a[1] != null);
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; Pintar(); }
        }

        public double ZoomFactor
        {
            get { return zoom; }
            set { zoom = value; Pintar(); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.Cambio += (s, e) => Pintar();
            }
            return Task.CompletedTask;
        }

        private void Pintar()
        {
            bool oscuro = BackColor.GetBrightness() < 0.5f;
            pagina.ForeColor = oscuro ? Color.Gainsboro : Color.Black;
            pagina.LinkColor = oscuro ? Color.SkyBlue : Color.Blue;
            pagina.Font = new Font(Font.FontFamily, (float)(11 * zoom));

            // el texto sin etiquetas, scripts ni estilos; cada <a href> marca su tramo
            string html = Regex.Replace(CoreWebView2?.Html ?? "", @"<(script|style|head|title)\b.*?</\1\s*>", "",
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
            var texto = new StringBuilder();
            var enlaces = new List<LinkLabel.Link>();
            string[] abierto = null;
            int desde = 0;
            foreach (Match m in Regex.Matches(html, @"<(/?)(\w+)([^>]*)>|<[^>]*>|[^<]+"))
            {
                string tag = m.Groups[2].Value.ToLowerInvariant();
                if (m.Value[0] != '<')
                {
                    // el LinkLabel de Mono corre las letras después de un par sustituto (un emoji)
                    string parte = Regex.Replace(WebUtility.HtmlDecode(m.Value), @"\s+", " ");
                    texto.Append(Regex.Replace(parte, @"[\uD800-\uDBFF][\uDC00-\uDFFF]", "\uFFFD"));
                }
                else if (tag == "a" && m.Groups[1].Value == "")
                {
                    abierto = new[] { Atributo(m, "href"), Atributo(m, "target") == "_blank" ? "" : null };
                    desde = texto.Length;
                }
                else if (tag == "a" && abierto != null)
                {
                    if (texto.Length > desde && abierto[0] != null) enlaces.Add(new LinkLabel.Link(desde, texto.Length - desde, abierto));
                    abierto = null;
                }
                else if (Regex.IsMatch(tag, "^(br|p|div|h[1-6]|li|tr)$"))
                    texto.Append('\n');
            }
            pagina.Text = texto.Append(' ').ToString();
            pagina.Links.Clear();
            foreach (LinkLabel.Link l in enlaces) pagina.Links.Add(l);
        }

        private static string Atributo(Match etiqueta, string nombre)
        {
            Match m = Regex.Match(etiqueta.Groups[3].Value, @"\b" + nombre + @"\s*=\s*[""']?([^""'\s>]*)", RegexOptions.IgnoreCase);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }
    }
}
