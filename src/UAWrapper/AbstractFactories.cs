namespace UAWrapper
{
    /// <summary>
    /// Creates the client that opens sessions to a server.
    /// </summary>
    internal abstract class AbstractClientFactory
    {
        internal abstract UAClient.IClient CreateClient();
    }

    /// <summary>
    /// Creates element identifiers from their textual form.
    /// </summary>
    internal abstract class AbstractElementIdentifierFactory
    {
        internal abstract IUniqueElementIdentifier CreateElementIdentifier(string elementIdentifier);

        internal abstract IUniqueElementIdentifier CreateRootElementIdentifier();
    }
}
