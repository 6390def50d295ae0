using System;
using System.Collections.Generic;
using System.Threading;
using Opc.Ua;
using Opc.Ua.Client;

namespace UAWrapper.UAClient
{
   /// <summary>
   /// Contains functionality to browse the information model of a server
   /// </summary>
   class AddressSpaceBrowsingService : IAddressSpaceBrowsing, IClientService, IConnectionUser
   {
       private Opc.Ua.NamespaceTable m_serverTable; 
       private Opc.Ua.Client.Session m_session; 
       private Opc.Ua.Client.NodeCache m_nodeCache;
       private object m_cacheLock = new object();
       private ReaderWriterLock m_sessionLock = new ReaderWriterLock();
       private Dictionary<NodeClass, NodeMapper> m_nodeMappers = new Dictionary<NodeClass, NodeMapper>();

       /// <summary>
       /// Constructor
       /// </summary>
       internal AddressSpaceBrowsingService()
       {
           // Only Object and Variable nodes are supported. Every other node class is rejected by
           // browsing and the queries, or skipped when building elements.
           m_nodeMappers.Add(NodeClass.Object, new ObjectNodeMapper());
           m_nodeMappers.Add(NodeClass.Variable, new VariableNodeMapper());
       }

        #region IAddressSpaceBrowsing members

        /// <summary>
        /// Browses the address space and returns available elements of a certain element identifier (node)
        /// </summary>
        /// <param name="elementIdentifier">Node that is to be browsed. If null, the root elements are returned.</param>
        /// <returns>List of available elements</returns>
        public List<Element> BrowseElements(IUniqueElementIdentifier elementIdentifier)
        {
            lock (m_cacheLock)
            {
                // The reader lock waits at most 500 ms for a connection change holding the writer
                // lock. Taking m_cacheLock first and the reader lock second keeps one order across
                // all three public methods. OnConnectionOpened and OnConnectionClosed take only
                // the writer lock, so they cannot wait on m_cacheLock.
                m_sessionLock.AcquireReaderLock(500);
                try
                {
                    if (m_nodeCache == null)
                    {
                        throw new ServiceException(Result.E_FAIL, "Elements could not be browsed since the node cache is unavailable.");
                    }

                    // Only NodeIdentifier implementations are accepted; any other
                    // IUniqueElementIdentifier fails this cast.
                    NodeIdentifier nodeIdentifier = (NodeIdentifier)elementIdentifier;
                    Opc.Ua.INode browsedNode = m_nodeCache.Find(Opc.Ua.NodeId.ToExpandedNodeId(nodeIdentifier, m_serverTable));

                    if (browsedNode != null)
                    {
                        return BrowseNodes(browsedNode);
                    }
                    else
                    {
                        // The constant is above int.MaxValue, so unchecked is needed to
                        // reinterpret its bit pattern as a negative int.
                        throw new ServiceException(unchecked((int)0xC0048101), String.Format("The requested element \"{0}\" could not be found.", nodeIdentifier.ToString()));
                    }
                }
                catch (Opc.Ua.ServiceResultException e)
                {
                    // Status codes raised by the UA stack are translated into the wrapper's own
                    // result codes before they reach the caller.
                    throw new ServiceException(ServiceResultConverter.UAStatusToServiceResult(e.StatusCode));
                }
                finally
                {
                    m_sessionLock.ReleaseReaderLock();
                }
            }
        }

        /// <summary>
        /// Queries all available attributes of an element identifier (node)
        /// </summary>
        /// <param name="elementIdentifier">Node for which the attributes should be determined.</param>
        /// <returns>List of available attributes of the element identifier (node)</returns>
        public List<AttributeDescription> QueryAvailableAttributes(IUniqueElementIdentifier elementIdentifier)
        {
            lock (m_cacheLock)
            {
                m_sessionLock.AcquireReaderLock(500);
                try
                {
                    if (m_nodeCache == null)
                    {
                        throw new ServiceException(Result.E_FAIL, "Attributes could not be queried since the node cache is unavailable.");
                    }

                    NodeIdentifier nodeIdentifier = (NodeIdentifier)elementIdentifier;
                    Opc.Ua.ExpandedNodeId expandedNodeId = Opc.Ua.NodeId.ToExpandedNodeId(nodeIdentifier, m_serverTable);
                    Opc.Ua.INode browsedNode = m_nodeCache.Find(expandedNodeId);
                    if (browsedNode != null)
                    {
                        // Node classes without a mapper report failure instead of an empty
                        // attribute list.
                        if (m_nodeMappers.ContainsKey(browsedNode.NodeClass))
                        {
                            NodeMapper mapper = m_nodeMappers[browsedNode.NodeClass];
                            return mapper.GetAvailableAttributes(expandedNodeId, m_nodeCache);
                        }
                        else
                        {
                            throw new ServiceException(Result.E_FAIL, "The requested node type is not supported.");
                        }   
                    }
                    else
                    {
                        throw new ServiceException(unchecked((int)0xC0048101), String.Format("The requested element \"{0}\" could not be found.", nodeIdentifier.ToString()));
                    }
                }
                catch (Opc.Ua.ServiceResultException e)
                {
                    throw new ServiceException(ServiceResultConverter.UAStatusToServiceResult(e.StatusCode));
                }
                finally
                {
                    m_sessionLock.ReleaseReaderLock();
                }
            }
        }

