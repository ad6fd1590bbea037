using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Obtiene un identificador único de la máquina para el control de instalaciones por licencia.
    /// </summary>
    public static class MachineIdHelper
    {
        /// <summary>
        /// Obtiene el hash del identificador de la máquina (MachineGuid del registro o nombre del equipo).
        /// </summary>
        public static (string MachineId, string MachineName) GetMachineIdAndName()
        {
            var machineName = Environment.MachineName ?? "Unknown";
            var rawId = GetRawMachineIdentifier();
            // Only the SHA-256 of the raw identifier is returned as the id, always 64 lowercase
            // hex characters. The machine name is returned separately as plain text.
            var hash = ComputeSha256Hash(rawId);
            return (hash, machineName);
        }

        private static string GetRawMachineIdentifier()
        {
            // 1) Windows: MachineGuid del registro (estable por equipo)
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                {
                    // MachineGuid is combined with the computer name, so renaming the computer
                    // changes the resulting id and it counts as a new installation.
                    if (key?.GetValue("MachineGuid") is string guid && !string.IsNullOrEmpty(guid))
                        return guid.Trim() + "|" + (Environment.MachineName ?? "");
                }
            }
            catch
            {
                // Ignorar: usar el nombre de la máquina
            }

            // 2) Fallback: nombre de la máquina o GUID generado
            return Environment.MachineName ?? Guid.NewGuid().ToString("N");
        }

        private static string ComputeSha256Hash(string input)
        {
            // An empty input is replaced by a random GUID, so in that case the id differs on every
            // call.
            if (string.IsNullOrEmpty(input))
                input = Guid.NewGuid().ToString("N");

            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
