// Stand-in del servidor del club (clubes.example, el servicio web del panel), que acá no está:
// responde cada pedido con una página de prueba. No hace entrar a nadie: el ingreso no se rehace.
// Uso: Clubes.exe [puerto], en http://127.0.0.1:<puerto>/ (8077 si no se da).
using System;
using System.Net;
using System.Text;

namespace Clubes
{
    public static class Servidor
    {
        public static void Main(string[] args)
        {
            var escucha = new HttpListener();
            escucha.Prefixes.Add("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8077") + "/");
            escucha.Start();
            Console.WriteLine("Club de prueba en " + string.Join(" ", escucha.Prefixes));
            while (true)
            {
                HttpListenerContext c = escucha.GetContext();
                string ruta = c.Request.Url.PathAndQuery;
                Console.WriteLine(c.Request.HttpMethod + " " + ruta);
                if (c.Request.QueryString["logout"] == "1")
                {
                    c.Response.StatusCode = 302;
                    c.Response.AddHeader("Location", "/ops/salir.php");
                    c.Response.Close();
                    continue;
                }
                var html = new StringBuilder("<html><head><title>Club de prueba · " + WebUtility.HtmlEncode(ruta) + "</title></head><body>");
                html.Append("<h1>Club de prueba</h1><p>User-Agent: " + WebUtility.HtmlEncode(c.Request.UserAgent) + "</p><ul>");
                foreach (string enlace in new[] { "/panel/", "/panel/universo.php", "/panel/finanzas/", "/panel/personal/",
                    "/acceso/?otro=1", "/ops/salir.php", "mailto:socios@correo.example", "whatsapp://send?text=hola", "tel:+5491100000000" })
                    html.Append("<li><a href=\"" + enlace + "\">" + enlace + "</a></li>");
                html.Append("<li><a href=\"/panel/universo.php\" target=\"_blank\">Universo (ventana nueva)</a></li></ul></body></html>");
                byte[] datos = Encoding.UTF8.GetBytes(html.ToString());
                c.Response.ContentType = "text/html; charset=utf-8";
                c.Response.OutputStream.Write(datos, 0, datos.Length);
                c.Response.Close();
            }
        }
    }
}
