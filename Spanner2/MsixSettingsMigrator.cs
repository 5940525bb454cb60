using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Spanner2
{
    public static class MsixSettingsMigrator
    {
        /// <summary>
        /// Executes before Settings initialization to bridge the MSI user.config 
        /// to the MSIX LocalAppData directory if no MSIX settings exist yet.
        /// </summary>
        public static void BridgeMsiToMsix()
        {
            try
            {
                // 1. Resolve the target path MSIX looks for
                string msixSettingsPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
                // Existing settings are never overwritten, so the copy happens only while the
                // target file is absent.
                if (File.Exists(msixSettingsPath))
                    return; // MSIX settings already exist (Not a fresh install), abort.

                // 2. Locate the MSI source directory directly (No Registry Lookups needed)
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string spannerAppDataFolder = Path.Combine(localAppData, "Spanner");

                if (!Directory.Exists(spannerAppDataFolder))
                    return; // No prior MSI footprint found.

                // 3. Find the most recently written user.config locally
                FileInfo? highestVersionConfig = new DirectoryInfo(spannerAppDataFolder)
                    .GetFiles("user.config", SearchOption.AllDirectories)
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault();

                // 4. If valid, copy it across into the new container environment
                if (highestVersionConfig != null)
                {
                    // On a first run the target folder may not exist yet, and File.Copy does not
                    // create it.
                    Directory.CreateDirectory(Path.GetDirectoryName(msixSettingsPath)!);
                    File.Copy(highestVersionConfig.FullName, msixSettingsPath, overwrite: true);

                    // Force a programmatic reload of the settings context in memory
                    Spanner2.Properties.Settings.Default.Reload();
                }
            }
            catch (Exception) { } // Silent failure: If bridging fails, just load default new settings.
        }
    }
}
