namespace CydaNia.Data
{
    /// <summary>
    /// The type of a command parameter; several names stand for one SQL Server type.
    /// </summary>
    public enum MAParameterDataType
    {
        Int,
        Integer,
        INTEGER,
        String,
        STRING,
        NVarChar,
        MAChar,
        Boolean,
        Bool,
        DateTime,
        VarBinary,
        VarBinaryMax,
        Binary,
        Byte,
        ByteArray,
        Raw
    }
}
