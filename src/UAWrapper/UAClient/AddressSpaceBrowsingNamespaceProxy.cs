/*
 * Wraps another IAddressSpaceBrowsing and translates node ids with a NamespaceMapper, so callers
 * use runtime client ids while the wrapped service sees server ids. Each call casts the incoming
 * identifier to NodeIdentifier, maps it to the server id and forwards it. Browsing also maps each
 * returned element id back to a client id. An InvalidCastException anywhere in a call becomes a
 * ServiceException with E_FAIL.
 */
using System.Collections.Generic;

namespace UAWrapper.UAClient
{
	internal class AddressSpaceBrowsingNamespaceProxy : IAddressSpaceBrowsing, IClientService
	{
		private IAddressSpaceBrowsing m_target;

		private NamespaceMapper m_mapper;

		internal AddressSpaceBrowsingNamespaceProxy(IAddressSpaceBrowsing target, NamespaceMapper namespaceMapper)
		{
			m_target = target;
			m_mapper = namespaceMapper;
		}

		public List<Element> BrowseElements(IUniqueElementIdentifier elementIdentifier)
		{
			try
			{
				// Only NodeIdentifier ids are accepted; any other identifier type ends in the
				// catch below.
				NodeIdentifier runtimeClientId = (NodeIdentifier) elementIdentifier;
				NodeIdentifier serverId = m_mapper.MapToServerId(runtimeClientId);

				List<Element> serverElements = m_target.BrowseElements(serverId);

				// map all server node ids to runtime client node ids
				List<Element> runtimeClientElements = new List<Element>();
				foreach (Element serverElement in serverElements)
				{
					// This cast also falls under the catch, so a non-NodeIdentifier id returned by
					// the target gets the same error as a bad argument.
					serverId = (NodeIdentifier) serverElement.Id;
					runtimeClientId = m_mapper.MapToRuntimeClientId(serverId);
					// Only the id is translated; the display name, type and child flag are copied
					// unchanged.
					Element runtimeClientElement = new Element(runtimeClientId, serverElement.DisplayName, serverElement.Type, serverElement.HasChildren);

					runtimeClientElements.Add(runtimeClientElement);
				}
				return runtimeClientElements;
			}
			catch (System.InvalidCastException ex)
			{
				throw new ServiceException(ResultIds.E_FAIL, "Unexpected element identifier type: " + ex.Message);
			}
		}

		public List<AttributeDescription> QueryAvailableAttributes(IUniqueElementIdentifier elementIdentifier)
		{
			try
			{
				NodeIdentifier runtimeClientId = (NodeIdentifier) elementIdentifier;
				NodeIdentifier serverId = m_mapper.MapToServerId(runtimeClientId);

				// The attribute list is returned as the target gives it, with no id mapping.
				return m_target.QueryAvailableAttributes(serverId);
			}
			catch (System.InvalidCastException ex)
			{
				throw new ServiceException(ResultIds.E_FAIL, "Unexpected element identifier type: " + ex.Message);
			}
		}

		public AttributeValuesResult QueryAttributeValues(IUniqueElementIdentifier elementIdentifier, List<int> attributeIdentifiers)
		{
			try
			{
				NodeIdentifier runtimeClientId = (NodeIdentifier) elementIdentifier;
				NodeIdentifier serverId = m_mapper.MapToServerId(runtimeClientId);

				// Attribute identifiers pass through untranslated; only the element id is mapped.
				return m_target.QueryAttributeValues(serverId, attributeIdentifiers);
			}
			catch (System.InvalidCastException ex)
			{
				throw new ServiceException(ResultIds.E_FAIL, "Unexpected element identifier type: " + ex.Message);
			}
		}
	}
}
