using System;

namespace UAWrapper.Utilities
{
    /// <summary>
    /// The connection or global configuration is missing or invalid.
    /// </summary>
    internal class InvalidConfigurationException : Exception
    {
        internal InvalidConfigurationException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The requested element is not among the browsed elements.
    /// </summary>
    internal class NoSuchElementException : ServiceException
    {
        private const int E_NOSUCHELEMENT = unchecked((int)0xC0048101);

        internal NoSuchElementException(string displayName)
            : base(E_NOSUCHELEMENT, String.Format("The element \"{0}\" could not be found.", displayName))
        {
        }

        internal NoSuchElementException(IUniqueElementIdentifier elementIdentifier)
            : this(elementIdentifier.ToString())
        {
        }
    }
}
