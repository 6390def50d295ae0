using System;

namespace UAWrapper
{
    /// <summary>
    /// A failed service; ServiceResult is the HRESULT returned to the runtime client.
    /// </summary>
    internal class ServiceException : Exception
    {
        private int m_serviceResult;

        internal ServiceException(int serviceResult)
            : this(serviceResult, String.Format("The service failed with 0x{0:X8}.", serviceResult))
        {
        }

        internal ServiceException(int serviceResult, string message)
            : base(message)
        {
            m_serviceResult = serviceResult;
        }

        internal int ServiceResult
        {
            get { return m_serviceResult; }
        }
    }

    /// <summary>
    /// The text of an element identifier has not the expected format.
    /// </summary>
    internal class InvalidFormatException : ServiceException
    {
        internal InvalidFormatException(string elementIdentifier)
            : base(unchecked((int)0xC0048002), String.Format("\"{0}\" is not a valid element identifier.", elementIdentifier))
        {
        }
    }
}
