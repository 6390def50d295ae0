/*
 * Creates NodeIdentifier instances from strings, and one for the Objects folder as the browse
 * root. Parse errors from the stack are turned into InvalidFormatException.
 */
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
                return new NodeIdentifier(elementIdentifier);
            }
            catch(ServiceResultException)
            {
                // The exception carries the rejected string, so callers can report which
                // identifier was bad.
                throw new InvalidFormatException(elementIdentifier);
            }
        }

        internal override IUniqueElementIdentifier CreateRootElementIdentifier()
        {   
            try
            {
                return new NodeIdentifier(ObjectIds.ObjectsFolder);
            }
            catch(ServiceResultException)
            {
                throw new InvalidFormatException("Objects folder");
            }
        }
    }
}
