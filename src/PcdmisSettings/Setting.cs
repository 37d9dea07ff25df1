/*
 * Holds one settings entry as plain get/set properties that are serialized to and read from the
 * JSON settings files. SearchKey is the property the writer matches on, and DefaultValues is the
 * only property its update methods replace; Copy overwrites every property from another instance.
 */
namespace PcdmisSettings
{
    using System.Linq;

    /// <summary>
    /// Class containing Pcdmis setting.
    /// </summary>
    public class Setting
    {
        public string Section { get; set; }

        public string Entry { get; set; }

        /// <summary>
        /// Compared with invariant, case-insensitive equality whenever the writer looks up, updates
        /// or deletes settings.
        /// </summary>
        public string SearchKey { get; set; }

        public string GuidEntry { get; set; }

        public string Description { get; set; } 

        public string DisplayValue { get; set; }

        public DataTypes DataType { get; set; } 

        public AccessLevel AccessLevel { get; set; } 

        public Group Group { get; set; }

        public bool IsEnabled { get; set; }

        public string Units { get; set; }

        public string OriginalValue { get; set; }

        public string MaxAllowedValue { get; set; }

        public string MinAllowedValue { get; set; }

        public string[] DefaultValues { get; set; }

        /// <summary>
        /// Copy one setting from Input Setting.
        /// </summary>
        /// <param name="inputSetting">Input Setting.</param>
        internal void Copy(Setting inputSetting)
        {
            // A null inputSetting, or one whose DefaultValues is null, throws
            // NullReferenceException, possibly after some properties have already been copied.
            Section = inputSetting.Section;
            Entry = inputSetting.Entry;
            SearchKey = inputSetting.SearchKey;
            GuidEntry = inputSetting.GuidEntry;
            Description = inputSetting.Description;
            DisplayValue = inputSetting.DisplayValue;
            DataType = inputSetting.DataType;
            AccessLevel = inputSetting.AccessLevel;
            Group = inputSetting.Group;
            IsEnabled = inputSetting.IsEnabled;
            Units = inputSetting.Units;
            OriginalValue = inputSetting.OriginalValue;
            MaxAllowedValue = inputSetting.MaxAllowedValue;
            MinAllowedValue = inputSetting.MinAllowedValue;
           
            // A new array is allocated, so later assigning an element in one setting's
            // DefaultValues leaves the other unchanged; the string elements themselves are shared.
            DefaultValues = new string[inputSetting.DefaultValues.Length];
            for (int i = 0; i < DefaultValues.Length; i++)
            {
                DefaultValues[i] = inputSetting.DefaultValues[i];
            }
        }
    }
}
