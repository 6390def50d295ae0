using System.Collections.Generic;
using UAWrapper.Utilities;

namespace UAWrapper
{
    /// <summary>
    /// This interface defines the methods to browse througth the address space of a provider.
    /// </summary>
    internal interface IAddressSpaceBrowsing : UAWrapper.UAClient.IClientService
    {
        /// <summary>
        /// This operation gets a list for the description of one or more entries in the address space.
        /// </summary>
        /// <param name="elementIdentifier">Specifies the object for which the functionality is required.</param>
        /// <returns></returns>
        List<Element> BrowseElements(IUniqueElementIdentifier elementIdentifier);        

        /// <summary>
        /// The available parameters for the requested entries are returned.
        /// </summary>
        /// <param name="elementIdentifier">Specifies the object for which the functionality is required.</param>        
        /// <returns></returns>
        List<AttributeDescription> QueryAvailableAttributes(IUniqueElementIdentifier elementIdentifier);

        /// <summary>
        /// Reads the values of the requested attributes of an element.
        /// </summary>
        /// <param name="elementIdentifier">The unique element identifier for the requested element</param>
        /// <param name="attributeIdentifiers">The list of identifiers for the attributes to read.</param>
        /// <returns>The values of the requested attributes.</returns>
        AttributeValuesResult QueryAttributeValues(IUniqueElementIdentifier elementIdentifier, List<int> attributeIdentifiers);
    }
}