        /// <summary>
        /// Queries attributes values for a given element identifier (node) and for a list of attributes identifiers
        /// </summary>
        /// <param name="elementIdentifier">Node for which the attributes should be queried</param>
        /// <param name="attributeIdentifiers">List of attribute identifiers to query.</param>
        /// <returns>Attribute values and service results. The service results signal if the value was queried successfully.</returns>
        public AttributeValuesResult QueryAttributeValues(IUniqueElementIdentifier elementIdentifier, List<int> attributeIdentifiers)
        {
            lock (m_cacheLock)
            {
                m_sessionLock.AcquireReaderLock(500);
                try
                {
                    if(m_nodeCache == null)
                    {
                        throw new ServiceException(Result.E_FAIL, "Attributes values could not be queried since the node cache is unavailable.");
                    }

                    NodeIdentifier nodeIdentifier = (NodeIdentifier)elementIdentifier;
                    Opc.Ua.ExpandedNodeId expandedNodeId = Opc.Ua.NodeId.ToExpandedNodeId(nodeIdentifier, m_serverTable);
                    Opc.Ua.INode browsedNode = m_nodeCache.Find(expandedNodeId);
                    if (browsedNode != null)
                    {
                        if (m_nodeMappers.ContainsKey(browsedNode.NodeClass))
                        {
                            NodeMapper mapper = m_nodeMappers[browsedNode.NodeClass];
                            // Values are read through the live session, whereas the attribute list
                            // above comes from the node cache.
                            return mapper.GetAttributeValues(expandedNodeId, attributeIdentifiers, m_session);
                        }
                        else
                        {
                            throw new ServiceException(Result.E_FAIL, "The requested node type is not supported.");
                        }
                    }
                    else
                    {
                        throw new ServiceException(unchecked((int)0xC0048101), String.Format("The requested element \"{0}\" could not be found.", nodeIdentifier.ToString()));
                    }
                }
                catch (Opc.Ua.ServiceResultException e)
                {
                    throw new ServiceException(ServiceResultConverter.UAStatusToServiceResult(e.StatusCode));
                }
                finally
                {
                    m_sessionLock.ReleaseReaderLock();
                }
            }
        }

        #endregion

        #region IConnectionUser Members

        public void OnConnectionOpened(Opc.Ua.Client.Session session)
        {
            m_sessionLock.AcquireWriterLock(Timeout.Infinite);

            // All three fields are replaced under one writer lock, so a reader never sees the
            // cache of one session next to the namespace table or session of another.
            m_nodeCache = session.NodeCache;
            m_serverTable = session.NamespaceUris;
            m_session = session;

            m_sessionLock.ReleaseWriterLock();
        }

        public void OnConnectionClosed()
        {
            // Blocks until every reader in progress has released, so no browse keeps using the
            // session after this returns.
            m_sessionLock.AcquireWriterLock(Timeout.Infinite);

            m_nodeCache = null;
            m_serverTable = null;
            m_session = null;

            m_sessionLock.ReleaseWriterLock();
        }

        #endregion

        /// <summary>
        /// Browses the node and returns all available elements
        /// </summary>
        /// <param name="nodeToBrowse">Node that is to be browsed</param>
        /// <returns>List of all available elements</returns>
        private List<Element> BrowseNodes(Opc.Ua.INode nodeToBrowse)
        {
            // Monitor locks are reentrant, so taking m_cacheLock again is harmless when called
            // from BrowseElements, which already holds it.
            lock (m_cacheLock)
            {
                Opc.Ua.NodeClass nodeClass = nodeToBrowse.NodeClass;
                if (!m_nodeMappers.ContainsKey(nodeClass))
                {
                    throw new ServiceException(unchecked((int)0xC0048002), "The requested node type cannot be browsed.");
                }
                NodeMapper mapper = m_nodeMappers[nodeClass];
                List<Opc.Ua.INode> browsedNodes = new List<Opc.Ua.INode>();
                foreach (Opc.Ua.NodeId referenceType in mapper.SupportedReferenceTypes)
                {
                    // Follows forward references only (isInverse false) and includes subtypes of
                    // each reference type. A node reached through several types is added once per
                    // type, in the order of SupportedReferenceTypes.
                    IList<Opc.Ua.INode> referencedNodes = m_nodeCache.FindReferences(nodeToBrowse.NodeId, referenceType, false, true);
                    browsedNodes.AddRange(referencedNodes);
                }
                return CreateElementsFromNodes(browsedNodes);
            }
        }

