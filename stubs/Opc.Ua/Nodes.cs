// Stand-in for the OPC UA .NET stack (Opc.Ua): the nodes of an address space.
using System.Collections.Generic;

namespace Opc.Ua
{
    /// <summary>
    /// The real stack's INode also offers TypeDefinitionId; this stub has only these four members.
    /// </summary>
    public interface INode
    {
        ExpandedNodeId NodeId { get; }
        NodeClass NodeClass { get; }
        QualifiedName BrowseName { get; }
        LocalizedText DisplayName { get; }
    }

    public class Node : INode
    {
        private List<KeyValuePair<NodeId, Node>> m_references = new List<KeyValuePair<NodeId, Node>>();

        internal Node(NodeClass nodeClass, NodeId nodeId, QualifiedName browseName, LocalizedText description)
        {
            NodeClass = nodeClass;
            NodeId = nodeId;
            BrowseName = browseName;
            DisplayName = new LocalizedText(browseName.Name);
            Description = description;
        }

        public NodeId NodeId { get; private set; }
        public NodeClass NodeClass { get; private set; }
        public QualifiedName BrowseName { get; private set; }
        public LocalizedText DisplayName { get; private set; }
        public LocalizedText Description { get; private set; }

        ExpandedNodeId INode.NodeId
        {
            get { return NodeId; }
        }

        /// <summary>The forward references: reference type and target, in the order they were added.</summary>
        internal List<KeyValuePair<NodeId, Node>> References
        {
            get { return m_references; }
        }
    }

    public class ObjectNode : Node
    {
        internal ObjectNode(NodeId nodeId, QualifiedName browseName, LocalizedText description)
            : base(NodeClass.Object, nodeId, browseName, description)
        {
        }
    }

    public class VariableNode : Node
    {
        private static readonly uint[] s_attributes = { 1, 2, 3, 4, 5, 6, 7, 13, 14, 15, 16, 17, 18, 19, 20 };

        internal VariableNode(NodeId nodeId, QualifiedName browseName, LocalizedText description, BuiltInType dataType, DataValue value)
            : base(NodeClass.Variable, nodeId, browseName, description)
        {
            DataType = new NodeId((uint)dataType);
            // Every variable built here is scalar, and ValueRank has no public setter, unlike the
            // real VariableNode, whose ValueRank can be set.
            ValueRank = -1;
            Value = value;
        }

        public NodeId DataType { get; private set; }
        public int ValueRank { get; private set; }
        public byte AccessLevel { get; internal set; }
        public double MinimumSamplingInterval { get; internal set; }

        /// <summary>The current value; replaced as a whole on each write.</summary>
        internal DataValue Value { get; set; }

        public bool SupportsAttribute(uint attributeId)
        {
            return System.Array.IndexOf(s_attributes, attributeId) >= 0;
        }
    }
}
