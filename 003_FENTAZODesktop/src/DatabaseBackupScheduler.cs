using System;
using System.Data.SQLite;
using System.IO;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Backup automático al cierre de la sesión, controlado por el administrador:
    /// cada N cierres, conservando los últimos N backups.
    ///
    /// Los ajustes y el contador de cierres se guardan como ajustes de la aplicación
    /// en el Control Plane.
    /// </summary>
    public static class DatabaseBackupScheduler
    {
        public const string SettingInterval = "BackupOnCloseInterval";
        public const string SettingRetention = "BackupOnCloseRetention";
        public const string SettingCloseCount = "BackupOnCloseCount";

        public const int DefaultInterval = 3;
        public const int DefaultRetention = 5;

        public static int GetInterval(ControlPlane controlPlane)
        {
            // A null control plane or a non-numeric value falls back to the default.
            return NormalizeInterval(ParseInt(controlPlane?.GetAppSetting(SettingInterval, DefaultInterval.ToString()), DefaultInterval));
        }

        public static int GetRetention(ControlPlane controlPlane)
        {
            return NormalizeRetention(ParseInt(controlPlane?.GetAppSetting(SettingRetention, DefaultRetention.ToString()), DefaultRetention));
        }

        public static int GetCloseCount(ControlPlane controlPlane)
        {
            // A negative or unreadable stored count is read as 0.
            return Math.Max(0, ParseInt(controlPlane?.GetAppSetting(SettingCloseCount, "0"), 0));
        }

        /// <summary>
        /// Guarda los ajustes de backup al cierre (solo administradores).
        /// </summary>
        public static void SaveSettings(ControlPlane controlPlane, int interval, int retention)
        {
            // Unlike the getters, saving requires a control plane.
            if (controlPlane == null) throw new ArgumentNullException(nameof(controlPlane));
            controlPlane.SetAppSetting(SettingInterval, NormalizeInterval(interval).ToString());
            controlPlane.SetAppSetting(SettingRetention, NormalizeRetention(retention).ToString());
        }

        /// <summary>
        /// Se llama al cerrar la aplicación. Incrementa el contador de cierres y, al
        /// llegar al intervalo configurado, reinicia el contador y genera el backup.
        /// Nunca lanza excepciones: un fallo de backup no debe impedir el cierre.
        /// </summary>
        public static void OnApplicationClosing(Func<string> getCurrentDatabasePath)
        {
            try
            {
                // Created inside the try so that a failure to open the settings store is also
                // logged and never blocks the close.
                var controlPlane = new ControlPlane();
                int interval = GetInterval(controlPlane);
                int retention = GetRetention(controlPlane);
                int count = GetCloseCount(controlPlane) + 1;

                // With an interval of 1 the count is always 1 here, so every close copies. Closes
                // below the interval only store the new count. If the interval is lowered, a
                // higher stored count copies on the next close.
                if (count < interval)
                {
                    controlPlane.SetAppSetting(SettingCloseCount, count.ToString());
                    FileLogger.Info($"Backup al cierre: cierre {count}/{interval}; aún no toca copiar.");
                    return;
                }

                // The counter is reset before the copy is tried. A missing database or a failed
                // copy still restarts the cycle instead of retrying on every close.
                controlPlane.SetAppSetting(SettingCloseCount, "0");

                // En el cierre no siempre hay una empresa abierta (p. ej. se cierra desde
                // la pantalla de acceso): en ese caso no hay BD que respaldar.
                string dbPath = null;
                // An exception from the delegate is treated the same as having no open database.
                try { dbPath = getCurrentDatabasePath?.Invoke(); }
                catch (Exception ex) { FileLogger.Warning("Backup al cierre: no se pudo obtener la ruta de la BD: " + ex.Message); }
                if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
                {
                    FileLogger.Info("Backup al cierre: no hay empresa/BD abierta; se omite la copia.");
                    return;
                }

                string path = DatabaseInitializer.CreateOnCloseBackup(dbPath, retention);
                if (!string.IsNullOrEmpty(path))
                    FileLogger.Info($"Backup al cierre creado ({interval} cierres, retención {retention}): {path}");
            }
            catch (Exception ex)
            {
                FileLogger.Error("Backup al cierre falló", ex);
            }
        }

        /// <summary>1, 3 o 10 cierres; cualquier otro valor cae al predeterminado.</summary>
        public static int NormalizeInterval(int interval)
        {
            return interval == 1 || interval == 3 || interval == 10 ? interval : DefaultInterval;
        }

        public static int NormalizeRetention(int retention)
        {
            // Clamps to 1..10, for example 0 becomes 1 and 25 becomes 10.
            return retention < 1 ? 1 : (retention > 10 ? 10 : retention);
        }

        private static int ParseInt(string value, int fallback)
        {
            return int.TryParse(value, out int parsed) ? parsed : fallback;
        }
    }
}
