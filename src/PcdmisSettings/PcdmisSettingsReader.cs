/*
 * Looks up settings by key in JSON files and returns whole setting lists. User and system files
 * are loaded into the shared static lists the first time they are needed and then served from
 * memory. Any other file is read and parsed on every call. Lookups match SearchKey ignoring case,
 * take the first match, and return the string at the requested position of its DefaultValues. Most
 * methods catch failures and return an empty string, false, an empty list or null instead.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PcdmisSettings
{
    public class PcdmisSettingsReader : PcdmisSettingsBase
    {
        /// <summary>
        /// Chooses a cache by file name alone. A path whose name matches the user file's name uses
        /// the user list, and if that list is null it is loaded from the path passed here, not from
        /// UserSettingFileName. For example, with UserSettingFileName set to a/user.json, a first
        /// call with b/user.json caches b's contents as the user list. Returns string.Empty when
        /// the file is missing or empty, the key is absent, or anything throws, such as an index
        /// past the end of DefaultValues.
        /// </summary>
        public string ReadFromJsonFile(string jsonFileName, string searchKey, int index)
        {
            try
            {
                // Path.GetFileName drops the directory, and Equals compares ordinally with case,
                // so names that differ only in case fall through to the last branch.
                string fileOnly = Path.GetFileName(jsonFileName);

                if (fileOnly.Equals(Path.GetFileName(PcdmisSettingsManager.UserSettingFileName)))
                {
                    if (userSettingsList == null)
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string jsonText = File.ReadAllText(jsonFileName);
                            // An empty file leaves the list null, so the next call reads the file
                            // again.
                            if (jsonText.Length > 0)
                            {
                                userSettingsList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }

                        // Still null here when the file was missing, empty or held JSON null.
                        if (userSettingsList == null)
                            return string.Empty;
                    }

                    // Find returns the first matching setting, so when two keys differ only in
                    // case the earlier entry wins.
                    Setting result = userSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase));

                    if (result != null)
                    {
                        return result.DefaultValues[index];
                    }
                }
                else if (fileOnly.Equals(Path.GetFileName(PcdmisSettingsManager.SystemSettingFileName)))
                {
                    if (systemSettingsList == null)
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string jsonText = File.ReadAllText(jsonFileName);
                            if (jsonText.Length > 0)
                            {
                                systemSettingsList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }

                        if (systemSettingsList == null)
                            return string.Empty;
                    }

                    Setting result = systemSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase));

                    if (result != null)
                    {
                        return result.DefaultValues[index];
                    }
                }
                else
                {
                    // Files that are neither the user file nor the system file bypass the caches,
                    // so each call reads and parses the file again and keeps nothing.
                    if (File.Exists(jsonFileName))
                    {
                        string jsonText = File.ReadAllText(jsonFileName);
                        if (jsonText.Length > 0)
                        {
                            List<Setting> settingList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());

                            Setting result = settingList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase));

                            if (result != null)
                            {
                                return result.DefaultValues[index];
                            }
                        }
                    }
                }
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Loads and caches the user list from UserSettingFileName if it is not loaded yet, then
        /// copies the matching value into outValue and returns true. On a missing file, missing key
        /// or any exception it returns false and leaves outValue as passed in.
        /// </summary>
        public bool ReadUserSetting(string searchKey, ref string outValue, int index)
        {
            try
            {
                string jsonFileName = PcdmisSettingsManager.UserSettingFileName;

                if (userSettingsList == null)
                {
                    if (File.Exists(jsonFileName))
                    {
                        string jsonText = File.ReadAllText(jsonFileName);
                        if (jsonText.Length > 0)
                        {
                            userSettingsList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                        }
                    }

                    if (userSettingsList == null)
                        return false;
                }

                Setting result = userSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase));

                if (result != null)
                {
                    outValue = result.DefaultValues[index];
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the shared cached list itself, not a copy, so changes made through it change
        /// what SaveUserSettingsFile writes. When nothing can be loaded, a new empty list is
        /// returned and the cache stays null.
        /// </summary>
        public List<Setting> ReadAllUserSettings()
        {
            try
            {
                string jsonFileName = PcdmisSettingsManager.UserSettingFileName;

                if (userSettingsList == null)
                {
                    if (File.Exists(jsonFileName))
                    {
                        string jsonText = File.ReadAllText(jsonFileName);
                        if (jsonText.Length > 0)
                        {
                            userSettingsList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                        }
                    }
                }

                if (userSettingsList != null)
                {
                    return userSettingsList;
                }

                return new List<Setting>();
            }
            catch
            {
                return new List<Setting>();
            }
        }

        public List<Setting> ReadAllLicenseSettings()
        {
            try
            {
                string jsonFileName = PcdmisSettingsManager.LicenseFileName;

                // Unlike the user and system loaders, this rereads the file when the cached list
                // is empty as well as when it is null.
                if ((licenseSettingsList == null) || (licenseSettingsList.Count == 0))
                {
                    if (File.Exists(jsonFileName))
                    {
                        string jsonText = File.ReadAllText(jsonFileName);
                        if (jsonText.Length > 0)
                        {
                            licenseSettingsList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                        }
                    }
                }

                if (licenseSettingsList != null)
                {
                    return licenseSettingsList;
                }

                return new List<Setting>();
            }
            catch
            {
                return new List<Setting>();
            }
        }

        /// <summary>
        /// Same lazy load and lookup as ReadUserSetting, using the system file and list.
        /// </summary>
        public bool ReadSystemSetting(string searchKey, ref string outValue, int index)
        {
            try
            {
                string jsonFileName = PcdmisSettingsManager.SystemSettingFileName;

                if (systemSettingsList == null)
                {
                    if (File.Exists(jsonFileName))
                    {
                        string jsonText = File.ReadAllText(jsonFileName);
                        if (jsonText.Length > 0)
                        {
                            systemSettingsList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                        }
                    }

                    if (systemSettingsList == null)
                        return false;
                }

                Setting result = systemSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase));

                if (result != null)
                {
                    outValue = result.DefaultValues[index];
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stores the result back into the shared field. When no file can be loaded, the cache
        /// becomes an empty list, which ReadAllLicenseSettings treats as unloaded and reads again
        /// next time. ReadAllLicenseSettings returns a list in every path, never null.
        /// </summary>
        public bool ReadLicenseSetting(string searchKey, ref string outValue, int index)
        {
            licenseSettingsList = ReadAllLicenseSettings();
            if (licenseSettingsList.Count > 0)
            {
                Setting result = licenseSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase));

                if (result != null)
                {
                    outValue = result.DefaultValues[index];
                    return true;
                }
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Like ReadAllUserSettings, this returns the cached system list itself, or a new empty
        /// list that is not cached.
        /// </summary>
        public List<Setting> ReadAllSystemSettings()
        {
            try
            {
                string jsonFileName = PcdmisSettingsManager.SystemSettingFileName;

                if (systemSettingsList == null)
                {
                    if (File.Exists(jsonFileName))
                    {
                        string jsonText = File.ReadAllText(jsonFileName);
                        if (jsonText.Length > 0)
                        {
                            systemSettingsList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                        }
                    }
                }

                if (systemSettingsList != null)
                {
                    return systemSettingsList;
                }

                return new List<Setting>();
            }
            catch
            {
                return new List<Setting>();
            }
        }

        /// <summary>
        /// Reads any file without touching the caches. Returns null, not an empty list, when the
        /// file is missing or empty or parsing throws; a file holding an empty JSON array gives an
        /// empty list.
        /// </summary>
        public List<Setting> ReadAllSettingsFromJsonFile(string jsonFileName)
        {
            try
            {
                if (File.Exists(jsonFileName))
                {
                    string jsonText = File.ReadAllText(jsonFileName);
                    if (jsonText.Length > 0)
                    {
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Routes by file name in the same way as ReadFromJsonFile, and may fill the user or system
        /// cache as a side effect. Returns true only when a setting with the key, ignoring case, is
        /// found.
        /// </summary>
        public bool SettingExists(string jsonFileName, string searchKey)
        {
            try
            {
                bool result = false;

                string fileOnly = Path.GetFileName(jsonFileName);

                if (fileOnly.Equals(Path.GetFileName(PcdmisSettingsManager.UserSettingFileName)))
                {
                    if (userSettingsList == null)
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string jsonText = File.ReadAllText(jsonFileName);
                            if (jsonText.Length > 0)
                            {
                                userSettingsList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }

                        if (userSettingsList == null)
                            return result;
                    }

                    Setting isPresent = userSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase));

                    if (isPresent != null)
                    {
                        return true;
                    }
                }
                else if (fileOnly.Equals(Path.GetFileName(PcdmisSettingsManager.SystemSettingFileName)))
                {
                    if (systemSettingsList == null)
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string jsonText = File.ReadAllText(jsonFileName);
                            if (jsonText.Length > 0)
                            {
                                systemSettingsList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }

                        if (systemSettingsList == null)
                            return result;
                    }

                    Setting isPresent = systemSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase));

                    if (isPresent != null)
                    {
                        return true;
                    }
                }
                else
                {
                    // Other files are parsed fresh on every call, and any exception here,
                    // including a parse failure, ends in false through the catch.
                    if (File.Exists(jsonFileName))
                    {
                        string jsonText = File.ReadAllText(jsonFileName);
                        if (jsonText.Length > 0)
                        {
                            List<Setting> settingList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());

                            Setting isPresent = settingList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase));

                            if (isPresent != null)
                            {
                                result = true;
                            }
                        }
                    }
                }

                return result;
            }
            catch
            {
                return false;
            }
        }
    }
}
