using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Opc.Ua;
using Opc.Ua.Client;

namespace UAWrapper.UAClient
{
    /// <summary>
    /// Maps the attribute and read/write capabilities that can be expected from the service 
    /// for a certain node type
    /// </summary>
    abstract class NodeMapper
    {
        /// <summary>
        /// Gets the supported reference types for the mapped node type.
        /// </summary>
        /// <value>The supported reference types.</value>
        internal abstract List<NodeId> SupportedReferenceTypes { get; }

        /// <summary>
        /// Gets the element type for the mapped node type.
        /// </summary>
        /// <value>The element type.</value>
        internal abstract ElementType ElementType { get; }

        /// <summary>
        /// Gets the available attributes of the node specified by the node id
        /// by fetching them from the specified cache.
        /// </summary>
        /// <param name="nodeId">The node id.</param>
        /// <param name="nodeCache">The node cache.</param>
        /// <returns>the list of available attributes</returns>
        internal abstract List<AttributeDescription> GetAvailableAttributes(
            ExpandedNodeId nodeId, 
            NodeCache nodeCache);
        
        /// <summary>
        /// Gets the attribute values of the node specified by the node id
        /// by fetching them from the specified session.
        /// </summary>
        /// <param name="nodeId">The node id.</param>
        /// <param name="attributeIds">The list of attribute ids indicating which attributes are requested.</param>
        /// <param name="session">The session.</param>
        /// <returns>attribute values and respecitive service results</returns>
        internal abstract AttributeValuesResult GetAttributeValues(
            ExpandedNodeId nodeId, 
            List<int> attributeIds,
            Session session);
    }

    /// <summary>
    /// Maps attribute values and capabilities of variable nodes (representing an Opc item)
    /// </summary>
    class VariableNodeMapper : NodeMapper
    {
        /// <summary>
        /// Filled once in the constructor and returned by reference. Callers share this list.
        /// </summary>
        private List<NodeId> m_supportedReferenceTypes = new List<NodeId>();

        /// <summary>
        /// Gets the supported reference types for the mapped variable node type, which is the "HasComponent" reference type.
        /// </summary>
        /// <value>
        /// List containing the reference type id for the "HasComponent" reference type.
        /// </value>
        internal override List<NodeId> SupportedReferenceTypes { get { return m_supportedReferenceTypes; } }

