namespace CydaNia.Data.ClientTypes.Attribute
{
    /// <summary>
    /// Identifies an attribute (the AttributeId of the Attributes table): the device attributes named by id,
    /// whose names come from the resources (they replace the old "DataArmor Version" and "FileArmor Version").
    /// </summary>
    public enum AttributeId
    {
        /// <summary>
        /// These ids are the stored AttributeId values, so the numbers must not change.
        /// </summary>
        FullDiskEncryptionVersion = 1,
        FileEncryptionVersion = 2
    }
}
