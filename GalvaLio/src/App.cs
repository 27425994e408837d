using System;
using System.IO;
using System.Windows.Forms;

namespace GalvaLio
{
    /// <summary>
    /// El arranque: un mismo GalvaLio.exe abre el panel o un módulo, según el acceso directo
    /// ("--modulo finanzas", "--modulo personal"; sin argumento, el panel).
    /// </summary>
    internal static class App
    {
        public static string Modulo = "";
        public static string ModNombre => Modulo == "" ? "Panel" : char.ToUpperInvariant(Modulo[0]) + Modulo.Substring(1);
        public static string Titulo => "RalmeLio® " + ModNombre;
        // la misma carpeta que borra el desinstalador como datos locales
        public static string DirDatos => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalmeLio", "Panel");
        // lleva una consulta porque Ventana le agrega "&otro=1"
        public const string Inicio = "https://clubes.example/panel/?app=1";
        public static string ModUrl => Modulo == "" ? "/panel/" : "/panel/" + Modulo + "/";

        [STAThread]
        public static void Main(string[] args)
        {
            Modulo = args.Length > 1 && args[0] == "--modulo" ? args[1] : "";
            Application.EnableVisualStyles();
            Application.Run(new Ventana());
        }

        /// <summary>El club o un host suyo.</summary>
        public static bool EsRalmeLio(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri u)
                && (u.Host == "clubes.example" || u.Host.EndsWith(".clubes.example"));
        }

        /// <summary>Una línea con fecha en el registro; nunca falla.</summary>
        public static void Anotar(string texto)
        {
            try
            {
                Directory.CreateDirectory(DirDatos);
                File.AppendAllText(Path.Combine(DirDatos, "registro.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + texto + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