        /// <summary>
        /// Gets the element type for the mapped variable node type, which is <see cref="ElementType.Item"/>
        /// </summary>
        /// <value>
        ///   <see cref="ElementType.Item"/>.
        /// </value>
        internal override ElementType ElementType { get { return ElementType.Item; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="VariableNodeMapper"/> class.
        /// </summary>
        internal VariableNodeMapper()
        {
            // Variable nodes are reached only through HasComponent references.
            m_supportedReferenceTypes.Add(ReferenceTypeIds.HasComponent);
        }

        /// <summary>
        /// Gets the available attributes of the node specified by the node id
        /// by fetching them from the specified cache.
        /// </summary>
        /// <param name="nodeId">The node id.</param>
        /// <param name="nodeCache">The node cache.</param>
        /// <returns>the list of available attributes</returns>
        internal override List<AttributeDescription> GetAvailableAttributes(ExpandedNodeId nodeId, NodeCache nodeCache)
        {
            try
            {
                // A node that is not a VariableNode fails the cast below with
                // InvalidCastException, reported as E_FAIL.
                INode node = nodeCache.Find(nodeId);
                VariableNode variableNode = (VariableNode)node;
                List<AttributeDescription> attributes = new List<AttributeDescription>();
                // These five attributes are listed for every variable node. The remaining ones
                // depend on what the node or its properties provide.
                attributes.Add(AttributeDescription.CanonicalDataType);
                attributes.Add(AttributeDescription.Value);
                attributes.Add(AttributeDescription.Quality);
                attributes.Add(AttributeDescription.Timestamp);
                attributes.Add(AttributeDescription.AccessRights);
                // The server scan rate is offered only when the node supports the
                // MinimumSamplingInterval attribute.
                if (variableNode.SupportsAttribute(Opc.Ua.Attributes.MinimumSamplingInterval))
                {
                    attributes.Add(AttributeDescription.ServerScanRate);
                }
                // An item description is offered only when the attribute is supported and actually
                // set.
                if (variableNode.SupportsAttribute(Opc.Ua.Attributes.Description) && variableNode.Description != null)
                {
                    attributes.Add(AttributeDescription.ItemDescription);
                }
                attributes.Add(AttributeDescription.BrowseName);
                // The engineering units attribute is offered when a property with that browse name
                // exists.
                INode engineeringUnitsProperty = GetProperty(variableNode.NodeId, Opc.Ua.BrowseNames.EngineeringUnits, nodeCache);
                if (engineeringUnitsProperty != null)
                {
                    attributes.Add(AttributeDescription.EUUnits);
                }
                INode euRangeProperty = GetProperty(variableNode.NodeId, Opc.Ua.BrowseNames.EURange, nodeCache);
                // HighEU and LowEU are always offered as a pair, because both come from the single
                // EURange property.
                if (euRangeProperty != null)
                {
                    attributes.Add(AttributeDescription.HighEU);
                    attributes.Add(AttributeDescription.LowEU);
                }
                return attributes;
            }
            catch (InvalidCastException e)
            {
                throw new ServiceException(Result.E_FAIL, "The node does not have the expected type: " + e.Message);
            }
            catch (Opc.Ua.ServiceResultException e)
            {
                // UA service failures are converted to this wrapper's result codes instead of
                // escaping as UA exceptions.
                throw new ServiceException(ServiceResultConverter.UAStatusToServiceResult(e.StatusCode));
            }
        }

        /// <summary>
        /// Gets the attribute values of the node specified by the node id
        /// by fetching them from the specified session.
        /// </summary>
        /// <param name="nodeId">The node id.</param>
        /// <param name="attributeIds">The list of attribute ids indicating which attributes are requested.</param>
        /// <param name="session">The session.</param>
        /// <returns>attribute values and respecitive service results</returns>
        internal override AttributeValuesResult GetAttributeValues(ExpandedNodeId nodeId, List<int> attributeIds, Session session)
        {
            try
            {
                NodeCache nodeCache = session.NodeCache;
                INode node = nodeCache.Find(nodeId);
                VariableNode variableNode = (VariableNode)node;
                List<object> attributeValues = new List<object>();
                ServiceResults serviceResults = new ServiceResults();
                DataValue processValue = null;
                // Ids 2, 3 and 4 match the Value, Quality and Timestamp cases. They all share one
                // Value read, issued once and only when at least one of them is requested.
                if(attributeIds.Contains(2) || attributeIds.Contains(3) || attributeIds.Contains(4))
                {
                    // Null here means the read failed. Each dependent attribute then reports null
                    // with E_FAIL, and the call as a whole does not fail.
                    processValue = ReadProcessValue(variableNode.NodeId, session);
                }

                // Every id, including an unknown or repeated one, adds exactly one value and one
                // result. Output index i therefore always answers attributeIds[i].
                foreach (int attributeId in attributeIds)
                {
                    switch (attributeId)
                    {
                        case 1: // Canonical data type
                            // The canonical type combines the built-in data type with the value
                            // rank, so arrays map to an array VARIANT type.
                            BuiltInType builtInType = TypeInfo.GetBuiltInType(variableNode.DataType, session.TypeTree);
                            int valueRank = variableNode.ValueRank;
                            TypeInfo nodeTypeInfo = new TypeInfo(builtInType, valueRank);
                            // The VarEnum is itself converted to the attribute's declared data
                            // type before it is returned.
                            VarEnum nativeDataType = Opc.Ua.Com.ComUtils.GetVarType(nodeTypeInfo);

                            // Convert to canonical data type:
                            object valueDataType = DataTypeConverter.ConvertToRuntime(nativeDataType, AttributeDescription.CanonicalDataType.DataType);
                            attributeValues.Add(valueDataType);
                            serviceResults.AddResult(Result.S_OK);
                            break;
                        case 2: // Value
                            if (processValue != null)
                            {
                                object uaValue = DataTypeConverter.ConvertToRuntime(processValue.Value);
                                if (uaValue != null)
                                {
                                    attributeValues.Add(uaValue);
                                    serviceResults.AddResult(Result.S_OK);
                                }
                                else
                                {
                                    attributeValues.Add(null);
                                    serviceResults.AddResult(Result.E_FAIL);
                                }
                            }
                            else
                            {
                                attributeValues.Add(null);
                                serviceResults.AddResult(Result.E_FAIL);
                            }
                            break;
                        case 3: // Quality
                            if (processValue != null)
                            {
                                // The UA status code of the read is translated into a COM quality
                                // code.
                                Int16 quality = Opc.Ua.Com.ComUtils.GetQualityCode(processValue.StatusCode);
                                attributeValues.Add(quality);
                                serviceResults.AddResult(Result.S_OK);
                            }
                            else
                            {
                                attributeValues.Add(null);
                                serviceResults.AddResult(Result.E_FAIL);
                            }
                            break;
                        case 4: // Timestamp
                            if (processValue != null)
                            {
                                // The read requested source timestamps, so this is the time the
                                // source reported, not the time of the server read.
                                DateTime timestamp = processValue.SourceTimestamp;
                                attributeValues.Add(timestamp);
                                serviceResults.AddResult(Result.S_OK);
                            }
                            else
                            {
                                attributeValues.Add(null);
                                serviceResults.AddResult(Result.E_FAIL);
                            }
                            break;
                        case 5: // Access rights
                            AccessRights accessRights = AccessRights.Unknown;
                            // Bit 1 of AccessLevel means readable and bit 2 means writable.
                            // Example: 3 gives ReadableWriteable, 5 gives Readable, and 0 stays
                            // Unknown.
                            if ((variableNode.AccessLevel & 3) == 3)
                            {
                                accessRights = AccessRights.ReadableWriteable;
                            }
                            else if ((variableNode.AccessLevel & 1) == 1)
                            {
                                accessRights = AccessRights.Readable;
                            }
                            else if ((variableNode.AccessLevel & 2) == 2)
                            {
                                accessRights = AccessRights.Writeable;
                            }
                            object accessRightsObject = DataTypeConverter.ConvertToRuntime(accessRights, AttributeDescription.AccessRights.DataType);
                            attributeValues.Add(accessRightsObject);
                            serviceResults.AddResult(Result.S_OK);
                            break;
                        case 6: // Server scan rate
                            // A null conversion result is reported as E_FAIL rather than as a
                            // value.
                            object serverScanRate = DataTypeConverter.ConvertToRuntime(variableNode.MinimumSamplingInterval, AttributeDescription.ServerScanRate.DataType);
                            if (serverScanRate != null)
                            {
                                attributeValues.Add(serverScanRate);
                                serviceResults.AddResult(Result.S_OK);
                            }
                            else
                            {
                                attributeValues.Add(null);
                                serviceResults.AddResult(Result.E_FAIL);
                            }
                            break;
                        case 100: // Engineering units
                            INode engineeringUnitsNode = GetProperty(variableNode.NodeId, Opc.Ua.BrowseNames.EngineeringUnits, nodeCache);
                            // The Value attribute of the property node is read through the
                            // session. A missing property or a failed read both lead to E_FAIL.
                            DataValue engineeringUnitsDataValue = engineeringUnitsNode != null ? ReadProcessValue(engineeringUnitsNode.NodeId, session) : null;
                            if (engineeringUnitsDataValue != null)
                            {
                                // GetValue returns the given default (null) when the value is not
                                // an EUInformation. Only the display name text is returned.
                                EUInformation engineeringUnits = engineeringUnitsDataValue.GetValue<EUInformation>(null);
                                if (engineeringUnits != null)
                                {
                                    object engineeringUnitsString = DataTypeConverter.ConvertToRuntime(engineeringUnits.DisplayName.Text, AttributeDescription.EUUnits.DataType);
                                    attributeValues.Add(engineeringUnitsString);
                                    serviceResults.AddResult(Result.S_OK);
                                }
                                else
                                {
                                    attributeValues.Add(null);
                                    serviceResults.AddResult(Result.E_FAIL);
                                }
                            }
                            else
                            {
                                attributeValues.Add(null);
                                serviceResults.AddResult(Result.E_FAIL);
                            }
                            break;
                        case 102: // High EU
                            INode highEngineeringUnitsNode = GetProperty(variableNode.NodeId, Opc.Ua.BrowseNames.EURange, nodeCache);
                            DataValue highEngineeringUnitsDataValue = highEngineeringUnitsNode != null ? ReadProcessValue(highEngineeringUnitsNode.NodeId, session) : null;
                            if (highEngineeringUnitsDataValue != null)
                            {
                                // The EURange property is browsed and read separately here and
                                // again for LowEU. Requesting both costs two reads.
                                Opc.Ua.Range highEngineeringUnitsRange = highEngineeringUnitsDataValue.GetValue<Opc.Ua.Range>(null);
                                if (highEngineeringUnitsRange != null)
                                {
                                    object highEngineeringUnits = DataTypeConverter.ConvertToRuntime(highEngineeringUnitsRange.High, AttributeDescription.HighEU.DataType);
                                    attributeValues.Add(highEngineeringUnits);
                                    serviceResults.AddResult(Result.S_OK);
                                }
                                else
                                {
                                    attributeValues.Add(null);
                                    serviceResults.AddResult(Result.E_FAIL);
                                }
                            }
                            else
                            {
                                attributeValues.Add(null);
                                serviceResults.AddResult(Result.E_FAIL);
                            }
                            break;
                        case 103: // Low EU
                            INode lowEngineeringUnitsNode = GetProperty(variableNode.NodeId, Opc.Ua.BrowseNames.EURange, nodeCache);
                            DataValue lowEngineeringUnitsDataValue = lowEngineeringUnitsNode != null ? ReadProcessValue(lowEngineeringUnitsNode.NodeId, session) : null;
                            if (lowEngineeringUnitsDataValue != null)
                            {
                                Opc.Ua.Range lowEngineeringUnitsRange = lowEngineeringUnitsDataValue.GetValue<Opc.Ua.Range>(null);
                                if (lowEngineeringUnitsRange != null)
                                {
                                    // Only the lower bound of the range is returned here; the
                                    // upper bound is served by the HighEU case.
                                    object lowEngineeringUnits = DataTypeConverter.ConvertToRuntime(lowEngineeringUnitsRange.Low, AttributeDescription.LowEU.DataType);
                                    attributeValues.Add(lowEngineeringUnits);
                                    serviceResults.AddResult(Result.S_OK);
                                }
                                else
                                {
                                    attributeValues.Add(null);
                                    serviceResults.AddResult(Result.E_FAIL);
                                }
                            }
                            else
                            {
                                attributeValues.Add(null);
                                serviceResults.AddResult(Result.E_FAIL);
                            }
                            break;
                        case 101: // Item description
                            // The localized description is converted as a whole. A null
                            // description gives E_FAIL rather than an empty string.
                            if (variableNode.Description != null)
                            {
                                object itemDescription = DataTypeConverter.ConvertToRuntime(variableNode.Description, AttributeDescription.ItemDescription.DataType);
                                if (itemDescription != null)
                                {
                                    attributeValues.Add(itemDescription);
                                    serviceResults.AddResult(Result.S_OK);
                                }
                                else
                                {
                                    attributeValues.Add(null);
                                    serviceResults.AddResult(Result.E_FAIL);
                                }
                            }
                            else
                            {
                                attributeValues.Add(null);
                                serviceResults.AddResult(Result.E_FAIL);
                            }
                            break;
                        case 5100: // Browse name
                            if (variableNode.BrowseName != null)
                            {
                                object browseName = DataTypeConverter.ConvertToRuntime(variableNode.BrowseName, AttributeDescription.BrowseName.DataType);
                                if (browseName != null)
                                {
                                    attributeValues.Add(browseName);
                                    serviceResults.AddResult(Result.S_OK);
                                }
                                else
                                {
                                    attributeValues.Add(null);
                                    serviceResults.AddResult(Result.E_FAIL);
                                }
                            }
                            else
                            {
                                attributeValues.Add(null);
                                serviceResults.AddResult(Result.E_FAIL);
                            }
                            break;
                        default:
                            // Unknown ids still produce a slot, which keeps the value and result
                            // lists aligned.
                            attributeValues.Add(null);
                            serviceResults.AddResult(Result.E_FAIL);
                            break;
                    }
                }
                return new AttributeValuesResult(attributeValues, serviceResults);
            }
            catch (InvalidCastException e)
            {
                throw new ServiceException(Result.E_FAIL, "The node does not have the expected type: " + e.Message);
            }
            catch (Opc.Ua.ServiceResultException e)
            {
                throw new ServiceException(ServiceResultConverter.UAStatusToServiceResult(e.StatusCode));
            }
        }

        /// <summary>
        /// Gets the property of a node by browsing its properties in the node cache.
        /// </summary>
        /// <param name="nodeId">The node id of the node of which the property is requested.</param>
        /// <param name="browseName">The browse name of the property to be requested.</param>
        /// <param name="nodeCache">The node cache.</param>
        /// <returns>the requested property</returns>
        private INode GetProperty(NodeId nodeId, string browseName, NodeCache nodeCache)
        {
            // The search follows forward HasProperty references, including subtypes, and matches
            // the browse name. The caller must handle a null result when no such property exists.
            return nodeCache.Find(
                nodeId, 
                ReferenceTypeIds.HasProperty, 
                false, 
                true, 
                Opc.Ua.QualifiedName.ToQualifiedName(browseName));
        }

        /// <summary>
        /// Reads the process value of a node specified by the expanded node id.
        /// </summary>
        /// <param name="expandedNodeId">The expanded node id.</param>
        /// <param name="session">The session.</param>
        /// <returns>the read data value</returns>
        private DataValue ReadProcessValue(
            ExpandedNodeId expandedNodeId,
            Session session)
        {
            // The expanded id is resolved against the session's namespace table before the read.
            // INode.NodeId values from the cache arrive through this overload.
            NodeId nodeId = ExpandedNodeId.ToNodeId(expandedNodeId, session.NamespaceUris);
            return ReadProcessValue(nodeId, session);
        }

        /// <summary>
        /// Reads the process value of a node specified by its node id.
        /// </summary>
        /// <param name="nodeId">The node id.</param>
        /// <param name="session">The session.</param>
        /// <returns>the read data value</returns>
        private DataValue ReadProcessValue(
            NodeId nodeId,
            Session session)
        {
            try
            {
                // build list of values to read.
                ReadValueId itemToRead = new ReadValueId();
                itemToRead.NodeId = nodeId;
                // Only the Value attribute is read. Quality and timestamps come from the same
                // DataValue.
                itemToRead.AttributeId = Opc.Ua.Attributes.Value;
                ReadValueIdCollection itemsToRead = new ReadValueIdCollection();
                itemsToRead.Add(itemToRead);

                // read the current value.
                DataValueCollection values = null;
                DiagnosticInfoCollection diagnosticInfo = null;

                // A maxAge of 0 asks the server for a fresh value instead of a cached one. Only
                // source timestamps are requested.
                ResponseHeader responseHeader = session.Read(
                    null,
                    0,
                    TimestampsToReturn.Source,
                    itemsToRead,
                    out values,
                    out diagnosticInfo);

                // This throws if the response count does not match the request. That is why
                // values[0] can be indexed below.
                ClientBase.ValidateResponse(values, itemsToRead);
                ClientBase.ValidateDiagnosticInfos(diagnosticInfo, itemsToRead);

                // A bad status is turned into an exception so that it ends in the same null return
                // as a transport failure.
                if (StatusCode.IsBad(values[0].StatusCode))
                {
                    ServiceResult result = ClientBase.GetResult(values[0].StatusCode, 0, diagnosticInfo, responseHeader);
                    throw new ServiceResultException(result);
                }

                return values[0];
            }
            catch (Exception)
            {
                // Every failure collapses to null. Callers decide per attribute to report E_FAIL.
                return null;
            }
        }
    }

    /// <summary>
    /// Maps attribute values and capabilities of object nodes (representing an Opc branch)
    /// </summary>
    class ObjectNodeMapper : NodeMapper
    {
        /// <summary>
        /// Filled once in the constructor and returned by reference. Callers share this list.
        /// </summary>
        private List<NodeId> m_supportedReferenceTypes = new List<NodeId>();

        /// <summary>
        /// Gets the supported reference types for the mapped object node type, which are the "Organizes" and "HasComponent" reference type.
        /// </summary>
        /// <value>
        /// List containing the reference type ids for the "Organizes" and "HasComponent" reference type.
        /// </value>
        internal override List<NodeId> SupportedReferenceTypes { get { return m_supportedReferenceTypes; } }

        /// <summary>
        /// Gets the element type for the mapped object node type, which is <see cref="ElementType.Branch"/>
        /// </summary>
        /// <value>
        ///   <see cref="ElementType.Branch"/>.
        /// </value>
        internal override ElementType ElementType { get { return ElementType.Branch; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="ObjectNodeMapper"/> class.
        /// </summary>
        internal ObjectNodeMapper()
        {
            // Object nodes are reached through both Organizes and HasComponent references.
            m_supportedReferenceTypes.Add(Opc.Ua.ReferenceTypeIds.Organizes);
            m_supportedReferenceTypes.Add(Opc.Ua.ReferenceTypeIds.HasComponent);
        }

        /// <summary>
        /// Gets the available attributes of the node specified by the node id
        /// by fetching them from the specified cache.
        /// </summary>
        /// <param name="nodeId">The node id.</param>
        /// <param name="nodeCache">The node cache.</param>
        /// <returns>the list of available attributes</returns>
        internal override List<AttributeDescription> GetAvailableAttributes(ExpandedNodeId nodeId, NodeCache nodeCache)
        {
            try
            {
                INode node = nodeCache.Find(nodeId);
                ObjectNode objectNode = (ObjectNode)node;
                List<AttributeDescription> attributes = new List<AttributeDescription>();
                // Object nodes expose only the description and the browse name, each only when
                // set.
                if (objectNode.Description != null)
                {
                    attributes.Add(AttributeDescription.ItemDescription);
                }
                if (objectNode.BrowseName != null)
                {
                    attributes.Add(AttributeDescription.BrowseName);
                }
                return attributes;
            }
            catch (InvalidCastException e)
            {
                throw new ServiceException(Result.E_FAIL, "The node does not have the expected type: " + e.Message);
            }
            catch (Opc.Ua.ServiceResultException e)
            {
                throw new ServiceException(ServiceResultConverter.UAStatusToServiceResult(e.StatusCode));
            }
        }

        /// <summary>
        /// Gets the attribute values of the node specified by the node id
        /// by fetching them from the specified session.
        /// </summary>
        /// <param name="nodeId">The node id.</param>
        /// <param name="attributeIds">The list of attribute ids indicating which attributes are requested.</param>
        /// <param name="session">The session.</param>
        /// <returns>attribute values and respecitive service results</returns>
        internal override AttributeValuesResult GetAttributeValues(ExpandedNodeId nodeId, List<int> attributeIds, Session session)
        {
            try
            {
                NodeCache nodeCache = session.NodeCache;
                INode node = nodeCache.Find(nodeId);
                ObjectNode objectNode = (ObjectNode)node;
                List<object> attributeValues = new List<object>();
                ServiceResults serviceResults = new ServiceResults();
                // Only ids 101 and 5100 are served. Every other id yields null and E_FAIL, one
                // slot per id, so the output stays aligned with the input.
                foreach (int attributeId in attributeIds)
                {
                    switch (attributeId)
                    {
                        case 101: // Item description
                            if (objectNode.Description != null)
                            {
                                object itemDescription = DataTypeConverter.ConvertToRuntime(objectNode.Description, AttributeDescription.ItemDescription.DataType);
                                if (itemDescription != null)
                                {
                                    attributeValues.Add(itemDescription);
                                    serviceResults.AddResult(Result.S_OK);
                                }
                                else
                                {
                                    attributeValues.Add(null);
                                    serviceResults.AddResult(Result.E_FAIL);
                                }
                            }
                            else
                            {
                                attributeValues.Add(null);
                                serviceResults.AddResult(Result.E_FAIL);
                            }
                            break;
                        case 5100: // Browse name
                            if (objectNode.BrowseName != null)
                            {
                                object browseName = DataTypeConverter.ConvertToRuntime(objectNode.BrowseName, AttributeDescription.BrowseName.DataType);
                                if (browseName != null)
                                {
                                    attributeValues.Add(browseName);
                                    serviceResults.AddResult(Result.S_OK);
                                }
                                else
                                {
                                    attributeValues.Add(null);
                                    serviceResults.AddResult(Result.E_FAIL);
                                }
                            }
                            else
                            {
                                attributeValues.Add(null);
                                serviceResults.AddResult(Result.E_FAIL);
                            }
                            break;
                        default:
                            attributeValues.Add(null);
                            serviceResults.AddResult(Result.E_FAIL);
                            break;
                    }
                }
                return new AttributeValuesResult(attributeValues, serviceResults);
            }
            catch (InvalidCastException e)
            {
                throw new ServiceException(Result.E_FAIL, "The node does not have the expected type: " + e.Message);
            }
            catch (Opc.Ua.ServiceResultException e)
            {
                throw new ServiceException(ServiceResultConverter.UAStatusToServiceResult(e.StatusCode));
            }
        }
    }
}
