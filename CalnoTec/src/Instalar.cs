using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CalnoTec
{
    // instalar (y reinstalar):
    static class Instalar {
        const string Nombre = "RalmeLio® Panel";
        const string Id = "GalvaLio";
        const string Exe = "GalvaLio.exe";
        const string CarpetaDatos = "Panel";
        // Esta guardado dentro de nosotros como recurso en vez de leerlo del disco: asi
        // el instalador sigue siendo un solo archivo para copiar entero.
        static readonly string[] Archivos = { Exe, "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "WebView2-LICENCIA.txt", "finanzas.ico", "personal.ico" };
        // Los tres modulos van en la misma carpeta (mismos dlls)
        // y se distinguen por el argumento y el icono del acceso directo.
        static readonly string[][] Modulos = {
            new[] { CarpetaDatos, "", "" },
            new[] { "Finanzas", "--modulo finanzas", "finanzas.ico" },
            new[] { "Personal", "--modulo personal", "personal.ico" }
        };

        static string Local { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
        static string Destino { get { return Path.Combine(Local, "Programs", Id); } }
        static string ClaveDesinstalar { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GalvaLio"; } }
        // Cada modulo crea "RalmeLio <Modulo>" en cada carpeta: los tres quedan en el escritorio y en Inicio.
        static string Acceso(string carpetaEspecial, string modulo) { return Path.Combine(carpetaEspecial, Nombre.Replace("®", "").Replace(CarpetaDatos, modulo) + ".lnk"); }
        /// <summary>
        /// Must produce the same six paths Copiar creates: each module on the desktop and in
        /// Inicio. Otherwise uninstall leaves shortcuts behind.
        /// </summary>
        static string[] Accesos {
            get {
                var rutas = new List<string>();
                foreach (var m in Modulos) {
                    rutas.Add(Acceso(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), m[0]));
                    rutas.Add(Acceso(Environment.GetFolderPath(Environment.SpecialFolder.Programs), m[0]));
                }
                return rutas.ToArray();
            }
        }

        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            try {
                // Uninstall is checked first so it never goes through the open-process check or
                // the copy.
                if (args.Length > 0 && args[0] == "/desinstalar") { Desinstalar(args.Length > 1); return; }
                var silencioso = args.Length > 0 && args[0] == "/s";
                // Con Finanzas o Personal abiertas (son el mismo archivo, solo el argumento cambia) no se puede sobrescribir el .exe.
                if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe)).Length > 0) {
                    MessageBox.Show("RalmeLio® Panel está abierta (o Finanzas o Personal). Cerrá todas las ventanas y volvé a abrir el instalador.", Nombre);
                    return;
                }
                Copiar();
                if (!silencioso)
                    MessageBox.Show("Listo: RalmeLio® Panel quedó instalada: en el escritorio y en Inicio están «GalvaLio», «RalmeLio Finanzas» y «RalmeLio Personal», cada una en su ventana.\n\nLa primera vez en esta PC entrás con tu DNI y un código por WhatsApp. Si marcás «Esta PC es de confianza», después alcanza con el DNI.", Nombre);
                // Opens the panel even in silent mode.
                Process.Start(Path.Combine(Destino, Exe));
            } catch (Exception ex) { MessageBox.Show("No se pudo completar.\n\n" + ex.Message, Nombre); }
        }

        // ------------------------------------------------------------ instalar / reinstalar

        static void Copiar() {
            Directory.CreateDirectory(Destino);
            var asm = Assembly.GetExecutingAssembly();
            // Each name must match a resource name exactly. A missing resource gives a null
            // stream, and the error ends up in Main's message.
            foreach (var archivo in Archivos)
                using (var recurso = asm.GetManifestResourceStream(archivo))
                using (var salida = File.Create(Path.Combine(Destino, archivo)))
                    recurso.CopyTo(salida);

            // Una sola copia de Desinstalar: es este mismo .exe; si corremos
            // justo desde la que esta en la carpeta, no hace falta copiarnos a nosotros mismos.
            var desinstalador = Path.Combine(Destino, "Desinstalar.exe");
            // Compared without case because Windows paths are case-insensitive. Copying onto the
            // running file itself would fail.
            if (!string.Equals(desinstalador, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                File.Copy(Application.ExecutablePath, desinstalador, true);

            // Acceso directo por modulo y carpeta, creado con WScript.Shell.
            var ejecutable = Path.Combine(Destino, Exe);
            foreach (var m in Modulos)
                foreach (var carpeta in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) }) {
                    // Example: "RalmeLio® Panel" without ® and with "Panel" replaced by "Finanzas"
                    // gives "RalmeLio Finanzas.lnk". The panel module keeps "RalmeLio Panel.lnk".
                    var acceso = Acceso(carpeta, m[0]);
                    Directory.CreateDirectory(Path.GetDirectoryName(acceso));
                    var tipo = Type.GetTypeFromProgID("WScript.Shell");
                    var shell = Activator.CreateInstance(tipo);
                    var lnk = tipo.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { acceso });
                    var lnkTipo = lnk.GetType();
                    lnkTipo.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { ejecutable });
                    // The panel module has no argument or icon of its own, so its shortcut uses
                    // the exe's icon.
                    if (m[1] != "") lnkTipo.InvokeMember("Arguments", BindingFlags.SetProperty, null, lnk, new object[] { m[1] });
                    // ",0" selects the first icon in the .ico file.
                    if (m[2] != "") lnkTipo.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { Path.Combine(Destino, m[2]) + ",0" });
                    lnkTipo.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { Destino });
                    lnkTipo.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { m[0] == CarpetaDatos ? "El panel de tu club" : "RalmeLio® " + m[0] + " de tu club" });
                    lnkTipo.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
                }

            // Agregar o quitar programas: el desinstalador es esta misma copia.
            using (var clave = Registry.CurrentUser.CreateSubKey(ClaveDesinstalar)) {
                clave.SetValue("DisplayName", Nombre);
                clave.SetValue("DisplayVersion", "1.3");
                clave.SetValue("Publisher", "RalmeLio®");
                clave.SetValue("DisplayIcon", ejecutable);
                clave.SetValue("InstallLocation", Destino);
                // Quotes are needed because the user's profile path can contain spaces.
                clave.SetValue("UninstallString", "\"" + desinstalador + "\" /desinstalar");
                clave.SetValue("NoModify", 1, RegistryValueKind.DWord);
                clave.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        // ------------------------------------------------------------ desinstalar

        static void Desinstalar(bool desdeTemp) {
            if (!desdeTemp) {
                if (MessageBox.Show("¿Desinstalar RalmeLio® Panel?", Nombre, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe)).Length > 0) { MessageBox.Show("Está abierta. Cerrala y repetí.", Nombre); return; }
                var copiaTemp = Path.Combine(Path.GetTempPath(), "GalvaLio-desinstalar-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Application.ExecutablePath, copiaTemp);
                // This copy runs from the temp folder, not from Destino, so it can delete the
                // whole folder, including Desinstalar.exe. Any second argument counts as "desde
                // temp"; only the count is checked.
                Process.Start(copiaTemp, "/desinstalar /desde-temp");
                return;
            }
            // Gives the first process, which ran from Destino, time to exit and release
            // Desinstalar.exe before the folder is deleted.
            Thread.Sleep(1500);
            if (Directory.Exists(Destino)) Directory.Delete(Destino, true);
            var datos = Path.Combine(Local, "RalmeLio", CarpetaDatos);
            // Failure to delete local data is ignored. A failure on Destino or the shortcuts goes
            // up to Main's catch and stops the rest.
            if (Directory.Exists(datos)) { try { Directory.Delete(datos, true); } catch (Exception) { } }
            foreach (var acceso in Accesos) if (File.Exists(acceso)) File.Delete(acceso);
            // With false, a missing key does not throw, so uninstalling twice does not fail here.
            Registry.CurrentUser.DeleteSubKeyTree(ClaveDesinstalar, false);
            MessageBox.Show("Desinstalada.", Nombre);
        }
    }
}
