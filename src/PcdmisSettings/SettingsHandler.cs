/*
 * Reads and writes PC-DMIS settings by section and entry name, choosing the store from the version
 * year parsed when a handler is built. Versions before 2022 go to the Windows registry under a
 * per-version key in the current-user or local-machine hive. From 2022 on, lookups go to
 * per-version JSON files of user, system, default and license settings. Reads go through a reader
 * object, and writes change cached Setting lists or pass new entries to a writer. The version, its
 * year and the file paths are static, so every instance uses whatever version was set last, and a
 * constructor call with a version must come before GetValue or SetValue.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace PcdmisSettings
{
    /// <summary>
    /// Pairs a version-keyed store with the cached setting lists and "updated" flags that it uses
    /// but does not declare, so it works alongside other code that reads the same lists.
    /// </summary>
    public class SettingsHandler : PcdmisSettingsBase
    {
        const string companyName = "Hexagon";
        const string applicationName = "PC-DMIS";
        /// <summary>
        /// The machine-wide key sits under WOW6432Node, the 32-bit view of HKLM; the user key has
        /// no such part.
        /// </summary>
        const string pcdmisRegistryKeyFromLocalMachine = @"SOFTWARE\WOW6432Node\Hexagon\PC-DMIS\";
        const string pcdmisRegistryKeyFromCurrentUser = @"SOFTWARE\Hexagon\PC-DMIS\";
        /// <summary>
        /// Static, so a version set through one instance decides the registry key, file paths and
        /// year for every other instance.
        /// </summary>
        static string _pcdmisVersion;
        /// <summary>
        /// Stays 0 until a constructor parses a version, so a handler built before that uses the
        /// registry branch.
        /// </summary>
        static int _versionYear;
        /// <summary>
        /// Integer category codes for the settingCategory arguments; LICENSE is only served from
        /// the JSON files, and any other number makes GetValue and SetValue return false.
        /// </summary>
        public const int CURRENT_USER = 1;
        public const int LOCAL_MACHINE = 2;
        public const int LICENSE = 3;
        PcdmisSettingsReader _reader = new PcdmisSettingsReader();
        PcdmisSettingsWriter _writer = new PcdmisSettingsWriter();

        private SettingsHandler()
        {

        }

        /// <summary>
        /// Flushes pending JSON changes when the object is finalized; the check uses the static
        /// year, so it follows the latest version set by any instance.
        /// </summary>
        ~SettingsHandler()
        {
            if (_versionYear >= 2022)
                SaveUpdatedSettings();
        }

        /// <summary>
        /// Errors are swallowed, so a bad version string never throws from here.
        /// </summary>
        public SettingsHandler(string pcdmisVersion)
        {
            try
            {
                // Passing the same version again does nothing, which keeps the cached lists loaded
                // across handlers.
                if (pcdmisVersion != _pcdmisVersion) //Version changed
                {
                    // Pending edits for the old version are saved and its caches dropped before
                    // the paths move, so no old data is written into the new version's files.
                    if (_versionYear >= 2022)
                    {
                        SaveUpdatedSettings();
                        userSettingsList = null;
                        systemSettingsList = null;
                        defaultSettingsList = null;
                        licenseSettingsList = null;
                    }

                    _pcdmisVersion = pcdmisVersion;
                    // The year is the first four characters, e.g. "2023.1" gives 2023; if those
                    // are not digits, the parse throws after _pcdmisVersion has changed, and the
                    // year and file paths keep their old values.
                    _versionYear = Int32.Parse(_pcdmisVersion.Substring(0, 4));
                    // System, default and license files share the all-users data folder; only the
                    // user file sits under the per-user local folder, e.g.
                    // ...\Hexagon\PC-DMIS\2023.1\UserSettings.json.
                    PcdmisSettingsManager.SystemSettingFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), companyName, applicationName, _pcdmisVersion, "SystemSettings.json");
                    PcdmisSettingsManager.UserSettingFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), companyName, applicationName, _pcdmisVersion, "UserSettings.json");
                    PcdmisSettingsManager.DefaultSettingFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), companyName, applicationName, _pcdmisVersion, "DefaultSettings.json");
                    PcdmisSettingsManager.LicenseFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), companyName, applicationName, _pcdmisVersion, "License.json");
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns true and fills outValue only when the entry is found; outValue is left as passed
        /// in otherwise, and any exception gives false.
        /// </summary>
        public bool GetValue(int settingCategory, string section, string entryName, ref string outValue)
        {
            try
            {
                // Registry branch: the section is a subkey under the version key and the entry is
                // a value name in it; LICENSE has no registry case here and falls through to
                // false.
                if (_versionYear < 2022)
                {
                    string sSubKey = @"\" + _pcdmisVersion;
                    if (settingCategory == CURRENT_USER)
                    {
                        RegistryKey registryCurrentUser = Registry.CurrentUser.OpenSubKey(pcdmisRegistryKeyFromCurrentUser + sSubKey, false);
                        if (registryCurrentUser != null)
                        {
                            RegistryKey registryKey = registryCurrentUser.OpenSubKey(section, false);
                            if (registryKey != null)
                            {
                                Object value = registryKey.GetValue(entryName);
                                if (value != null)
                                {
                                    // Any registry value type is turned into text with ToString,
                                    // so a DWORD of 5 comes back as "5".
                                    outValue = value.ToString();
                                    return true;
                                }
                            }
                        }
                    }
                    else if (settingCategory == LOCAL_MACHINE)
                    {
                        RegistryKey registryLocalMachine = Registry.LocalMachine.OpenSubKey(pcdmisRegistryKeyFromLocalMachine + sSubKey, false);
                        if (registryLocalMachine != null)
                        {
                            RegistryKey registryKey = registryLocalMachine.OpenSubKey(section, false);
                            if (registryKey != null)
                            {
                                Object value = registryKey.GetValue(entryName);
                                if (value != null)
                                {
                                    outValue = value.ToString();
                                    return true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The JSON files key each setting by section and entry joined with no
                    // separator, e.g. "Options" + "Units" gives "OptionsUnits".
                    string searchKey = section + entryName;
                    if (settingCategory == CURRENT_USER)
                    {
                        return _reader.ReadUserSetting(searchKey, ref outValue, 0);
                    }
                    else if (settingCategory == LOCAL_MACHINE)
                    {
                        return _reader.ReadSystemSetting(searchKey, ref outValue, 0);
                    }
                    else if(settingCategory == LICENSE)
                    {
                        return _reader.ReadLicenseSetting(searchKey, ref outValue, 0);
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Writes inValue as a string; returns true only when the target key or setting was found.
        /// </summary>
        public bool SetValue(int settingCategory, string section, string entryName, string inValue)
        {
            try
            {
                if (_versionYear < 2022)
                {
                    string sSubKey = @"\" + _pcdmisVersion;
                    if (settingCategory == CURRENT_USER)
                    {
                        RegistryKey registryCurrentUser = Registry.CurrentUser.OpenSubKey(pcdmisRegistryKeyFromCurrentUser + sSubKey, true);
                        if (registryCurrentUser != null)
                        {
                            // The section subkey is opened, not created, so writing to a section
                            // that does not yet exist returns false.
                            RegistryKey registryKey = registryCurrentUser.OpenSubKey(section, true);
                            if (registryKey != null)
                            {
                                registryKey.SetValue(entryName, inValue);
                                return true;
                            }
                        }
                    }
                    else if (settingCategory == LOCAL_MACHINE)
                    {
                        RegistryKey registryLocalMachine = Registry.LocalMachine.OpenSubKey(pcdmisRegistryKeyFromLocalMachine + sSubKey, true);
                        if (registryLocalMachine != null)
                        {
                            RegistryKey registryKey = registryLocalMachine.OpenSubKey(section, true);
                            if (registryKey != null)
                            {
                                registryKey.SetValue(entryName, inValue);
                                return true;
                            }
                        }
                    }
                }
                else
                {
                    // The same joined key that GetValue uses, so a value written here can be read
                    // back under the same section and entry.
                    string searchKey = section + entryName;
                    if (settingCategory == CURRENT_USER)
                    {
                        // A user setting already in the cache is changed in place and marked as
                        // updated.
                        Setting setting = GetUserSettingObj(searchKey);
                        if (setting != null)
                        {
                            // Every slot of DefaultValues gets the same string, whatever the array
                            // length.
                            for (int i = 0; i < setting.DefaultValues.Length; i++)
                            {
                                setting.DefaultValues[i] = inValue;
                            }
                            userSettingsUpdated = true;
                        }
                        else
                        {
                            // With no user entry, the default file's setting is used as a
                            // template, so only names known to the defaults can be added as user
                            // settings.
                            setting = GetDefaultSettingsObj(searchKey);
                            if (setting != null)
                            {
                                // The copy keeps the cached default unchanged; the new entry is
                                // handed to the writer, not added to the user list here.
                                Setting newSetting = new Setting();
                                newSetting.Copy(setting);
                                for (int i = 0; i < newSetting.DefaultValues.Length; i++)
                                {
                                    newSetting.DefaultValues[i] = inValue;
                                }
                                _writer.UpdateUserSetting(newSetting);
                            }
                        }
                        // Reached with a non-null setting from either path, so both an in-place
                        // edit and a new entry trigger a background save.
                        if (setting != null)
                        {
                            SaveUpdatedSettingsAsync();
                            return true;
                        }

                    }
                    else if (settingCategory == LOCAL_MACHINE)
                    {
                        // Same flow as the user case, but on the system list, falling back to the
                        // same default file.
                        Setting setting = GetSystemSettingObj(searchKey);
                        if (setting != null)
                        {
                            for (int i = 0; i < setting.DefaultValues.Length; i++)
                            {
                                setting.DefaultValues[i] = inValue;
                            }
                            systemSettingsUpdated = true;
                        }
                        else
                        {
                            setting = GetDefaultSettingsObj(searchKey);
                            if (setting != null)
                            {
                                Setting newSetting = new Setting();
                                newSetting.Copy(setting);
                                for (int i = 0; i < newSetting.DefaultValues.Length; i++)
                                {
                                    newSetting.DefaultValues[i] = inValue;
                                }
                                _writer.UpdateSystemSetting(newSetting);
                            }
                        }
                        if (setting != null)
                        {
                            SaveUpdatedSettingsAsync();
                            return true;
                        }
                    }
                    else if (settingCategory == LICENSE)
                    {
                        // License settings are looked up only in the license list.
                        Setting setting = GetLicenseSettingObj(searchKey);
                        if (setting != null)
                        {
                            for (int i = 0; i < setting.DefaultValues.Length; i++)
                            {
                                setting.DefaultValues[i] = inValue;
                            }
                            licenseSettingsUpdated = true;
                        }
                        else
                        {
                            setting = GetLicenseSettingObj(searchKey);
                            if (setting != null)
                            {
                                Setting newSetting = new Setting();
                                newSetting.Copy(setting);
                                for (int i = 0; i < newSetting.DefaultValues.Length; i++)
                                {
                                    newSetting.DefaultValues[i] = inValue;
                                }
                                _writer.UpdateLicenseSetting(newSetting);
                            }
                        }
                        if (setting != null)
                        {
                            SaveUpdatedSettingsAsync();
                            return true;
                        }
                    }
                }
            }
            catch { }
            // Covers unknown categories, names missing from every list that was checked, and any
            // exception.
            return false;
        }

        /// <summary>
        /// Loads the system file once and caches it; later calls search only the cache until it is
        /// set back to null.
        /// </summary>
        private Setting GetSystemSettingObj(string searchKey)
        {
            try
            {
                string systemFilePath = PcdmisSettingsManager.SystemSettingFileName;
                if (systemSettingsList == null)
                {
                    if (File.Exists(systemFilePath))
                    {
                        string systemSettingStr = File.ReadAllText(systemFilePath);
                        // An empty file leaves the list null, so the method returns null and the
                        // file is read again on the next call.
                        if (systemSettingStr.Length > 0)
                            systemSettingsList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Setting>>(systemSettingStr, PcdmisSettingsManager.GetSerializerSettings());
                    }
                    if (systemSettingsList == null)
                        return null;
                }
                // The match ignores case under the invariant culture, and Find gives the first
                // match when names repeat.
                return systemSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase));
            }
            catch { return null; }
        }

        private Setting GetDefaultSettingsObj(string searchKey)
        {
            try
            {
                string defaultFilePath = PcdmisSettingsManager.DefaultSettingFileName;
                // Unlike the user and system lookups, an empty list also triggers a reload, so a
                // file holding "[]" is read again on every call.
                if (defaultSettingsList == null || defaultSettingsList.Count == 0)
                {
                    if (File.Exists(defaultFilePath))
                    {
                        string defaultSettingStr = File.ReadAllText(defaultFilePath);
                        if (defaultSettingStr.Length > 0)
                            defaultSettingsList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Setting>>(defaultSettingStr, PcdmisSettingsManager.GetSerializerSettings());
                    }
                    if (defaultSettingsList == null)
                        return null;
                }
                return defaultSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase));
            }
            catch { return null; }
        }

        private Setting GetUserSettingObj(string searchKey)
        {
            try
            {
                string userFilePath = PcdmisSettingsManager.UserSettingFileName;
                // A user file holding "[]" gives an empty list that is kept, so later lookups
                // return null without reading the file again.
                if (userSettingsList == null)
                {
                    if (File.Exists(userFilePath))
                    {
                        string userSettingStr = File.ReadAllText(userFilePath);
                        if (userSettingStr.Length > 0)
                            userSettingsList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Setting>>(userSettingStr, PcdmisSettingsManager.GetSerializerSettings());
                    }
                    if (userSettingsList == null)
                        return null;
                }
                return userSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase));
            }
            catch { return null; }
        }

        private Setting GetLicenseSettingObj(string searchKey)
        {
            try
            {
                string licenseFilePath = PcdmisSettingsManager.LicenseFileName;
                // Reloads when the list is null or empty, like the default lookup.
                if (licenseSettingsList == null || licenseSettingsList.Count == 0)
                {
                    if (File.Exists(licenseFilePath))
                    {
                        string licenseSettingStr = File.ReadAllText(licenseFilePath);
                        if (licenseSettingStr.Length > 0)
                            licenseSettingsList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Setting>>(licenseSettingStr, PcdmisSettingsManager.GetSerializerSettings());
                    }
                    if (licenseSettingsList == null)
                        return null;
                }
                return licenseSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase));
            }
            catch { return null; }
        }
    }
}
