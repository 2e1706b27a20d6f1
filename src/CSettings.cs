/*
 * Holds process-wide settings that are read once from the local machine registry when the
 * singleton is created.
 */
using System;
using Microsoft.Win32;

namespace Cyleno.Backup.PSDirectLib
{
    class CSettings
    {
        private static CSettings _settings = new CSettings();

        public static CSettings Instance
        {
            get
            {
                return _settings;
            }
        }

        public Boolean EnableLogging { get; private set; }        

        public int ConnectionTimeoutSec { get; private set; }

        /// <summary>
        /// Defaults apply when the key or a value is absent. Any read or conversion error is
        /// swallowed and keeps whatever was read so far, e.g. logging already enabled from the
        /// registry but the timeout still at 300.
        /// </summary>
        private CSettings()
        {
            EnableLogging = false;           
            ConnectionTimeoutSec = 300;
                       
            try
            {
                using (RegistryKey settingsKey = Registry.LocalMachine.OpenSubKey("Software\\Cyleno\\Cyleno Backup and Replication"))
                {
                    if (settingsKey != null)
                    {
                        EnableLogging = Convert.ToBoolean(settingsKey.GetValue("EnablePsDirectLog", EnableLogging));                        
                        ConnectionTimeoutSec = Convert.ToInt32(settingsKey.GetValue("ConnectionTimeoutSec", ConnectionTimeoutSec));
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
