using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Attribute;

namespace CydaNia.Data.AdminTypes.Attribute
{
    /// <summary>
    /// A device attribute: its id, its name (the ServerSharedResources text "AttributeId" + member) and its value.
    /// </summary>
    public class PSAttribute
    {
        /// <summary>
        /// The value may be null, as it is when AttributeDataAccess reads an attribute.
        /// </summary>
        public PSAttribute(AttributeId attributeId, string attributeValue)
        {
            AttributeId = attributeId;
            AttributeValue = attributeValue;
        }

        /// <summary>The attribute's row in the Attributes table; null for one not read from there.</summary>
        public int? AttributeIndex { get; set; }

        public AttributeId AttributeId { get; private set; }

        public string AttributeValue { get; private set; }

        /// <summary>
        /// Looked up on every read and never stored.
        /// </summary>
        public string AttributeName
        {
            get { return MaFormat.FormatEnum(ServerSharedResources.ResourceManager, AttributeId); }
        }
    }
}
