namespace CydaNia.Data.ClientTypes.Attribute
{
    /// <summary>
    /// Identifies an attribute (the AttributeId of the Attributes table).
    /// </summary>
    public enum AttributeId
    {
    }
}
