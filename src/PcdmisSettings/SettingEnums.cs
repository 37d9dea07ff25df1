namespace PcdmisSettings
{
    /// <summary>Settings'in Data Type, Access Level, Group gibi özelliklerinin değerlerini barındırır.</summary>
    public enum DataTypes
    {
        /// <summary>Integer</summary>
        Integer,

        /// <summary>Boolean</summary>
        Boolean,

        /// <summary>String</summary>
        String,

        /// <summary>DWord</summary>
        DWord,

        /// <summary>Double</summary>
        Double,

        /// <summary>Position</summary>
        Position,

        /// <summary>ColorRef</summary>
        ColorRef,

        /// <summary>Byte</summary>
        Byte,

        /// <summary>CString</summary>
        CString,

        /// <summary>Cpoint3</summary>
        Cpoint3,

        /// <summary>Binary</summary>
        Binary,

        /// <summary>Word</summary>
        Word
    }

    /// <summary>Updatable veya direct updatable olan settings'lerin değerlerinin değiştirilebileceğinin göstergesi.</summary>
    public enum AccessLevel
    {
        /// <summary>Administrator</summary>
        Administrator,
        /// <summary>User</summary>
        User
    }

    /// <summary>Değeri bool tipinde olan settings için hangi grupta olduğunu gösterir.</summary>
    public enum Group
    {
        /// <summary>Bu değere padir olan settings tipi User'dır.</summary>
        User,
        /// <summary>Bu değere padir olan settings tipi Machine'dir.</summary>
        Machine
    }
}
