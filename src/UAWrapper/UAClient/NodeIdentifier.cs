/*
 * A NodeId that also serves as the program's unique element identifier, with equality limited to
 * other NodeIdentifier instances.
 */
using System;
using Opc.Ua;

namespace UAWrapper.UAClient
{
    internal class NodeIdentifier : NodeId, IUniqueElementIdentifier
    {
        internal NodeIdentifier(string identifierString) : base(identifierString)
        {

        }

        internal NodeIdentifier(NodeId nodeId) : base(nodeId)
        {

        }

        internal NodeIdentifier(object value, ushort namespaceIndex) : base(value, namespaceIndex)
        {

        }

        public override string ToString()
        {
            return base.ToString();
        }

        public override bool Equals(object obj)
        {
            // A plain NodeId with the same namespace and identifier is not equal here; only
            // NodeIdentifier instances are compared by value.
            if (!(obj is NodeIdentifier))
            {
                return false;
            }
            NodeId nodeId = (NodeId) obj;
            return base.Equals(nodeId);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
