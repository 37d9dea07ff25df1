/*
 * Holds the process-wide user, system and license setting lists and writes each one back to its
 * JSON file. Each list has its own updated flag and reader-writer lock. A save takes that list's
 * write lock and writes only when the flag is set and the list is loaded. File names and
 * serializer options come from PcdmisSettingsManager, and subclasses fill the lists.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PcdmisSettings
{
    public class PcdmisSettingsBase
    {
        /// <summary>
        /// A caller sets a flag to true to mark its list for saving; the save clears it and sets it
        /// again if the write throws.
        /// </summary>
        protected static bool userSettingsUpdated = false;
        protected static bool systemSettingsUpdated = false;
        protected static bool licenseSettingsUpdated = false;

        /// <summary>
        /// Static, so every instance shares one cached copy of each list; null means not loaded
        /// yet.
        /// </summary>
        protected static List<Setting> userSettingsList;
        protected static List<Setting> systemSettingsList;
        protected static List<Setting> defaultSettingsList;
        protected static List<Setting> licenseSettingsList;
        static ReaderWriterLockSlim userSettingslock_ = new ReaderWriterLockSlim();
        static ReaderWriterLockSlim systemSettingslock_ = new ReaderWriterLockSlim();
        static ReaderWriterLockSlim licenseSettingslock_ = new ReaderWriterLockSlim();

        /// <summary>
        /// Rebuilds the shared serializer options each time any instance is created.
        /// </summary>
        protected PcdmisSettingsBase()
        {
            PcdmisSettingsManager.SetJsonSettings();
        }

        /// <summary>
        /// Starts the three saves as separate tasks and returns without waiting; each save catches
        /// its own failure, so none reaches the caller.
        /// </summary>
        public static void SaveUpdatedSettingsAsync()
        {
            System.Threading.Tasks.Task.Factory.StartNew(() => SaveUserSettingsFile());
            System.Threading.Tasks.Task.Factory.StartNew(() => SaveSystemSettingsFile());
            System.Threading.Tasks.Task.Factory.StartNew(() => SaveLicenseFile());
        }

        /// <summary>
        /// Runs the same three saves in turn on the calling thread.
        /// </summary>
        public static void SaveUpdatedSettings()
        {
            SaveUserSettingsFile();
            SaveSystemSettingsFile();
            SaveLicenseFile();
        }

        protected static void SaveUserSettingsFile()
        {
            try
            {
                // The lock is entered before the inner try, so ExitWriteLock runs only once the
                // lock is held; a failure to enter falls to the outer catch.
                userSettingslock_.EnterWriteLock();
                try
                {
                    if (userSettingsUpdated && userSettingsList != null)
                    {
                        // Cleared before writing; if serializing or writing throws, the catch sets
                        // it back so the next save tries again.
                        userSettingsUpdated = false;

                        JsonSerializerSettings serializerSettings = PcdmisSettingsManager.GetSerializerSettings();
                        string jsonText = JsonConvert.SerializeObject(userSettingsList, serializerSettings);
                        File.WriteAllText(PcdmisSettingsManager.UserSettingFileName, jsonText);
                    }
                }
                finally
                {
                    userSettingslock_.ExitWriteLock();
                }
            }
            catch { userSettingsUpdated = true; }
        }

        protected static void SaveSystemSettingsFile()
        {
            try
            {
                systemSettingslock_.EnterWriteLock();
                try
                {
                    if (systemSettingsUpdated && systemSettingsList != null)
                    {
                        systemSettingsUpdated = false;

                        JsonSerializerSettings serializerSettings = PcdmisSettingsManager.GetSerializerSettings();
                        string jsonText = JsonConvert.SerializeObject(systemSettingsList, serializerSettings);
                        File.WriteAllText(PcdmisSettingsManager.SystemSettingFileName, jsonText);
                    }
                }
                finally
                {
                    systemSettingslock_.ExitWriteLock();
                }
            }
            catch { systemSettingsUpdated = true; }
        }

        protected static void SaveLicenseFile()
        {
            try
            {
                licenseSettingslock_.EnterWriteLock();
                try
                {
                    if (licenseSettingsUpdated && licenseSettingsList != null)
                    {
                        licenseSettingsUpdated = false;

                        JsonSerializerSettings serializerSettings = PcdmisSettingsManager.GetSerializerSettings();
                        string jsonText = JsonConvert.SerializeObject(licenseSettingsList, serializerSettings);
                        File.WriteAllText(PcdmisSettingsManager.LicenseFileName, jsonText);
                    }
                }
                finally
                {
                    licenseSettingslock_.ExitWriteLock();
                }
            }
            catch { licenseSettingsUpdated = true; }
        }
    }
}