        /// <summary>
        /// Creates elements from Opc.Ua nodes for deliverance to the client
        /// </summary>
        /// <param name="browsedNodes">Nodes that were browsed.</param>
        /// <returns>Elements created from these nodes.</returns>
        private List<Element> CreateElementsFromNodes(List<Opc.Ua.INode> browsedNodes)
        {
            List<Element> elements = new List<Element>();
            Dictionary<string, string> displayNames = new Dictionary<string, string>(); // Keeps track of display names used, so that they can be unambiguous 
            foreach (Opc.Ua.INode browsedNode in browsedNodes)
            {
                // Nodes of a class without a mapper are silently left out of the result rather
                // than failing the browse.
                if (m_nodeMappers.ContainsKey(browsedNode.NodeClass))
                {
                    NodeMapper mapper = m_nodeMappers[browsedNode.NodeClass];
                    ElementType elementType = mapper.ElementType;
                    // This flag tells the client whether the element can be expanded. It costs up
                    // to one cache lookup per supported reference type for every child.
                    bool subElementsTest = HasReferencedNodes(browsedNode, mapper.SupportedReferenceTypes);
                    NodeIdentifier elementIdentifier = new NodeIdentifier(Opc.Ua.ExpandedNodeId.ToNodeId(browsedNode.NodeId, m_serverTable));
                    string displayName = GenerateUniqueDisplayName(browsedNode.DisplayName.Text, displayNames);
                    // The chosen name must be recorded before the next node is handled, otherwise
                    // a second duplicate would get the same suffix. For example, "Temp", "Temp",
                    // "Temp_1" yield "Temp", "Temp_1", "Temp_1_1".
                    displayNames.Add(displayName, displayName);
                    Element element = new Element(elementIdentifier, displayName, elementType, subElementsTest);
                    elements.Add(element);
                }
            }
            return elements;
        }

        /// <summary>
        /// Tests if the node has any sub nodes accessible via any of the passed reference types
        /// </summary>
        /// <param name="node">Node for which the references test should be performed.</param>
        /// <param name="referenceTypes">Reference types that are considered when testing the references.</param>
        /// <returns>Result of the test.</returns>
        private bool HasReferencedNodes(Opc.Ua.INode node, List<Opc.Ua.NodeId> referenceTypes)
        {
            lock (m_cacheLock)
            {
                foreach (Opc.Ua.NodeId referenceType in referenceTypes)
                {
                    IList<Opc.Ua.INode> referencedNodes = m_nodeCache.FindReferences(node.NodeId, referenceType, false, true);
                    // Stops at the first reference type that has any target, so later types are
                    // not queried.
                    if (referencedNodes.Count > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Generates unambiguous display name that can be returned without further modification to the client
        /// </summary>
        /// <param name="displayName">Display name to be analyzed for whether it must be modified</param>
        /// <param name="displayNames">Display names that are already in use.</param>
        /// <returns>Unambiguous display name to be returned to the client.</returns>
        private string GenerateUniqueDisplayName(string displayName, Dictionary<string, string> displayNames)
        {
            string generatedDisplayName = null;
            if (!displayNames.ContainsKey(displayName)) // Check if already an identically named element has been browsed
            {
                generatedDisplayName = displayName;
            }
            else
            {
                // Create unused display name by adding a number to the existing display name
                int i = 1;
                bool unusedNameFound = false;
                while (!unusedNameFound)
                {
                    // Suffixes start at 1 and count upward until a free name is found. The loop
                    // always ends because the dictionary holds finitely many names.
                    string newDisplayName = String.Format("{0}_{1}", displayName, i.ToString());
                    if (!displayNames.ContainsKey(newDisplayName))
                    {
                        generatedDisplayName = newDisplayName;
                        unusedNameFound = true;
                    }
                    i++;
                }
            }
            return generatedDisplayName;
        }
   }
}
