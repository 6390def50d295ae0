namespace UAWrapper
{
    /// <summary>
    /// Identifies an element of a server's address space. Implementations compare by value and
    /// give their textual form with ToString().
    /// </summary>
    internal interface IUniqueElementIdentifier
    {
    }
}
