/*
 * Holds a fixed catalogue of eleven attribute descriptors as static instances. Each pairs a
 * numeric id with the VARIANT type its value is given as and a display text.
 * AllAvailableAttributes gathers these same instances in ascending id order, so code that
 * enumerates it and code that names a field directly get identical objects. Because no Equals is
 * overridden, such code can compare descriptors by reference. Only the constructor assigns the
 * fields and the properties only read them, so a descriptor never changes once built.
 */
using System.Runtime.InteropServices;

namespace UAWrapper
{
    /// <summary>
    /// Describes an OPC DA item property: its id, VARIANT type and description.
    /// </summary>
    internal class AttributeDescription
    {
        internal static readonly AttributeDescription CanonicalDataType = new AttributeDescription(1, VarEnum.VT_I2, "Item Canonical DataType");
        /// <summary>
        /// Value alone is declared VT_VARIANT, so its VARIANT may carry any type; every other entry
        /// names one concrete type.
        /// </summary>
        internal static readonly AttributeDescription Value = new AttributeDescription(2, VarEnum.VT_VARIANT, "Item Value");
        internal static readonly AttributeDescription Quality = new AttributeDescription(3, VarEnum.VT_I2, "Item Quality");
        internal static readonly AttributeDescription Timestamp = new AttributeDescription(4, VarEnum.VT_DATE, "Item Timestamp");
        internal static readonly AttributeDescription AccessRights = new AttributeDescription(5, VarEnum.VT_I4, "Item Access Rights");
        internal static readonly AttributeDescription ServerScanRate = new AttributeDescription(6, VarEnum.VT_R4, "Server Scan Rate");
        /// <summary>
        /// Ids jump from 6 to 100 and later to 5100, so a descriptor must be found by comparing Id,
        /// never by using the id as an array index.
        /// </summary>
        internal static readonly AttributeDescription EUUnits = new AttributeDescription(100, VarEnum.VT_BSTR, "EU Units");
        internal static readonly AttributeDescription ItemDescription = new AttributeDescription(101, VarEnum.VT_BSTR, "Item Description");
        internal static readonly AttributeDescription HighEU = new AttributeDescription(102, VarEnum.VT_R8, "High EU");
        internal static readonly AttributeDescription LowEU = new AttributeDescription(103, VarEnum.VT_R8, "Low EU");
        internal static readonly AttributeDescription BrowseName = new AttributeDescription(5100, VarEnum.VT_BSTR, "Browse Name");

        /// <summary>
        /// Every attribute an element may offer.
        /// </summary>
        internal static readonly AttributeDescription[] AllAvailableAttributes = new AttributeDescription[]
        {
            CanonicalDataType, Value, Quality, Timestamp, AccessRights, ServerScanRate,
            EUUnits, ItemDescription, HighEU, LowEU, BrowseName
        };

        private int m_id;
        private VarEnum m_dataType;
        private string m_description;

        /// <summary>
        /// Callers in the assembly may build further descriptors; these are not part of
        /// AllAvailableAttributes and are never reference-equal to the static ones.
        /// </summary>
        internal AttributeDescription(int id, VarEnum dataType, string description)
        {
            m_id = id;
            m_dataType = dataType;
            m_description = description;
        }

        internal int Id
        {
            get { return m_id; }
        }

        internal VarEnum DataType
        {
            get { return m_dataType; }
        }

        internal string Description
        {
            get { return m_description; }
        }
    }
}
