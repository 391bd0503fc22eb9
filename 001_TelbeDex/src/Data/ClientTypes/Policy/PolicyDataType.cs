/*
 * Numbers the value types of a policy: 1 to 51 once each, plus File and Directory at 0x100 and
 * 0x200. Several members differ only in case, such as List and LIST or Enum and ENUM, and they
 * carry different values, so names must be parsed case-sensitively to tell them apart.
 */
namespace CydaNia.Data.ClientTypes.Policy
{
    /// <summary>
    /// The type of the values a policy takes.
    /// </summary>
    public enum PolicyDataType
    {
        Boolean = 1,
        MultiBoolean = 2,
        UnicodeString = 3,
        UnicodeText = 4,
        Integer = 5,

        List = 6,
        CharTypeFlags = 7,
        String = 8,
        Enum = 9,

        Type = 10,
        Numeric = 11,
        BitField = 12,
        ULong = 13,
        Flag = 14,
        Blob = 15,
        Image = 16,

        NODE = 17,
        BOOL = 18,
        LIST = 19,
        ENUM = 20,
        PATH = 21,
        RANGE = 22,
        STRING = 23,

        BooleanAttribute = 24,
        Flags = 25,
        MultiLineString = 26,

        Char = 27,
        Enumerator = 28,
        /// <summary>
        /// File and Directory sit outside the run, which resumes at 29 with UPT_Boolean.
        /// </summary>
        File = 0x100,
        Directory = 0x200,

        UPT_Boolean = 29,
        UPT_Number = 30,
        UPT_Checkbox = 31,
        UPT_Enumeration = 32,

        CollectionString = 33,
        CollectionEnum = 34,
        Section = 35,

        TIMESPAN = 36,
        LOCALETYPE_ENUM = 37,
        PLAINTEXT = 38,

        Complex = 39,
        Number = 40,
        IPAddress = 41,
        MultipleChoice = 42,
        MultipleSelect = 43,
        Folder = 44,
        BOOLEAN = 45,
        INTEGER = 46,

        SingleSelection = 47,
        CheckBox = 48,
        NoValue = 49,
        MultiLineText = 50,
        Text = 51
    }
}
