/*
 * Exercises the settings library's reader, writer and handler against JSON files in a fresh
 * temporary folder per test, and against the Windows registry for one version. Each test calls
 * Start first, which runs pending finalizers, makes a handler for a unique version and points the
 * manager's four file names at new files in a new folder. Helpers build settings whose search key
 * is section plus entry, seed files with them, and read back what a file holds. Assertions compare
 * cached values against saved ones, so the order of writes, saves and reads inside each test is
 * part of what is checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using PcdmisSettings;
using Xunit;

// The library keeps its lists, flags and version in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PcdmisSettings.Tests
{
    public class SettingsTests
    {
        readonly PcdmisSettingsReader reader = new PcdmisSettingsReader();
        readonly PcdmisSettingsWriter writer = new PcdmisSettingsWriter();
        /// <summary>
        /// Set by Start alongside the manager's names, so a test can still reach a file after the
        /// manager's name changes. otherFile is never given to the manager, so it stands for a file
        /// outside the four categories.
        /// </summary>
        string userFile, systemFile, defaultFile, licenseFile, otherFile;
        SettingsHandler handler;

        // A handler for a version of its own empties the cached lists; the files then point at a fresh folder.
        // Earlier handlers' finalizers save the lists, so they run first and this test's handler stays alive.
        void Start()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // The first test shows that a version such as "2023 R1" maps to JSON files, while the
            // registry test uses a "2019" version, so the "2023 " prefix keeps this handler on
            // file storage.
            handler = new SettingsHandler("2023 " + Guid.NewGuid());
            string dir = Path.Combine(Path.GetTempPath(), "PcdmisSettingsTests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // The chained assignment stores each path both in the static manager and in the test's
            // field.
            PcdmisSettingsManager.UserSettingFileName = userFile = Path.Combine(dir, "UserSettings.json");
            PcdmisSettingsManager.SystemSettingFileName = systemFile = Path.Combine(dir, "SystemSettings.json");
            PcdmisSettingsManager.DefaultSettingFileName = defaultFile = Path.Combine(dir, "DefaultSettings.json");
            PcdmisSettingsManager.LicenseFileName = licenseFile = Path.Combine(dir, "License.json");
            otherFile = Path.Combine(dir, "Other.json");
        }

        static Setting Make(string section, string entry, params string[] values)
        {
            // The search key is section and entry joined directly, so "Option" and "Units" give
            // "OptionUnits". Tests look keys up with other casings, such as "optionunits", and
            // expect a match.
            return new Setting { Section = section, Entry = entry, SearchKey = section + entry, DefaultValues = values };
        }

        void WriteFile(string file, params Setting[] settings)
        {
            // Seeds a file with these settings without a save call; the indented-JSON test reads
            // the raw text right after this, so it lands on disk.
            writer.WriteDefaultValuesToJsonFile(file, new List<Setting>(settings));
        }

        void WriteCategoryFiles()
        {
            // Units gets two values so that index tests can pick index 1 and get "2".
            WriteFile(userFile, Make("Option", "Units", "1", "2"));
            WriteFile(systemFile, Make("Option", "Probes", "/probes"));
            WriteFile(licenseFile, Make("License", "Seats", "4"));
        }

        // What the file holds on disk, past the cached lists.
        string OnDisk(string file, string key)
        {
            List<Setting> settings = reader.ReadAllSettingsFromJsonFile(file);
            // A file that was never written reads as a null list, as the reader test asserts for
            // the default file. Null and a missing key both give null here.
            Setting setting = settings == null ? null : settings.Find(x => x.SearchKey == key);
            // Values are joined with commas, so "/a" and "/b" would give "/a,/b".
            return setting == null ? null : string.Join(",", setting.DefaultValues);
        }

        // The background save truncates the file before it writes, so the file is only read once that one write created it.
        bool SavedInBackground(string file, string key, string expected)
        {
            // Each wait polls for up to 5000 ms and returns false on timeout, so a save that never
            // comes fails the assertion instead of hanging the test.
            return SpinWait.SpinUntil(() => File.Exists(file), 5000) && SpinWait.SpinUntil(() => OnDisk(file, key) == expected, 5000);
        }

        [Fact]
        public void VersionPicksStoreAndSavesTheLastOneOnChange()
        {
            Start();
            // Making a handler for another version resets the manager's file names, which is why
            // Start must run again before any file is touched.
            new SettingsHandler("2023 R1");
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The user file sits under the per-user local application data folder; the other three
            // sit under the machine-wide common application data folder.
            Assert.Equal(Path.Combine(local, "Hexagon", "PC-DMIS", "2023 R1", "UserSettings.json"), PcdmisSettingsManager.UserSettingFileName);
            Assert.Equal(Path.Combine(common, "Hexagon", "PC-DMIS", "2023 R1", "SystemSettings.json"), PcdmisSettingsManager.SystemSettingFileName);
            Assert.Equal(Path.Combine(common, "Hexagon", "PC-DMIS", "2023 R1", "DefaultSettings.json"), PcdmisSettingsManager.DefaultSettingFileName);
            Assert.Equal(Path.Combine(common, "Hexagon", "PC-DMIS", "2023 R1", "License.json"), PcdmisSettingsManager.LicenseFileName);

            Start();
            string firstUserFile = userFile;
            // Changes only the cached user list; nothing is saved yet.
            writer.UpdateUserSetting(Make("Option", "Units", "1"));
            // After this version change, the cached change has reached the first folder's user
            // file, while the new folder's user list starts empty.
            Start();
            Assert.Empty(reader.ReadAllUserSettings());
            Assert.Equal("1", OnDisk(firstUserFile, "OptionUnits"));
        }

        [Fact]
        public void GetValueReadsTheCategorysFile()
        {
            Start();
            WriteCategoryFiles();
            string value = null;

            // Section and entry match regardless of case. CURRENT_USER reads the user file,
            // LOCAL_MACHINE the system file and LICENSE the license file.
            Assert.True(handler.GetValue(SettingsHandler.CURRENT_USER, "option", "UNITS", ref value));
            Assert.Equal("1", value);
            Assert.True(handler.GetValue(SettingsHandler.LOCAL_MACHINE, "Option", "Probes", ref value));
            Assert.Equal("/probes", value);
            Assert.True(handler.GetValue(SettingsHandler.LICENSE, "License", "Seats", ref value));
            Assert.Equal("4", value);
            // Probes exists only in the system file, so looking it up in the user category fails.
            Assert.False(handler.GetValue(SettingsHandler.CURRENT_USER, "Option", "Probes", ref value));
        }

        [Fact]
        public void SetValueChangesOrCopiesFromDefaultsAndSaves()
        {
            Start();
            WriteFile(systemFile, Make("Option", "Probes", "/a", "/b"));
            WriteFile(defaultFile, Make("Option", "Speed", "10"), Make("Option", "Mode", "0"));
            WriteFile(licenseFile, Make("License", "Seats", "4"));
            string value = null;

            // Speed is not in the user file but is in the default file. SetValue copies it into
            // the user list with the new value and saves in the background.
            Assert.True(handler.SetValue(SettingsHandler.CURRENT_USER, "Option", "Speed", "20"));
            Assert.True(SavedInBackground(userFile, "OptionSpeed", "20"));
            // The default file keeps its own value; only the copy changed.
            Assert.Equal("10", OnDisk(defaultFile, "OptionSpeed"));
            Assert.True(handler.SetValue(SettingsHandler.LOCAL_MACHINE, "Option", "Probes", "/opt"));
            // Probes held "/a" and "/b"; reading index 1 here expects the new value with no save
            // called in this test.
            Assert.Equal("/opt", reader.ReadFromJsonFile(systemFile, "OptionProbes", 1));
            // Mode exists only in the defaults, so this copies it into the system list.
            Assert.True(handler.SetValue(SettingsHandler.LOCAL_MACHINE, "Option", "Mode", "1"));
            Assert.True(handler.GetValue(SettingsHandler.LOCAL_MACHINE, "Option", "Mode", ref value));
            Assert.Equal("1", value);
            Assert.True(handler.SetValue(SettingsHandler.LICENSE, "License", "Seats", "5"));
            Assert.True(handler.GetValue(SettingsHandler.LICENSE, "License", "Seats", ref value));
            Assert.Equal("5", value);

            // The default file has Speed, yet the license category returns false, so in this case
            // it takes no value from the defaults.
            Assert.False(handler.SetValue(SettingsHandler.LICENSE, "Option", "Speed", "30"));
            Assert.False(handler.SetValue(SettingsHandler.CURRENT_USER, "Option", "Missing", "1"));
        }

        [Fact]
        public void RegistryVersionsReadAndWriteExistingKeysOnly()
        {
            // Not passed through Start: this fixed version keeps its registry keys between runs.
            const string version = "2019 PcdmisSettingsTests";
            using (RegistryKey user = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Hexagon\PC-DMIS\" + version + @"\Option"))
            using (RegistryKey machine = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Hexagon\PC-DMIS\" + version + @"\Option"))
            {
                user.SetValue("Units", "1");
                // Flushes so that the values are written before the handler reads them.
                user.Flush();
                machine.SetValue("Probes", "/probes");
                machine.Flush();
            }
            handler = new SettingsHandler(version);
            string value = null;

            Assert.True(handler.GetValue(SettingsHandler.CURRENT_USER, "Option", "Units", ref value));
            Assert.Equal("1", value);
            Assert.True(handler.SetValue(SettingsHandler.LOCAL_MACHINE, "Option", "Probes", "/opt"));
            Assert.True(handler.GetValue(SettingsHandler.LOCAL_MACHINE, "Option", "Probes", ref value));
            Assert.Equal("/opt", value);

            // A missing subkey makes SetValue return false, and the next line checks that the key
            // was not created.
            Assert.False(handler.SetValue(SettingsHandler.CURRENT_USER, "Missing", "Units", "1"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Hexagon\PC-DMIS\" + version + @"\Missing"));
            Assert.False(handler.GetValue(SettingsHandler.LOCAL_MACHINE, "Option", "Missing", ref value));
        }

        [Fact]
        public void ReaderReadsEachKindOfFile()
        {
            Start();
            WriteCategoryFiles();
            WriteFile(otherFile, Make("Other", "Entry", "a", "b"));
            string value = null;

            // The key matches despite lowercase, and index 1 picks the second of "1" and "2".
            Assert.Equal("2", reader.ReadFromJsonFile(userFile, "optionunits", 1));
            Assert.Equal("/probes", reader.ReadFromJsonFile(systemFile, "OptionProbes", 0));
            Assert.Equal("b", reader.ReadFromJsonFile(otherFile, "OtherEntry", 1));
            // A missing key gives an empty string, not null.
            Assert.Equal("", reader.ReadFromJsonFile(userFile, "OtherEntry", 0));
            Assert.Equal("", reader.ReadFromJsonFile(otherFile, "OptionUnits", 0));

            Assert.True(reader.ReadUserSetting("OptionUnits", ref value, 1));
            Assert.Equal("2", value);
            Assert.True(reader.ReadSystemSetting("OptionProbes", ref value, 0));
            Assert.Equal("/probes", value);
            Assert.True(reader.ReadLicenseSetting("LicenseSeats", ref value, 0));
            Assert.Equal("4", value);
            // Units lives in the user file, so the system lookup fails.
            Assert.False(reader.ReadSystemSetting("OptionUnits", ref value, 0));

            Assert.Single(reader.ReadAllUserSettings());
            Assert.Single(reader.ReadAllSystemSettings());
            Assert.Single(reader.ReadAllLicenseSettings());
            Assert.Single(reader.ReadAllSettingsFromJsonFile(otherFile));
            // The default file was never written in this test, so the list is null rather than
            // empty.
            Assert.Null(reader.ReadAllSettingsFromJsonFile(defaultFile));

            Assert.True(reader.SettingExists(userFile, "OptionUnits"));
            Assert.True(reader.SettingExists(systemFile, "OptionProbes"));
            Assert.True(reader.SettingExists(otherFile, "OtherEntry"));
            // otherFile holds only OtherEntry, so OptionUnits is not found there.
            Assert.False(reader.SettingExists(otherFile, "OptionUnits"));
        }

        [Fact]
        public void WriterAddsAndUpdatesSettings()
        {
            Start();
            // For the user file this changes only the cached list, so the file does not exist yet,
            // though the reader already sees the value.
            writer.WriteToJsonFile(userFile, Make("Option", "Units", "1"));
            // otherFile belongs to no category, and its write is already visible to OnDisk.
            writer.WriteToJsonFile(otherFile, Make("Other", "Entry", "a"));
            Assert.False(File.Exists(userFile));
            Assert.Equal("1", reader.ReadFromJsonFile(userFile, "OptionUnits", 0));
            Assert.Equal("a", OnDisk(otherFile, "OtherEntry"));

            // Units already exists, so its value stays "1"; Speed is new and is added.
            writer.WriteUserSettingIfNotExist(Make("Option", "Units", "2"));
            writer.WriteUserSettingIfNotExist(Make("Option", "Speed", "10"));
            Assert.Equal("1", reader.ReadFromJsonFile(userFile, "OptionUnits", 0));
            Assert.Equal("10", reader.ReadFromJsonFile(userFile, "OptionSpeed", 0));

            // UpdateSetting replaces a matching key or adds a new one, for category and other
            // files alike.
            writer.UpdateSetting(userFile, Make("Option", "Units", "3"));
            writer.UpdateSetting(otherFile, Make("Other", "Entry", "b"));
            writer.UpdateSetting(otherFile, Make("Other", "New", "c"));
            Assert.Equal("3", reader.ReadFromJsonFile(userFile, "OptionUnits", 0));
            Assert.Equal("b", OnDisk(otherFile, "OtherEntry"));
            Assert.Equal("c", OnDisk(otherFile, "OtherNew"));

            writer.UpdateUserSetting(Make("Option", "Speed", "20"));
            writer.UpdateSystemSetting(Make("Option", "Probes", "/probes"));
            writer.UpdateLicenseSetting(Make("License", "Seats", "4"));
            Assert.Equal("20", reader.ReadFromJsonFile(userFile, "OptionSpeed", 0));
            Assert.Equal("/probes", reader.ReadFromJsonFile(systemFile, "OptionProbes", 0));
            // The user list now holds Units and Speed, and nothing more.
            Assert.Equal(2, reader.ReadAllUserSettings().Count);
            string value = null;
            Assert.True(reader.ReadLicenseSetting("LicenseSeats", ref value, 0));
            Assert.Equal("4", value);
        }

        [Fact]
        public void DeleteRemovesOneOrAllSettings()
        {
            Start();
            WriteFile(systemFile, Make("Option", "Probes", "/probes"), Make("Option", "Speed", "10"));
            WriteFile(otherFile, Make("Other", "Entry", "a"), Make("Other", "New", "b"));

            // The key matches regardless of case. A second delete returns false because nothing
            // matches any more.
            Assert.True(writer.DeleteSetting(systemFile, "optionprobes"));
            Assert.False(writer.DeleteSetting(systemFile, "OptionProbes"));
            Assert.False(reader.SettingExists(systemFile, "OptionProbes"));
            Assert.True(writer.DeleteSetting(otherFile, "OtherEntry"));
            // Deleting from a file outside the categories is already visible on disk.
            Assert.Null(OnDisk(otherFile, "OtherEntry"));

            // DeleteSettings empties the lists; after the save, each file reads back as an empty
            // list rather than null.
            writer.DeleteSettings(systemFile);
            writer.DeleteSettings(otherFile);
            PcdmisSettingsBase.SaveUpdatedSettings();
            Assert.Empty(reader.ReadAllSettingsFromJsonFile(systemFile));
            Assert.Empty(reader.ReadAllSettingsFromJsonFile(otherFile));

            // An emptied list is what gets saved, not the file it was read from.
            WriteFile(userFile, Make("Option", "Units", "1"), Make("Option", "Speed", "10"));
            writer.DeleteSettings(userFile);
            Assert.False(reader.SettingExists(userFile, "OptionUnits"));
            // The emptied user list gets only Mode, so the save writes Mode without the seeded
            // Units.
            writer.UpdateSetting(userFile, Make("Option", "Mode", "1"));
            PcdmisSettingsBase.SaveUpdatedSettings();
            Assert.Null(OnDisk(userFile, "OptionUnits"));
            writer.DeleteSettings(userFile);
            // Emptied again and given Speed, so after the save the file holds Speed but no longer
            // Mode.
            writer.WriteToJsonFile(userFile, Make("Option", "Speed", "20"));
            PcdmisSettingsBase.SaveUpdatedSettings();
            Assert.Null(OnDisk(userFile, "OptionMode"));
            Assert.Equal("20", OnDisk(userFile, "OptionSpeed"));
        }

        [Fact]
        public void DefaultValuesAreWrittenAsIndentedJsonWithEnumNames()
        {
            Start();
            Setting setting = Make("Option", "Units", "1");
            setting.DataType = DataTypes.Integer;
            WriteFile(otherFile, setting);

            // Elements are indented by two spaces, and the enum is written by name; the last line
            // checks it reads back as the same value.
            Assert.Contains("\n  {", File.ReadAllText(otherFile));
            Assert.Contains("\"DataType\": \"Integer\"", File.ReadAllText(otherFile));
            Assert.Equal(DataTypes.Integer, reader.ReadAllSettingsFromJsonFile(otherFile)[0].DataType);
        }

        [Fact]
        public void SaveWritesOnlyChangedLists()
        {
            Start();
            WriteFile(systemFile, Make("Option", "Probes", "/probes"));
            // Loading the system list does not count as a change.
            reader.ReadAllSystemSettings();
            writer.UpdateUserSetting(Make("Option", "Units", "1"));
            writer.UpdateLicenseSetting(Make("License", "Seats", "4"));
            // Deleting the file lets the test show that the unchanged system list is not written
            // back.
            File.Delete(systemFile);

            PcdmisSettingsBase.SaveUpdatedSettings();
            Assert.Equal("1", OnDisk(userFile, "OptionUnits"));
            Assert.Equal("4", OnDisk(licenseFile, "LicenseSeats"));
            Assert.False(File.Exists(systemFile));

            writer.UpdateSystemSetting(Make("Option", "Speed", "10"));
            // The background save is only awaited through polling.
            PcdmisSettingsBase.SaveUpdatedSettingsAsync();
            Assert.True(SavedInBackground(systemFile, "OptionSpeed", "10"));

            // A save that fails keeps the changes for the next one.
            string missing = Path.Combine(Path.GetDirectoryName(userFile), "Missing");
            // These folders do not exist yet, so the first save fails. No exception escapes to the
            // test.
            PcdmisSettingsManager.UserSettingFileName = Path.Combine(missing, "UserSettings.json");
            PcdmisSettingsManager.SystemSettingFileName = Path.Combine(missing, "SystemSettings.json");
            PcdmisSettingsManager.LicenseFileName = Path.Combine(missing, "License.json");
            writer.UpdateUserSetting(Make("Option", "Units", "2"));
            writer.UpdateSystemSetting(Make("Option", "Speed", "20"));
            writer.UpdateLicenseSetting(Make("License", "Seats", "5"));
            PcdmisSettingsBase.SaveUpdatedSettings();
            Directory.CreateDirectory(missing);
            // With the folder created, this save writes all three lists, carrying the changes kept
            // from the failed save.
            PcdmisSettingsBase.SaveUpdatedSettings();
            Assert.Equal("2", OnDisk(PcdmisSettingsManager.UserSettingFileName, "OptionUnits"));
            Assert.Equal("20", OnDisk(PcdmisSettingsManager.SystemSettingFileName, "OptionSpeed"));
            Assert.Equal("5", OnDisk(PcdmisSettingsManager.LicenseFileName, "LicenseSeats"));
        }
    }
}
