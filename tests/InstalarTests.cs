using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Tests
{
    public class InstalarTests
    {
        [Fact]
        public void CopiaSusArchivosYSeCopiaComoDesinstalarHastaLosAccesos()
        {
            // Reading Panel.Local runs Panel's static constructor first, which points
            // LocalApplicationData at a new temporary folder, so the copy never reaches the real
            // profile.
            string destino = Path.Combine(Panel.Local, "Programs", "GalvaLio");
            Type instalar = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Instalar.exe")).GetType("CalnoTec.Instalar");
            var archivos = (string[])instalar.GetField("Archivos", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

            // Mono no activa WScript.Shell: la copia llega hasta los accesos directos
            Assert.Throws<TargetInvocationException>(() => instalar.GetMethod("Copiar", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            // The count fixes Archivos at seven names, so adding or removing one there also means
            // changing this number.
            Assert.Equal(7, archivos.Length);
            Assert.All(archivos, a => Assert.True(new FileInfo(Path.Combine(destino, a)).Length > 0, a));
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalvaLio.exe")), File.ReadAllBytes(Path.Combine(destino, "GalvaLio.exe")));
            // Desinstalar.exe is only checked for being there, not for its content.
            Assert.True(File.Exists(Path.Combine(destino, "Desinstalar.exe")));
        }
    }
}
