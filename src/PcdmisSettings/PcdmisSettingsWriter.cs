/*
 * Adds, upserts and removes Setting records in JSON settings files, each stored as a JSON array of
 * Setting written with the serializer settings from PcdmisSettingsManager. A request whose file
 * name matches the user or system settings file goes to an inherited in-memory list. That list is
 * loaded from disk on first use and afterwards only marked as changed through its updated flag;
 * the license list is handled the same way through its own method. Any other file is read, changed
 * and rewritten within the same call. Every method except WriteDefaultValuesToJsonFile catches and
 * discards all exceptions, so a failure is silent to the caller.
 */
namespace PcdmisSettings
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    
    /// <summary>
    /// Class for writing to PC-DMIS Settings file.
    /// </summary>
    public class PcdmisSettingsWriter : PcdmisSettingsBase
    {
        /// <summary>
        /// Serialize it all into one JSON string.
        /// </summary>
        /// <param name="jsonFileName">PCDMIS Setting json file name.</param>
        /// <param name="setting"> Setting to be serialized.</param>
        public void WriteToJsonFile(string jsonFileName, Setting setting)
        {
            // Appends the setting without looking for an existing SearchKey, so two calls with the
            // same key leave two entries. Any exception, such as an unreadable file or malformed
            // JSON, is swallowed and the call just stops at that point.
            try
            {
                // Only the file name part of each path is compared, with the default ordinal,
                // case-sensitive Equals. A path in any directory that ends in the user or system
                // settings file name is therefore routed to the cached list instead of its own
                // file.
                string fileName = Path.GetFileName(jsonFileName);
                if (fileName.Equals(Path.GetFileName(PcdmisSettingsManager.UserSettingFileName)))
                {
                    // The file is read only while the cached list is null. Once the list is loaded
                    // or created, later calls reuse it even if the file on disk has changed since.
                    if (userSettingsList == null)
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string json = File.ReadAllText(jsonFileName);
                            // An empty file is treated like a missing one and ends up as a fresh
                            // empty list below.
                            if (json.Length > 0)
                            {
                                userSettingsList = JsonConvert.DeserializeObject<List<Setting>>(json, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }

                        // Covers a missing file, an empty file and JSON that deserializes to null.
                        // After this block the cache is non-null unless an exception was thrown.
                        if (userSettingsList == null)
                        {
                            userSettingsList = new List<Setting>();
                        }
                    }

                    if (userSettingsList != null)
                    {
                        // The file itself is not written here. The flag records that the cached
                        // list now differs from what is on disk.
                        userSettingsList.Add(setting);
                        userSettingsUpdated = true;
                    }
                }
                else if (fileName.Equals(Path.GetFileName(PcdmisSettingsManager.SystemSettingFileName)))
                {
                    // Same lazy load-or-create sequence as the user branch, applied to the cached
                    // system list.
                    if (systemSettingsList == null)
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string json = File.ReadAllText(jsonFileName);
                            if (json.Length > 0)
                            {
                                systemSettingsList = JsonConvert.DeserializeObject<List<Setting>>(json, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }

                        if (systemSettingsList == null) 
                        {
                            systemSettingsList = new List<Setting>();         
                        }
                    }

                    if (systemSettingsList != null)
                    {
                        systemSettingsList.Add(setting);
                        systemSettingsUpdated = true;
                    }
                }
                else
                {
                    // Files other than the user and system ones are not cached: each call reads
                    // the file, appends the setting and rewrites the whole file.
                    List<Setting> jsonList = null;
                    string json;
                    JsonSerializerSettings serializerSettings = PcdmisSettingsManager.GetSerializerSettings();
                    if (File.Exists(jsonFileName))
                    {
                        json = File.ReadAllText(jsonFileName);
                        // A file that exists but is empty gives this empty list. If
                        // deserialization instead yields null, the check below replaces it with an
                        // empty list.
                        jsonList = new List<Setting>();
                        if (json.Length > 0)
                        {
                            jsonList = JsonConvert.DeserializeObject<List<Setting>>(json, serializerSettings);
                        }
                    }

                    if (jsonList == null)
                    {
                        jsonList = new List<Setting>();
                    }
                    
                    jsonList.Add(setting);
                    // The whole list is serialized again, so a file holding three entries holds
                    // four after the call. A file that did not exist is created by the write with
                    // just this setting.
                    json = JsonConvert.SerializeObject(jsonList, serializerSettings);
                    File.WriteAllText(jsonFileName, json);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Write user setting into one JSON string if it doesn't exist.
        /// </summary>
        /// <param name="setting"> Setting to be serialized.</param>
        public void WriteUserSettingIfNotExist(Setting setting)
        {
            // Always targets the user settings file and adds the setting only when no cached entry
            // has the same SearchKey under an invariant, case-insensitive comparison. For example,
            // a stored key "abc" blocks adding "ABC".
            try
            {
                string jsonFileName = PcdmisSettingsManager.UserSettingFileName;
                if (userSettingsList == null)
                {
                    // Unlike WriteToJsonFile, a missing or empty file leaves the list null here;
                    // the else branch below then creates it with this setting.
                    if (File.Exists(jsonFileName))
                    {
                        string json = File.ReadAllText(jsonFileName);
                        if (json.Length > 0)
                        {
                            userSettingsList = JsonConvert.DeserializeObject<List<Setting>>(json, PcdmisSettingsManager.GetSerializerSettings());
                        }
                    }
                }

                if (userSettingsList != null)
                {
                    // A stored entry whose SearchKey is null makes Equals throw, which the catch
                    // swallows, so nothing is added. A null key on the incoming setting never
                    // matches, because Equals with a null argument returns false.
                    if (userSettingsList.Find(x => x.SearchKey.Equals(setting.SearchKey, StringComparison.InvariantCultureIgnoreCase)) == null)
                    {
                        userSettingsList.Add(setting);
                        userSettingsUpdated = true;
                    }
                    else
                    {
                        // When the key already exists, nothing changes and the updated flag keeps
                        // whatever value it had.
                        return;
                    }
                }
                else
                {
                    userSettingsList = new List<Setting>();
                    userSettingsList.Add(setting);
                    userSettingsUpdated = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Update the setting.
        /// </summary>
        /// <param name="jsonFileName">Json file name.</param>
        /// <param name="setting">Setting to be updated.</param>
        public void UpdateSetting(string jsonFileName, Setting setting)
        {
            // Upserts by SearchKey. A matching entry gets only its DefaultValues replaced and
            // keeps all its other properties; otherwise the setting is appended. The target is
            // chosen by file name in the same three ways as in WriteToJsonFile.
            try
            {
                string fileName = Path.GetFileName(jsonFileName);
                if (fileName.Equals(Path.GetFileName(PcdmisSettingsManager.UserSettingFileName)))
                {
                    if (userSettingsList == null)
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string json = File.ReadAllText(jsonFileName);
                            if (json.Length > 0)
                            {
                                userSettingsList = JsonConvert.DeserializeObject<List<Setting>>(json, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }
                    }

                    // A null or empty list falls to the else branch, which replaces it with a
                    // one-element list holding this setting.
                    if (userSettingsList != null && userSettingsList.Count > 0)
                    {
                        Setting searchedSetting = userSettingsList.Find(x => x.SearchKey.Equals(setting.SearchKey, StringComparison.InvariantCultureIgnoreCase));
                        if (searchedSetting != null)
                        {
                            // The array reference is assigned, not copied, so afterwards the
                            // stored entry and the caller's setting share one DefaultValues array.
                            searchedSetting.DefaultValues = setting.DefaultValues;
                        }
                        else
                        {
                            userSettingsList.Add(setting);
                        }
                    }
                    else
                    {
                        userSettingsList = new List<Setting>();
                        userSettingsList.Add(setting);
                    }

                    // Set on every path through this branch, even when the stored values were
                    // already equal to the new ones.
                    userSettingsUpdated = true;
                }
                else if (fileName.Equals(Path.GetFileName(PcdmisSettingsManager.SystemSettingFileName)))
                {
                    if (systemSettingsList == null)
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string json = File.ReadAllText(jsonFileName);
                            if (json.Length > 0)
                            {
                                systemSettingsList = JsonConvert.DeserializeObject<List<Setting>>(json, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }
                    }

                    if (systemSettingsList != null && systemSettingsList.Count > 0)
                    {
                        // Same case-insensitive key match and DefaultValues-only replacement as
                        // the user branch, applied to the cached system list.
                        Setting searchedSetting = systemSettingsList.Find(x => x.SearchKey.Equals(setting.SearchKey, StringComparison.InvariantCultureIgnoreCase));
                        if (searchedSetting != null)
                        {
                            searchedSetting.DefaultValues = setting.DefaultValues;
                        }
                        else
                        {
                            systemSettingsList.Add(setting);
                        }
                    }
                    else
                    {
                        systemSettingsList = new List<Setting>();
                        systemSettingsList.Add(setting);
                    }

                    systemSettingsUpdated = true;
                }
                else
                {
                    // Starts as an empty list so that a missing or empty file reaches the else
                    // branch below; a null result from deserialization reaches it too.
                    List<Setting> jsonList = new List<Setting>();
                    string json = string.Empty;
                    JsonSerializerSettings serializerSettings = PcdmisSettingsManager.GetSerializerSettings();
                    if (File.Exists(jsonFileName))
                    {
                        json = File.ReadAllText(jsonFileName);
                        if (json.Length > 0)
                        {
                            jsonList = JsonConvert.DeserializeObject<List<Setting>>(json, serializerSettings);
                        }
                    }

                    if (jsonList != null && jsonList.Count > 0)
                    {
                        Setting searchedSetting = jsonList.Find(x => x.SearchKey.Equals(setting.SearchKey, StringComparison.InvariantCultureIgnoreCase));
                        if (searchedSetting != null)
                        {
                            // Only DefaultValues changes; Section, Description and the other
                            // stored properties of the file entry are kept.
                            searchedSetting.DefaultValues = setting.DefaultValues;
                        }
                        else
                        {
                            jsonList.Add(setting);
                        }
                    }
                    else
                    {
                        jsonList = new List<Setting>();
                        jsonList.Add(setting);
                    }

                    // The file is rewritten on every path through this branch. A file that did not
                    // exist is created holding only the new setting.
                    json = JsonConvert.SerializeObject(jsonList, serializerSettings);
                    File.WriteAllText(jsonFileName, json);
                }            
            }
            catch
            {
            }
        }

        /// <summary>
        /// Update the user setting.
        /// </summary>
        /// <param name="setting">User setting to be updated.</param>
        public void UpdateUserSetting(Setting setting)
        {
            // Same upsert as the user branch of UpdateSetting, but with the path fixed to the user
            // settings file, so no file name matching is needed.
            try
            {
                string jsonFileName = PcdmisSettingsManager.UserSettingFileName;
                if (userSettingsList == null)
                {
                    if (File.Exists(jsonFileName))
                    {
                        string json = File.ReadAllText(jsonFileName);
                        if (json.Length > 0)
                        {
                            userSettingsList = JsonConvert.DeserializeObject<List<Setting>>(json, PcdmisSettingsManager.GetSerializerSettings());
                        }
                    }
                }

                // Empty or still-null list: the else branch starts a new list. An existing list is
                // searched with the same invariant, case-insensitive key match.
                if (userSettingsList != null && userSettingsList.Count > 0)
                {
                    Setting searchedSetting = userSettingsList.Find(x => x.SearchKey.Equals(setting.SearchKey, StringComparison.InvariantCultureIgnoreCase));
                    if (searchedSetting != null)
                    {
                        searchedSetting.DefaultValues = setting.DefaultValues;
                    }
                    else
                    {
                        userSettingsList.Add(setting);
                    }
                }
                else
                {
                    userSettingsList = new List<Setting>();
                    userSettingsList.Add(setting);
                }

                userSettingsUpdated = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Update the system setting.
        /// </summary>
        /// <param name="setting">System setting to be updated.</param>
        public void UpdateSystemSetting(Setting setting)
        {
            // Same upsert as the system branch of UpdateSetting, with the path fixed to the system
            // settings file.
            try
            {
                string jsonFileName = PcdmisSettingsManager.SystemSettingFileName;
                if (systemSettingsList == null)
                {
                    if (File.Exists(jsonFileName))
                    {
                        string json = File.ReadAllText(jsonFileName);
                        if (json.Length > 0)
                        {
                            systemSettingsList = JsonConvert.DeserializeObject<List<Setting>>(json, PcdmisSettingsManager.GetSerializerSettings());
                        }
                    }
                }

                if (systemSettingsList != null && systemSettingsList.Count > 0)
                {
                    Setting searchedSetting = systemSettingsList.Find(x => x.SearchKey.Equals(setting.SearchKey, StringComparison.InvariantCultureIgnoreCase));
                    if (searchedSetting != null)
                    {
                        searchedSetting.DefaultValues = setting.DefaultValues;
                    }
                    else
                    {
                        systemSettingsList.Add(setting);
                    }
                }
                else
                {
                    systemSettingsList = new List<Setting>();
                    systemSettingsList.Add(setting);
                }

                systemSettingsUpdated = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Update the license setting.
        /// </summary>
        /// <param name="setting">License setting to be updated.</param>
        public void UpdateLicenseSetting(Setting setting)
        {
            // Upserts into the cached license list, which no other method in this class reads or
            // writes.
            try
            {
                string jsonFileName = PcdmisSettingsManager.LicenseFileName;
                // Unlike the user and system methods, an empty cached list also triggers a reload.
                // A license file that has gained entries on disk therefore replaces an empty cache
                // on the next call.
                if (licenseSettingsList == null || licenseSettingsList.Count == 0)
                {
                    if (File.Exists(jsonFileName))
                    {
                        string json = File.ReadAllText(jsonFileName);
                        if (json.Length > 0)
                        {
                            licenseSettingsList = JsonConvert.DeserializeObject<List<Setting>>(json, PcdmisSettingsManager.GetSerializerSettings());
                        }
                    }
                }

                if (licenseSettingsList != null && licenseSettingsList.Count > 0)
                {
                    Setting searchedSetting = licenseSettingsList.Find(x => x.SearchKey.Equals(setting.SearchKey, StringComparison.InvariantCultureIgnoreCase));
                    if (searchedSetting != null)
                    {
                        searchedSetting.DefaultValues = setting.DefaultValues;
                    }
                    else
                    {
                        licenseSettingsList.Add(setting);
                    }
                }
                else
                {
                    licenseSettingsList = new List<Setting>();
                    licenseSettingsList.Add(setting);
                }

                // Set on every successful path, including a plain replacement of DefaultValues.
                licenseSettingsUpdated = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Delete the setting.
        /// </summary>
        /// <param name="jsonFileName">Json file name.</param>
        /// <param name="searchKey">Setting search Key.</param>
        /// <returns>Operation status.</returns>
        public bool DeleteSetting(string jsonFileName, string searchKey)
        {
            // Removes the first setting whose SearchKey matches, ignoring case, and reports
            // whether anything was removed. The result is also false for a missing file, an empty
            // list or any exception.
            try
            {
                bool status = false;
                string fileName = Path.GetFileName(jsonFileName);
                if (fileName.Equals(Path.GetFileName(PcdmisSettingsManager.UserSettingFileName)))
                {
                    if (userSettingsList == null)
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string json = File.ReadAllText(jsonFileName);
                            if (json.Length > 0)
                            {
                                userSettingsList = JsonConvert.DeserializeObject<List<Setting>>(json, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }
                    }

                    if (userSettingsList != null && userSettingsList.Count > 0)
                    {
                        // When no key matches, Find returns null and Remove(null) returns false
                        // unless the list holds a null entry. The flag is still set because the
                        // list was non-empty.
                        status = userSettingsList.Remove(userSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase)));
                        userSettingsUpdated = true;
                    }
                }
                else if (fileName.Equals(Path.GetFileName(PcdmisSettingsManager.SystemSettingFileName)))
                {
                    if (systemSettingsList == null)
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string json = File.ReadAllText(jsonFileName);
                            if (json.Length > 0)
                            {
                                systemSettingsList = JsonConvert.DeserializeObject<List<Setting>>(json, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }
                    }

                    if (systemSettingsList != null && systemSettingsList.Count > 0)
                    {
                        // Same removal against the cached system list; the flag is set whenever
                        // the list had entries, whatever the removal result.
                        status = systemSettingsList.Remove(systemSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase)));
                        systemSettingsUpdated = true;
                    }
                }
                else if (File.Exists(jsonFileName))
                {
                    // Unlike the cached branches, the file is read without an empty-length check.
                    // It is rewritten even when no entry matched.
                    string json = File.ReadAllText(jsonFileName);
                    JsonSerializerSettings serializerSettings = PcdmisSettingsManager.GetSerializerSettings();
                    List<Setting> settingList = JsonConvert.DeserializeObject<List<Setting>>(json, serializerSettings);
                    if (settingList != null && settingList.Count > 0)
                    {
                        status = settingList.Remove(settingList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase)));
                    }

                    json = JsonConvert.SerializeObject(settingList, serializerSettings);
                    File.WriteAllText(jsonFileName, json);
                }

                // Stays false for a file other than the user or system one that does not exist,
                // since nothing is read or written in that case.
                return status;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the default setting values to the json file.
        /// </summary>
        /// <param name="jsonFileName">Json file name.</param>
        /// <param name="settings"> Setting to be serialized.</param>
        public void WriteDefaultValuesToJsonFile(string jsonFileName, List<Setting> settings)
        {
            // Overwrites the whole file with the given list. There is no try/catch, so I/O and
            // serialization errors reach the caller. The cached user and system lists are not
            // touched and keep whatever they held before.
            JsonSerializerSettings writerSettings = PcdmisSettingsManager.GetSerializerSettings();
            string json = JsonConvert.SerializeObject(settings, writerSettings);
            File.WriteAllText(jsonFileName, json);
        }

        /// <summary>
        /// Delete the settings.
        /// </summary>
        /// <param name="jsonFileName">Json file name.</param>
        public void DeleteSettings(string jsonFileName)
        {
            // Empties a settings collection. For the user and system files the cached list is
            // cleared rather than set to null, so later calls see an empty, non-null list and do
            // not reload the file.
            try
            {
                string fileName = Path.GetFileName(jsonFileName);
                if (fileName.Equals(Path.GetFileName(PcdmisSettingsManager.UserSettingFileName)))
                {
                    if (userSettingsList == null)
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string json = File.ReadAllText(jsonFileName);
                            if (json.Length > 0)
                            {
                                userSettingsList = JsonConvert.DeserializeObject<List<Setting>>(json, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }
                    }

                    if (userSettingsList != null && userSettingsList.Count > 0)
                    {
                        // The updated flag is set only when the list had entries; clearing an
                        // already empty list leaves the flag unchanged.
                        userSettingsList.Clear();
                        userSettingsUpdated = true;
                    }
                }
                else if (fileName.Equals(Path.GetFileName(PcdmisSettingsManager.SystemSettingFileName)))
                {
                    if (systemSettingsList == null)
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string json = File.ReadAllText(jsonFileName);
                            if (json.Length > 0)
                            {
                                systemSettingsList = JsonConvert.DeserializeObject<List<Setting>>(json, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }
                    }

                    // Same rule for the system list: a null list after loading, such as from a
                    // missing file, is left null and nothing is flagged.
                    if (systemSettingsList != null && systemSettingsList.Count > 0)
                    {
                        systemSettingsList.Clear();
                        systemSettingsUpdated = true;
                    }
                }
                else if (File.Exists(jsonFileName))
                {
                    string json = File.ReadAllText(jsonFileName);
                    JsonSerializerSettings serializerSettings = PcdmisSettingsManager.GetSerializerSettings();
                    List<Setting> jsonList = JsonConvert.DeserializeObject<List<Setting>>(json, serializerSettings);
                    // The file is rewritten, as an empty JSON array, only when it held entries. An
                    // empty or missing file is left as it is.
                    if (jsonList != null && jsonList.Count > 0)
                    {
                        jsonList.Clear();
                        json = JsonConvert.SerializeObject(jsonList, serializerSettings);
                        File.WriteAllText(jsonFileName, json);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
