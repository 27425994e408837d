using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace GalvaLio
{
    /// <summary>
    /// La identidad del dispositivo: SHA-256, en hex, de lo que identifica el hardware de esta PC
    /// (nombre, procesadores y las MAC ordenadas, sin la de loopback). Lo que no se puede leer queda afuera.
    /// </summary>
    internal static class Huella
    {
        public static string Calcular()
        {
            var partes = new List<string>();
            try { partes.Add(Environment.MachineName); } catch (Exception) { }
            try { partes.Add(Environment.ProcessorCount.ToString()); } catch (Exception) { }
            try
            {
                partes.AddRange(NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .Where(m => m != "")
                    .OrderBy(m => m, StringComparer.Ordinal));
            }
            catch (Exception) { }
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", partes))).Select(b => b.ToString("x2")));
        }
    }
}
