using Opc.Ua;

namespace UAWrapper.UAClient
{
    /// <summary>
    /// Creates node identifiers for UA clients.
    /// </summary>
    internal class NodeIdentifierFactory : AbstractElementIdentifierFactory
    {
        internal override IUniqueElementIdentifier CreateElementIdentifier(string elementIdentifier)
        {
            try
            {
                IUniqueElementIdentifier nid = new NodeIdentifier(elementIdentifier);
                return nid;
            }
            catch(ServiceResultException)
            {
                throw new InvalidFormatException(elementIdentifier);
            }
        }

        internal override IUniqueElementIdentifier CreateRootElementIdentifier()
        {   
            try
            {
                IUniqueElementIdentifier nid = new NodeIdentifier(ObjectIds.ObjectsFolder);
                return nid;
            }
            catch(ServiceResultException)
            {
                throw new InvalidFormatException("Objects folder");
            }
        }
    }
}
