/*
 * Binds the generic NS entry enumeration to an address-space browsing service: filtering, sorting
 * and entry conversion come from the base class, and this class only answers attribute-value
 * requests by forwarding them to that service.
 */
using System.Collections.Generic;
using Siemens.MELBOURNE_Lib;

namespace UAWrapper.RuntimeServer
{
    internal class ElementEnumerator : AbstractNSEntryEnumerator
    {
        private IAddressSpaceBrowsing m_addressSpaceBrowsingService;

        internal ElementEnumerator(List<Element> elements, string filter, NS2_BrowseModeConstants browseMode, 
            IAddressSpaceBrowsing addressSpaceBrowsingService)
            : base(elements, filter, browseMode)
        {
            m_addressSpaceBrowsingService = addressSpaceBrowsingService;
        }

        protected override AttributeValuesResult QueryAttributeValues(IUniqueElementIdentifier elementIdentifier,
            List<int> attributeIdentifiers)
        {
            return m_addressSpaceBrowsingService.QueryAttributeValues(elementIdentifier, attributeIdentifiers);
        }
    }
}
